/*
 * Keeps a grid title label in step with the diagnostics receiver's connection state by switching
 * four child objects on and off. OnEnable looks up the preferences, sanitizer and receiver
 * singletons and subscribes to the receiver's four events, and OnDisable removes the same
 * handlers, so the two stay paired. Each handler shows one state: Connecting together with the
 * loading indicator, the title once connected, or Disconnected after a drop or a failure. A
 * failure can also open an optional modal that shows the reason.
 */
namespace Scenes.Grid.Scripts
{
    using IF.Unity.APM.API.Scripts;
    using IF.Unity.Avatar.Scripts.ManualShips.Components;
    using IF.Unity.Engine.Scripts;
    using IF.Unity.SceneManager.Scripts;
    using IF.Unity.UI.Canvas.ThirdParty.THS.RadialMenu.Scripts;
    using QFSW.QC;
    using RCC.Scripts.Data.Shared.Grid;
    using TMPro;
    using UnityEngine;
    using Grid = IF.APM.App.Http.Api.Client.Grid;

    public class DiagnosticsLabelControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Shown only while connected; it must carry a TMP_Text, which receives the grid name.
        /// </summary>
        public GameObject TitleValue;

        public GameObject Disconnected;

        public GameObject Connecting;

        public GameObject LoadingIndicator;

        [Header("Connection Failure")]
        [Tooltip("Optional modal to show when grid connection fails.")]
        public IF.Unity.UI.Dialog.Scripts.ModalDialogControl ConnectionFailedModal;

        [Tooltip("Optional label inside the modal to display the failure reason.")]
        public TMP_Text ConnectionFailedReasonLabel;

        private PreferencesManagerControl _preferencesManager;
        private IF.Unity.APM.API.Scripts.ApiClientProviderControl _apiClientProvider;
        private SanitizerControl _sanitizer;
        private DiagnosticsReceiverControl _receiver;

        protected override void OnEnable() {
            base.OnEnable();

            _preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>(requireInstance: true);
            _apiClientProvider = this.GetSingleInstanceComponent<IF.Unity.APM.API.Scripts.ApiClientProviderControl>(requireInstance:true);
            _sanitizer = this.GetSingleInstanceComponent<SanitizerControl>(requireInstance: true);
            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>();

            _receiver.OnConnected.AddListener(OnReceiverConnected);
            _receiver.OnDisconnected.AddListener(OnReceiverDisconnected);
            _receiver.OnConnecting.AddListener(OnReceiverConnecting);
            _receiver.OnConnectFailed.AddListener(OnReceiverConnectFailed);
        }
        
        protected override void OnDisable() {
            base.OnDisable();
            
            _receiver.OnConnected.RemoveListener(OnReceiverConnected);
            _receiver.OnDisconnected.RemoveListener(OnReceiverDisconnected);
            _receiver.OnConnecting.RemoveListener(OnReceiverConnecting);
            _receiver.OnConnectFailed.RemoveListener(OnReceiverConnectFailed);
        }

        private void OnReceiverConnectFailed(string reason)
        {
            LoadingIndicator.SetActive(false);
            Connecting.SetActive(false);
            TitleValue.SetActive(false);
            Disconnected.SetActive(true);

            // Both modal fields are optional: with no modal, a failure shows only as the
            // Disconnected object, and with no label the modal opens without a reason.
            if (ConnectionFailedModal != null)
            {
                if (ConnectionFailedReasonLabel != null)
                {
                    ConnectionFailedReasonLabel.text = reason;
                }

                ConnectionFailedModal.IsOpen = true;
            }
        }

        private void OnReceiverConnecting()
        {
            TitleValue.SetActive(false);
            Disconnected.SetActive(false);
            LoadingIndicator.SetActive(true);
            Connecting.SetActive(true);
        }

        private void OnReceiverConnected(DiagnosticsReceiverControl.ConnectData data) {
            // Events with no data or with Connected false are ignored, which leaves the last shown
            // state in place.
            if (data == null || !data.Connected) {
                return;
            }

            // In demo mode the grid name goes through the sanitizer before it is shown; either
            // way, a null result becomes an empty string.
            if (!_preferencesManager.Value.DemoMode) {
                TitleValue.GetComponent<TMP_Text>().text = data.GridName ?? "";
            }
            else {
                TitleValue.GetComponent<TMP_Text>().text = _sanitizer.SanitizeGrid(data.GridName) ?? "";    
            }

            // The title is switched on last, after its text has been set for this grid.
            Disconnected.SetActive(false);
            LoadingIndicator.SetActive(false);
            Connecting.SetActive(false);
            TitleValue.SetActive(true);
        }

        private void OnReceiverDisconnected()
        {
            TitleValue.SetActive(false);
            LoadingIndicator.SetActive(false);
            Connecting.SetActive(false);
            Disconnected.SetActive(true);
        }
    }
}
