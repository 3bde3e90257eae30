/*
 * Shows the grid name and environment of the current diagnostics connection on the root facility,
 * in place of the neon effect other facilities use. OnEnable locates a single
 * DiagnosticsReceiverControl and subscribes to its connect and disconnect events; connecting fills
 * both labels, disconnecting clears them, and OnDestroy removes the listeners.
 */
using IF.Unity.UI;
using IF.Unity.UI.Tooltip.Scripts;
using IF.Unity.UI.BindingFramework.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UX.Scripts;
using Scenes.Grid.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class RootFacilityControl : GenericFacilityControl
    {
        public TMP_TextForwarder GridNameValue;
        public TMP_TextForwarder EnvironmentValue;

        private DiagnosticsReceiverControl _receiver;

        protected override void OnEnable()
        {
            base.OnEnable();

            // If no receiver is found, no listeners are added and the labels keep whatever text
            // they already had.
            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>(false, false);
            if (_receiver != null)
            {
                _receiver.OnConnected.AddListener(OnConnected);
                _receiver.OnDisconnected.AddListener(OnDisconnected);
            }
        }

        protected override void UpdateNeon()
        {
            // Root facility does not use the neon effect
        }

        private void OnConnected(DiagnosticsReceiverControl.ConnectData data)
        {
            if (data == null)
            {
                return;
            }

            if (GridNameValue != null)
            {
                // A null name from the connect data is shown as an empty label rather than leaving
                // the old text.
                GridNameValue.text = data.GridName ?? string.Empty;
            }

            if (EnvironmentValue != null)
            {
                EnvironmentValue.text = data.EnvironmentName ?? string.Empty;
            }
        }

        private void OnDisconnected()
        {
            if (GridNameValue != null)
            {
                GridNameValue.text = string.Empty;
            }

            if (EnvironmentValue != null)
            {
                EnvironmentValue.text = string.Empty;
            }
        }

        protected override void OnDestroy()
        {
            // Listeners are removed before references are cleared so the receiver no longer calls
            // into a destroyed control.
            if (_receiver != null)
            {
                _receiver.OnConnected.RemoveListener(OnConnected);
                _receiver.OnDisconnected.RemoveListener(OnDisconnected);
            }

            Parent = null;
            GridNameValue = null;
            EnvironmentValue = null;
        }
    }
}
