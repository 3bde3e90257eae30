/*
 * Runs the login modal. On enable it caches the scene, preferences and token managers, stops token
 * monitoring, cancels any pending authentication and wires up the buttons and the dialog. It then
 * restores the browser toggle from preferences and, unless the scene manager reports a pending
 * sign-in, tries a silent resume of a stored session. Start saves the chosen scheme and browser
 * preference, configures the token manager, may open the embedded browser dialog, and calls
 * Authenticate. Token events then drive the UI, and their listeners are added per attempt and
 * removed on success, failure and disable.
 */
namespace Scenes.Login.Scripts
{
    using System;
    using IF.Unity.Engine.Scripts;
    using IF.Unity.UI.Console.Scripts;
    using IF.Unity.UI.Dialog.Scripts;
    using IF.Unity.Preferences.Scripts;
    using IF.Unity.Authentication.Scripts;
    using IF.Unity.Authentication.WebView;
    using IF.Unity.SceneManager.Scripts;
    using IF.Unity.Threading.Tasks.Scripts;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// A control for the login modal.
    /// </summary>
    [RequireComponent(typeof(BasicUiInteractionHelperControl))]
    public class LoginMenuModalControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Scene queued after sign-in when the scene manager holds no return scene.
        /// </summary>
        public string SuccessfulLoginRedirectSceneName = "world";
        private bool _isLoading;
        public TMP_Text Status;
        public GameObject LoadingIndicator;
        public Toggle UseEmbeddedBrowserToggle;
        public Button StartButton;
        public Button CancelButton;
        public ModalDialogControl EmbeddedBrowserDialog;
        /// <summary>
        /// Set only when OnStart opened the embedded dialog. CloseEmbeddedDialog clears it before
        /// closing, so OnEmbeddedDialogClosed can tell a close by the user from a close made by
        /// this control.
        /// </summary>
        private bool _embeddedAuthInFlight;

        // Cached singletons
        private BasicSceneManagerControl _sceneManager;
        private PreferencesManagerControl _preferencesManager;
        private TokenManagerControl _tokenManagerControl;
        private PreferencesConfiguration _config;

        // Cached yield's
        private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);
        private readonly YieldInstruction _waitTwoSeconds = new WaitForSeconds(2);

        /// <summary>
        /// Unscaled time of the last accepted Start click. It starts at -1 so the first click
        /// passes: at time 0.3, 0.3 minus -1 gives 1.3, which is at least 0.75.
        /// </summary>
        private float _lastStartTime = -1f;

        public bool IsLoading
        {
            get => _isLoading;
            // Touches LoadingIndicator only on a real change, so setting the same value again does
            // nothing.
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                LoadingIndicator.SetActive(_isLoading);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // These cached references are used by OnDisable and by every handler, so they must be
            // set before any listener is wired.
            _sceneManager = this.GetSingleInstanceComponent<BasicSceneManagerControl>();
            _preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>();
            _tokenManagerControl = this.GetSingleInstanceComponent<TokenManagerControl>();

            // LoginScene is exempt from automatic refresh, so end any background polling/dialogs from another scene
            this._tokenManagerControl.StopMonitoringTokenValidity();
            this._tokenManagerControl.CancelPendingAuthentication();

            // Handles preferences that load later; Invalidate below covers preferences that are
            // already available.
            _preferencesManager.OnLoaded.AddListener(OnPreferencesLoaded);

            this.StartButton.onClick.AddListener(OnStart);
            if (this.CancelButton != null)
                this.CancelButton.onClick.AddListener(OnCancel);
            this.SetCancelVisible(false);
            if (this.EmbeddedBrowserDialog != null)
                this.EmbeddedBrowserDialog.OnDialogClosed.AddListener(this.OnEmbeddedDialogClosed);
            this.Invalidate();

            // If sign-in is pending, do not auto-resume
            if (this._sceneManager.IsSignInPending)
                return;

            // Reached only when no sign-in is pending.
            this.ResumeStoredSession();
        }

        /// <summary>Attempt silent sign-in with any refresh token persisted to disk on a previous run.</summary>
        private void ResumeStoredSession()
        {
            // Cloud details must be set before TryResumeSession runs.
            this._tokenManagerControl.CloudDetails = BrokerCloud.For(AuthSettings.Load());

            this.StartButton.interactable = false;
            this.IsLoading = true;
            this.Status.text = "Signing in...";

            // A resumed session goes straight through OnTokenAcquired without token events being
            // subscribed. A failed resume restores the form.
            this._tokenManagerControl.TryResumeSession(resumed =>
            {
                if (resumed)
                {
                    this.OnTokenAcquired(); // Goes on to the configured landing scene
                    return;
                }

                // No usable stored session: present the sign-in form as usual
                this.IsLoading = false;
                this.Status.text = string.Empty;
                this.StartButton.interactable = true;
            });
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            _preferencesManager.OnLoaded.RemoveListener(OnPreferencesLoaded);

            this.StartButton.onClick.RemoveListener(OnStart);
            if (this.CancelButton != null)
                this.CancelButton.onClick.RemoveListener(OnCancel);
            if (this.EmbeddedBrowserDialog != null)
                this.EmbeddedBrowserDialog.OnDialogClosed.RemoveListener(this.OnEmbeddedDialogClosed);
            // Drops the token listeners in case an attempt is still running when the modal is
            // disabled.
            UnsubscribeTokenEvents();
        }

        private void SetCancelVisible(bool visible)
        {
            if (this.CancelButton != null)
                this.CancelButton.gameObject.SetActive(visible);
        }

        /// <summary>Cancel the browser-hosted sign in, returning to the normal sign-in state.</summary>
        private void OnCancel()
        {
            // Only asks the token manager to cancel; this method changes no UI itself.
            this._tokenManagerControl.CancelPendingAuthentication();
        }

        private void CloseEmbeddedDialog()
        {
            // Returns early when there is no dialog or no embedded attempt, so both outcome
            // handlers can call it freely.
            if (this.EmbeddedBrowserDialog == null || !this._embeddedAuthInFlight)
                return;

            // Cleared before Close, so if closing raises OnDialogClosed, OnEmbeddedDialogClosed
            // does not cancel an attempt that has already finished.
            this._embeddedAuthInFlight = false;
            this.EmbeddedBrowserDialog.Close();
        }

        private void OnEmbeddedDialogClosed()
        {
            // User closed the browser dialog
            if (this._embeddedAuthInFlight)
            {
                this._embeddedAuthInFlight = false;
                this._tokenManagerControl.CancelPendingAuthentication();
            }
        }

        private void SubscribeTokenEvents()
        {
            // Subscribed on every Start and removed in both outcome handlers, so repeated attempts
            // do not stack duplicate listeners.
            _tokenManagerControl.OnTokenAcquiring.AddListener(OnTokenAcquiring);
            _tokenManagerControl.OnTokenAcquired.AddListener(OnTokenAcquired);
            _tokenManagerControl.OnTokenAcquireFailed.AddListener(OnTokenAcquireFailed);
        }

        private void UnsubscribeTokenEvents()
        {
            _tokenManagerControl.OnTokenAcquiring.RemoveListener(OnTokenAcquiring);
            _tokenManagerControl.OnTokenAcquired.RemoveListener(OnTokenAcquired);
            _tokenManagerControl.OnTokenAcquireFailed.RemoveListener(OnTokenAcquireFailed);
        }

        private void OnStart()
        {
            // Ignores clicks within 0.75 seconds of the last accepted one. Clicks at 10.0 and 10.5
            // give 0.5, so the second is ignored; a click at 10.8 gives 0.8 and passes.
            if (Time.unscaledTime - this._lastStartTime < 0.75f)
                return;
            this._lastStartTime = Time.unscaledTime;

            // Stays disabled until OnTokenAcquireFailed re-enables the controls.
            this.StartButton.interactable = false;
            if (this.UseEmbeddedBrowserToggle != null)
                this.UseEmbeddedBrowserToggle.interactable = false;
            // Subscribed before Authenticate so events raised during the call are caught.
            this.SubscribeTokenEvents();

            var cloudDetails = BrokerCloud.For(AuthSettings.Load());

            var useEmbeddedBrowser = this.UseEmbeddedBrowserToggle != null && this.UseEmbeddedBrowserToggle.isOn;

            // Saved so OnPreferencesLoaded can restore the toggle on a later visit.
            _preferencesManager.Value.AuthenticationScheme = cloudDetails.AuthenticationScheme;
            _preferencesManager.Value.UseEmbeddedBrowserForSignIn = useEmbeddedBrowser;
            _preferencesManager.Save();

            _tokenManagerControl.CloudDetails = cloudDetails;
            _tokenManagerControl.UseEmbeddedBrowser = useEmbeddedBrowser;
            // The handler factory is set only for embedded sign-in; otherwise it is set to null.
            _tokenManagerControl.EmbeddedChallengeHandlerFactory = useEmbeddedBrowser
                ? this.CreateEmbeddedChallengeHandler
                : (Func<IF.Auth.Abstractions.IAuthChallengeHandler>)null;
            // With embedded browser chosen but no dialog assigned, the flag stays false and the
            // dialog helpers do nothing.
            this._embeddedAuthInFlight = useEmbeddedBrowser && this.EmbeddedBrowserDialog != null;
            if (this._embeddedAuthInFlight)
                this.EmbeddedBrowserDialog.Open();

            _tokenManagerControl.Authenticate();
        }

        /// <summary>Builds the Web View handler, rendering into the embedded browser host.</summary>
        private IF.Auth.Abstractions.IAuthChallengeHandler CreateEmbeddedChallengeHandler()
        {
            // Looked up each time the factory is invoked, not cached.
            var runner = this.GetSingleInstanceComponent<UIThreadRunner>();
            var host = this.GetSingleInstanceComponent<EmbeddedBrowserHostControl>().Host;

            return new EmbeddedBrowserChallengeHandler(runner, host, null);
        }

        private void OnTokenAcquireFailed(string message)
        {
            this.UnsubscribeTokenEvents();
            this.CloseEmbeddedDialog();
            this.IsLoading = false;
            this.SetCancelVisible(false);
            this.StartButton.interactable = true;
            if (this.UseEmbeddedBrowserToggle != null)
                this.UseEmbeddedBrowserToggle.interactable = true;

            // The failure message is appended after a prompt about the browser window.
            this.Status.text = "Did a web browser window open? " + message;
        }

        private void OnTokenAcquired()
        {
            this.UnsubscribeTokenEvents();
            this.CloseEmbeddedDialog();
            this.SetCancelVisible(false);

            // NOTE: We do not disable the login control because we want a refresh token to
            // be avaiable after the scene is switched for when the token has expired.
            this.StartButton.interactable = false;

            // Manage the token's validity, as we did not do this on start-up
            _tokenManagerControl.MonitorTokenValidity();

            // Loading stays on because the scene is about to change.
            this.IsLoading = true;
            this.Status.text = "Authenticated";

            // If we were sent to sign in from elsewhere, return there. Otherwise,
            // move on to the configured landing scene.
            var returnScene = this._sceneManager.ConsumeReturnScene();
            // A null return scene falls back to SuccessfulLoginRedirectSceneName, which is "world"
            // unless set otherwise in the inspector.
            this._sceneManager.QueueScene(returnScene ?? this.SuccessfulLoginRedirectSceneName, false);
        }

        private void OnTokenAcquiring()
        {
            // Shows progress and the cancel button while the token manager reports it is acquiring
            // a token.
            this.IsLoading = true;
            this.SetCancelVisible(true);
            this.Status.text = "Authenticating using a new web browser window...";
        }

        private void OnPreferencesLoaded(PreferencesConfiguration config)
        {
            // A null configuration leaves the toggle and Start button as they are and caches
            // nothing.
            if (config == null)
                return;

            // Restore the last sign-in method and enable interaction now that the preference is known
            if (this.UseEmbeddedBrowserToggle != null)
            {
                // Reads from the preferences manager's current Value, not from the config
                // argument.
                this.UseEmbeddedBrowserToggle.isOn = _preferencesManager.Value.UseEmbeddedBrowserForSignIn;
                this.UseEmbeddedBrowserToggle.interactable = true;
            }
            this.StartButton.interactable = true;

            // Cached so Invalidate reuses it when the modal is enabled again.
            _config = config;
        }

        private void Invalidate()
        {
            // Prefers the configuration cached from an earlier load and falls back to the
            // manager's current Value.
            OnPreferencesLoaded(this._config ?? _preferencesManager.Value);
        }

        /// <summary>
        /// Close the scene.
        /// </summary>
        public void Exit()
        {
            // Delegates to the BasicUiInteractionHelperControl that RequireComponent guarantees is
            // on this object.
            this.GetSingleInstanceComponent<BasicUiInteractionHelperControl>().Exit();
        }
    }
}
