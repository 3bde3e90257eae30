using IF.Unity.IO.Scripts;
using UnityEngine;
using UnityEngine.UI;

namespace Scenes.Grid.Scenes.Process.Scripts.Companion
{
    /// <summary>
    ///     Holds and persists the always-on pin for Companion autopilot. OnToggled fires on every change.
    /// </summary>
    public class CompanionAutopilotManagerControl : EncryptedFileControl<CompanionAutopilotConfiguration>
    {
        [System.Serializable]
        public class AutopilotToggledEvent : UnityEngine.Events.UnityEvent<bool> { }

        [SerializeField]
        private Toggle _toggle;

        public AutopilotToggledEvent OnToggled = new AutopilotToggledEvent();

        protected override string FileName => "companion-autopilot.json";

        public bool AlwaysOn => Value?.AlwaysOn ?? false;

        /// <summary>
        /// The toggle is synced without notify, so startup does not fire OnToggled or save twice.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            if (_toggle != null)
            {
                _toggle.SetIsOnWithoutNotify(AlwaysOn);
                _toggle.onValueChanged.AddListener(SetAlwaysOn);
            }
            // writes the file on start, so a first launch persists the default (off)
            Save();
        }

        protected override void OnDestroy()
        {
            if (_toggle != null) _toggle.onValueChanged.RemoveListener(SetAlwaysOn);
            base.OnDestroy();
        }

        public void Toggle() => SetAlwaysOn(!AlwaysOn);

        /// <summary>
        /// Assumes Value is loaded; a null Value throws here. UI, file and listeners are updated in
        /// that order on every call, even when the value is unchanged.
        /// </summary>
        public void SetAlwaysOn(bool on)
        {
            Value.AlwaysOn = on;
            if (_toggle != null) _toggle.SetIsOnWithoutNotify(on);
            OnToggled.Invoke(on);
            Save();
        }
    }

    /// <summary>Persisted autopilot options; the pin survives restarts.</summary>
    public class CompanionAutopilotConfiguration
    {
        public bool AlwaysOn;
    }
}
