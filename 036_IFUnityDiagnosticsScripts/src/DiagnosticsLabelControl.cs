/*
 * Keeps a status label in step with the diagnostics receiver's connection events. Each handler
 * sets all four status objects, so only one of three views shows at a time: the grid title once
 * connected, the loading and connecting pair while connecting, and the disconnected marker after a
 * drop or a failure. Handlers are attached in OnEnable and detached in OnDisable. A failed connect
 * can also open an optional modal with the reason.
 */
using TMPro;
using UnityEngine;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;

namespace IF.Unity.Diagnostics.Scripts
{
    public class DiagnosticsLabelControl : StrictMonoBehaviour
    {
        public GameObject TitleValue;

        public GameObject Disconnected;

        public GameObject Connecting;

        public GameObject LoadingIndicator;

        [Header("Connection Failure")]
        [Tooltip("Optional modal to show when grid connection fails.")]
        public UI.Dialog.Scripts.ModalDialogControl ConnectionFailedModal;

        [Tooltip("Optional label inside the modal to display the failure reason.")]
        public TMP_Text ConnectionFailedReasonLabel;

        private PreferencesManagerControl _preferencesManager;
        private APM.API.Scripts.ApiClientProviderControl _apiClientProvider;
        private SanitizerControl _sanitizer;
        private DiagnosticsReceiverControl _receiver;

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable with the same method groups keeps a
        /// disable and re-enable from attaching each handler twice.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            _preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>();
            _apiClientProvider = this.GetSingleInstanceComponent<APM.API.Scripts.ApiClientProviderControl>();
            _sanitizer = this.GetSingleInstanceComponent<SanitizerControl>();
            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>(addInstance: false);
            _receiver.OnConnected.AddListener(OnReceiverConnected);
            _receiver.OnDisconnected.AddListener(OnReceiverDisconnected);
            _receiver.OnConnecting.AddListener(OnReceiverConnecting);
            _receiver.OnConnectFailed.AddListener(OnReceiverConnectFailed);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            _receiver.OnConnected.RemoveListener(OnReceiverConnected);
            _receiver.OnDisconnected.RemoveListener(OnReceiverDisconnected);
            _receiver.OnConnecting.RemoveListener(OnReceiverConnecting);
            _receiver.OnConnectFailed.RemoveListener(OnReceiverConnectFailed);
        }

        /// <summary>
        /// Shows the same view as a plain disconnect; the reason appears only through the modal,
        /// and only when a label for it is assigned.
        /// </summary>
        private void OnReceiverConnectFailed(string reason)
        {
            LoadingIndicator.SetActive(false);
            Connecting.SetActive(false);
            TitleValue.SetActive(false);
            Disconnected.SetActive(true);
            // Modal is opt-in so scenes that do not provision a
            // ModalDialogControl still get the status-label failure path.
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

        /// <summary>
        /// A null or not-connected payload is ignored, leaving up whatever view is already showing.
        /// </summary>
        private void OnReceiverConnected(DiagnosticsReceiverControl.ConnectData data)
        {
            if (data == null || !data.Connected)
            {
                return;
            }

            // In demo mode the grid name passes through the sanitizer before display; a null from
            // either path shows as empty text.
            if (_preferencesManager.Value.DemoMode)
            {
                var sanitizedName = _sanitizer.SanitizeGrid(data.GridName);
                TitleValue.GetComponent<TMP_Text>().text = sanitizedName ?? "";
            }
            else
            {
                TitleValue.GetComponent<TMP_Text>().text = data.GridName ?? "";
            }

            Disconnected.SetActive(false);
            LoadingIndicator.SetActive(false);
            Connecting.SetActive(false);
            TitleValue.SetActive(true);
        }

        /// <summary>
        /// Also hides the loading indicator, so a drop during connecting does not leave it showing.
        /// </summary>
        private void OnReceiverDisconnected()
        {
            TitleValue.SetActive(false);
            LoadingIndicator.SetActive(false);
            Connecting.SetActive(false);
            Disconnected.SetActive(true);
        }
    }
}
