/*
 * Shows the name of the innermost active context provider in a text field and shows or hides a
 * container. On enable it finds the context applicator, subscribes to its provider-change event
 * and refreshes at once; on disable it unsubscribes. When there is no applicator or active
 * provider, or the provider's friendly name is null, the configured default text is shown.
 */
using IF.AI.Assistant.Abstractions.Context;
using IF.Unity.Engine.Scripts;
using TMPro;
using UnityEngine;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Binary UI toggle just for "where am i" popup.
    /// </summary>
    public class WhereAmIControl : StrictMonoBehaviour
    {
        [SerializeField]
        [Tooltip("Text component to display location name")]
        private TMP_Text _locationText;

        [SerializeField]
        [Tooltip("Root object to show/hide for visibility control")]
        private GameObject _container;

        [SerializeField]
        [Tooltip("Default text when no location provider is active")]
        private string _defaultText = "Location unknown";

        private ContextApplicatorControl? _applicator;

        protected override void OnEnable()
        {
            base.OnEnable();
            // The applicator is looked up again on every enable, so one created after this control
            // was last enabled is picked up.
            this._applicator = FindFirstObjectByType<ContextApplicatorControl>();
            if (this._applicator != null)
            {
                this._applicator.OnActiveProvidersChanged += this.UpdateLocation;
            }
            // Refreshes now so the text is set without waiting for a change event.
            this.UpdateLocation();
        }

        protected override void OnDisable()
        {
            if (this._applicator != null)
            {
                // Removing the same handler that was added keeps the applicator from calling back
                // into a disabled control.
                this._applicator.OnActiveProvidersChanged -= this.UpdateLocation;
            }
            base.OnDisable();
        }

        private void UpdateLocation()
        {
            var activeProvider = this._applicator?.GetInnermostActiveProvider();
            if (this._locationText != null)
            {
                this._locationText.text = activeProvider?.FriendlyName ?? this._defaultText;
            }
        }

        public void SetVisible(bool visible)
        {
            if (this._container != null)
            {
                this._container.SetActive(visible);
            }
        }

        /// <summary>
        /// Handler for a toggle's value: on shows the container, off hides it.
        /// </summary>
        public void OnToggled(bool isOn)
        {
            this.SetVisible(isOn);
        }
    }
}
