/*
 * Shows or hides a floating tip by scaling it in or out, based on a global on/off switch and a
 * per-tip dismissal record held by a shared manager. On enable, the tip fills in its text and
 * subscribes to the manager's toggle and load events. If the configuration is already loaded, it
 * applies the current state straight away; otherwise the load event applies it later. Show and
 * Hide each enable one scaler and disable the other. Each then starts a coroutine that switches
 * the active scaler off once the object's scale reaches its target.
 */
using System.Collections;
using IF.Unity.Engine.Scripts;
using IF.Unity.Interpolation.Scripts;
using IF.Unity.UX.Scripts;
using TMPro;
using UnityEngine;

namespace IF.Unity.UI.ProTip.Scripts
{
    [RequireComponent(typeof(ActiveCameraLookatControl))]
    public class ProTipControl : StrictMonoBehaviour
    {
        public string Title = "Protip";
        [TextArea(5, 50)]
        public string Content = "Sample Protip";
        public InterpolatedScaleControl DismissScaler;
        public InterpolatedScaleControl ShowScaler;
        public TMP_Text TitleValue;
        public TMP_Text ContentValue;

        /// <summary>
        /// Dismissals are recorded by GameObject name, so tips that share a name share one
        /// dismissal entry.
        /// </summary>
        public string Key => name;

        private ProTipManagerControl _manager;

        protected override void OnEnable()
        {
            TitleValue.text = Title;
            ContentValue.text = Content;

            _manager = this.GetSingleInstanceComponent<ProTipManagerControl>(true);
            _manager.OnToggled.AddListener(OnProTipGlobalToggle);
            _manager.OnLoaded.AddListener(OnManagerLoaded);

            // The configuration is not loaded yet, so OnManagerLoaded applies the state once it
            // arrives.
            if (_manager.Value == null)
            {
                return;
            }

            if (_manager.Value.ShowProTips && !IsDismissed())
            {
                Show();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Applies the global switch and this tip's dismissal when loading finishes.
        /// </summary>
        private void OnManagerLoaded(ProTipConfiguration config)
        {
            if (config == null)
            {
                return;
            }

            OnProTipGlobalToggle(config.ShowProTips && !IsDismissed());
        }

        private void OnProTipGlobalToggle(bool arg0)
        {
            if (arg0)
            {
                Show();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Reads the manager's loaded configuration, so it must only run after Value is non-null.
        /// </summary>
        private bool IsDismissed()
        {
            return _manager.Value.DismissedTips.Contains(Key);
        }

        protected override void OnDestroy()
        {
            _manager?.OnToggled.RemoveListener(OnProTipGlobalToggle);
            _manager?.OnLoaded.RemoveListener(OnManagerLoaded);
        }

        /// <summary>
        /// Records the dismissal, saves it through the manager, then scales the tip out; adding a
        /// key that is already dismissed leaves the set unchanged.
        /// </summary>
        public void Dismiss()
        {
            _manager.Value.DismissedTips.Add(Key);
            _manager.Save();

            Hide();
        }

        public void Hide()
        {
            DismissScaler.enabled = true;
            ShowScaler.enabled = false;

            // The tip stops facing the camera while it is hidden.
            GetComponent<ActiveCameraLookatControl>().enabled = false;

            StartCoroutine(DisableDismissScaler());
        }

        /// <summary>
        /// Polls once per frame until every axis of the local scale equals TargetScale exactly,
        /// then turns the dismiss scaler off; for example, a target of 0 waits for a scale of
        /// (0,0,0).
        /// </summary>
        private IEnumerator DisableDismissScaler()
        {
            var targetScale = new Vector3(
                DismissScaler.TargetScale,
                DismissScaler.TargetScale,
                DismissScaler.TargetScale);

            while (Vector3.Distance(DismissScaler.gameObject.transform.localScale, targetScale) > 0)
            {
                yield return WaitConstants.WaitForEndOfFrame;
            }

            DismissScaler.enabled = false;
        }

        public void Show()
        {
            DismissScaler.enabled = false;
            ShowScaler.enabled = true;

            GetComponent<ActiveCameraLookatControl>().enabled = true;

            StartCoroutine(DisableShowScaler());
        }

        /// <summary>
        /// Waits the same way as DisableDismissScaler, but for the show scaler's target.
        /// </summary>
        private IEnumerator DisableShowScaler()
        {
            var targetScale = new Vector3(
                ShowScaler.TargetScale,
                ShowScaler.TargetScale,
                ShowScaler.TargetScale);

            while (Vector3.Distance(ShowScaler.gameObject.transform.localScale, targetScale) > 0)
            {
                yield return WaitConstants.WaitForEndOfFrame;
            }

            ShowScaler.enabled = false;
        }
    }
}
