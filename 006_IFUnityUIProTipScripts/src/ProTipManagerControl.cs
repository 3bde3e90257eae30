/*
 * Holds the pro-tip configuration as a file-backed value and acts as the global switch that tips
 * listen to. An optional UI toggle is kept in sync with ShowProTips. Each change made through Show
 * updates the value, notifies the OnToggled listeners and saves.
 */
using System;
using System.Collections.Generic;
using IF.Unity.IO.Scripts;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IF.Unity.UI.ProTip.Scripts
{
    public class ProTipManagerControl : EncryptedFileControl<ProTipConfiguration>
    {
        [SerializeField] private Toggle _toggle;
        [Serializable]
        public class ToggleProTipsEvent : UnityEvent<bool> { }
        public ToggleProTipsEvent OnToggled = new ToggleProTipsEvent();

        [HideInInspector]
        public bool IsConfigured => Value != null;

        protected override string FileName => "protips.json";

        /// <summary>
        /// Tips are shown by default while no configuration is loaded.
        /// </summary>
        public bool ShowProTips => Value?.ShowProTips ?? true;

        protected override void Start()
        {
            base.Start();
            if (_toggle != null)
            {
                // Mirrors the current setting on the toggle without raising onValueChanged.
                _toggle.SetIsOnWithoutNotify(ShowProTips);
                _toggle.onValueChanged.AddListener(Show);
            }

            Save();
        }

        private void OnDestroy()
        {
            if (_toggle != null)
            {
                _toggle.onValueChanged.RemoveListener(Show);
            }
        }

        public void Toggle()
        {
            Show(!ShowProTips);
        }

        public void Show(bool showProTips)
        {
            Value.ShowProTips = showProTips;

            if (_toggle != null)
            {
                // Setting the toggle without notify keeps it from calling Show again through its
                // onValueChanged listener.
                _toggle.SetIsOnWithoutNotify(showProTips);
            }

            OnToggled.Invoke(Value.ShowProTips);

            Save();
        }
    }

    public class ProTipConfiguration
    {
        public bool ShowProTips = true;
        /// <summary>
        /// This is a set, so dismissing the same tip twice stores its name only once.
        /// </summary>
        public HashSet<string> DismissedTips = new HashSet<string>();
    }
}
