/*
 * Drives a login modal: it fills a dropdown from CloudProvider's clouds, starts token
 * authentication for the chosen cloud, and on success queues the next scene. OnEnable resolves the
 * scene, preferences and token managers, and the other methods rely on them being set. Token
 * listeners are attached only while an attempt is in flight: OnStart adds them, and failure,
 * success or OnDisable removes them. The preferences callback and Invalidate rebuild the dropdown
 * from the saved authentication scheme and enable the Start button.
 */
#nullable enable
namespace Scenes.Login.Scripts
{
    using System.Linq;
    using IF.Unity.Authentication.Scripts;
    using IF.Unity.Engine.Scripts;
    using IF.Unity.SceneManager.Scripts;
    using Scenes.Grid.Scripts;
    using ToLibrary.UI.Scripts;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    [RequireComponent(typeof(BasicUiInteractionHelperControl))]
    public class LoginMenuModalControl : StrictMonoBehaviour
    {
        public string SuccessfulLoginRedirectSceneName = "world";
        public TMP_Text Status = null!;
        public GameObject LoadingIndicator = null!;
        public Dropdown CloudProviderDropdown = null!;
        public Button StartButton = null!;

        private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);
        private readonly YieldInstruction _waitTwoSeconds = new WaitForSeconds(2.0f);

        private bool _isLoading;

        private BasicSceneManagerControl? _sceneManager;
        private PreferencesManagerControl? _preferencesManager;
        private TokenManagerControl? _tokenManagerControl;
        private PreferencesConfiguration? _config;

        /// <summary>
        /// Setting the value it already holds returns early, so the loading indicator is toggled
        /// only on an actual change.
        /// </summary>
        public bool IsLoading
        {
            get => this._isLoading;
            set
            {
                if (this._isLoading == value)
                {
                    return;
                }

                this._isLoading = value;
                this.LoadingIndicator.SetActive(this._isLoading);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            this._sceneManager = this.GetSingleInstanceComponent<BasicSceneManagerControl>();
            this._preferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>();
            this._tokenManagerControl = this.GetSingleInstanceComponent<TokenManagerControl>();

            // The OnLoaded listener covers preferences that finish loading after enable; the
            // Invalidate call below covers preferences already loaded.
            this._preferencesManager!.OnLoaded.AddListener(this.OnPreferencesLoaded);

            this.StartButton.onClick.AddListener(this.OnStart);

            this.Invalidate();
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            this._preferencesManager!.OnLoaded.RemoveListener(this.OnPreferencesLoaded);

            this.StartButton.onClick.RemoveListener(this.OnStart);

            this.UnsubscribeTokenEvents();
        }

        private void SubscribeTokenEvents()
        {
            this._tokenManagerControl!.OnTokenAcquiring.AddListener(this.OnTokenAcquiring);
            this._tokenManagerControl!.OnTokenAcquired.AddListener(this.OnTokenAcquired);
            this._tokenManagerControl!.OnTokenAcquireFailed.AddListener(this.OnTokenAcquireFailed);
        }

        private void UnsubscribeTokenEvents()
        {
            this._tokenManagerControl!.OnTokenAcquiring.RemoveListener(this.OnTokenAcquiring);
            this._tokenManagerControl!.OnTokenAcquired.RemoveListener(this.OnTokenAcquired);
            this._tokenManagerControl!.OnTokenAcquireFailed.RemoveListener(this.OnTokenAcquireFailed);
        }

        private void OnStart()
        {
            // Disabled first so a second click cannot start a parallel attempt; a failure or a
            // preferences reload enables it again.
            this.StartButton.interactable = false;

            this.SubscribeTokenEvents();

            // The dropdown value indexes Clouds directly, which holds because OnPreferencesLoaded
            // builds the options from Clouds in the same order.
            CloudDetails cloudDetails = CloudProvider.Instance.Clouds[this.CloudProviderDropdown.value];

            // Saving the scheme lets the next OnPreferencesLoaded preselect this cloud.
            this._preferencesManager!.Value.AuthenticationScheme = cloudDetails.AuthenticationScheme;
            this._preferencesManager!.Save();

            this._tokenManagerControl!.CloudDetails = cloudDetails;
            this._tokenManagerControl!.Authenticate();
        }

        /// <summary>
        /// Listeners are removed so the next OnStart attaches exactly one set again; the token
        /// manager's message is shown after a prompt about the browser window.
        /// </summary>
        private void OnTokenAcquireFailed(string message)
        {
            this.UnsubscribeTokenEvents();

            this.IsLoading = false;
            this.StartButton.interactable = true;

            this.Status.text = $"Did a web browser window open? {message}";
        }

        private void OnTokenAcquired()
        {
            this.UnsubscribeTokenEvents();

            // Left disabled because a scene change is about to be queued.
            this.StartButton.interactable = false;

            this._tokenManagerControl!.MonitorTokenValidity();

            this.IsLoading = true;

            this.Status.text = "Authenticated";

            // A return scene from AuthorizationRequiredControl takes priority; only when it is
            // null is SuccessfulLoginRedirectSceneName used.
            var sceneName = AuthorizationRequiredControl.ConsumeReturnScene();

            this._sceneManager!.QueueScene(sceneName ?? this.SuccessfulLoginRedirectSceneName, false);
        }

        private void OnTokenAcquiring()
        {
            this.IsLoading = true;
            this.Status.text = "Authenticating using a new web browser window...";
        }

        private void OnPreferencesLoaded(PreferencesConfiguration? config)
        {
            // A null configuration leaves the dropdown, the button and the cached config
            // unchanged.
            if (config == null)
            {
                return;
            }

            string authenticationScheme = this._preferencesManager!.Value.AuthenticationScheme;

            // The position within Clouds of the cloud matching the saved scheme, or 0 if none
            // matches.
            int cloudProviderIndex = !string.IsNullOrWhiteSpace(authenticationScheme)
                ? CloudProvider.Instance.Clouds.Select((c, i) => new { Cloud = c, Index = i }).Where(
                    x => x.Cloud.AuthenticationScheme.Equals(authenticationScheme, System.StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Index).DefaultIfEmpty(0).First()
                : 0;

            // Options are rebuilt from scratch, so repeated calls do not duplicate entries.
            this.CloudProviderDropdown.options.Clear();
            this.CloudProviderDropdown.options.AddRange(
                CloudProvider.Instance.Clouds.Select(
                    e => new Dropdown.OptionData(e.Name)));

            this.CloudProviderDropdown.value = cloudProviderIndex;

            // Setting Dropdown.value to the index it already holds raises no onValueChanged, so
            // for index 0, the starting value, the event is invoked by hand so listeners still
            // receive the selection.
            if (cloudProviderIndex == 0)
            {
                this.CloudProviderDropdown.onValueChanged.Invoke(0);
            }

            this.CloudProviderDropdown.RefreshShownValue();

            this.StartButton.interactable = true;

            // Cached so Invalidate on a later enable reuses this configuration instead of the
            // manager's current value.
            this._config = config;
        }

        private void Invalidate()
        {
            // On the first enable nothing is cached, so the manager's current value is used; if
            // that is null too, the dropdown stays as it was.
            this.OnPreferencesLoaded(this._config ?? this._preferencesManager!.Value);
        }

        public void Exit()
        {
            this.GetSingleInstanceComponent<BasicUiInteractionHelperControl>().Exit();
        }
    }
}
