/*
 * Fills the root facility's grid-name and environment fields from the diagnostics receiver's
 * connection events and clears them on disconnect. It subscribes in OnEnable and unsubscribes in
 * OnDestroy. It also turns off traffic-following effects and leaves neon updates empty.
 */
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class RootFacilityControl : GenericFacilityControl
    {
        public TMP_TextForwarder GridNameValue;
        public TMP_TextForwarder EnvironmentValue;

        private DiagnosticsReceiverControl _receiver;

        protected override bool EffectsFollowTraffic => false;

        protected override void OnEnable()
        {
            base.OnEnable();

            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>();

            if (_receiver != null)
            {
                _receiver.OnConnected.AddListener(OnConnected);
                _receiver.OnDisconnected.AddListener(OnDisconnected);
            }
        }

        protected override void UpdateNeon()
        {
        }

        private void OnConnected(DiagnosticsReceiverControl.ConnectData data)
        {
            // A connect event without data leaves the labels as they are.
            if (data == null)
            {
                return;
            }

            if (GridNameValue != null)
            {
                // A null name is written as empty text.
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
            // Unsubscribing stops the receiver from calling into this destroyed object; the
            // references are then dropped.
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
