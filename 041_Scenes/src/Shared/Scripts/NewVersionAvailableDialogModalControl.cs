namespace Shared.Scripts
{
    using System;
    using System.Collections;
    using System.Threading;
    using System.Threading.Tasks;
    using IF.Unity.APM.API.Scripts;
    using IF.Unity.APM.ResourceAffinity.Scripts;
    using IF.Unity.Engine.Scripts;
    using IF.Unity.UI.Dialog.Scripts;
    using TMPro;
    using UnityEngine;

    public class NewVersionAvailableDialogModalControl : ModalDialogControl
    {
        public TMP_Text VersionValueLabel;

        private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);
        private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();

        private Version _playerVersion;
        private ApiClientProviderControl _apiClientProvider;
        private bool _shouldCheckVersion;
        private ResourceAffinityConfiguration _config;

        protected override void Start()
        {
            base.Start();

#if UNITY_EDITOR
            Debug.Log("Version will not be checked in the editor.");
            this._shouldCheckVersion = false;
#endif

            if (!Version.TryParse(Application.version, out this._playerVersion))
            {
                Debug.LogWarning("Cannot determine version. Version check will be skipped.");
                return;
            }

            this._shouldCheckVersion = true;

            if (!this._shouldCheckVersion)
            {
                return;
            }

            this._apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();

            this._apiClientProvider.TokenManagerControl.OnTokenAcquired.AddListener(this.OnTokenAcquired);

            this._apiClientProvider.ResourceAffinityProvider.OnLoaded.AddListener(this.OnResourceAffinityLoaded);
            this._apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.AddListener(this.OnResourceAffinityChanged);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (this._apiClientProvider == null)
            {
                return;
            }

            this._apiClientProvider.TokenManagerControl.OnTokenAcquired.RemoveListener(this.OnTokenAcquired);

            this._apiClientProvider.ResourceAffinityProvider.OnLoaded.RemoveListener(this.OnResourceAffinityLoaded);
            this._apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.RemoveListener(this.OnResourceAffinityChanged);
        }

        public void CheckVersion()
        {
            this.StartCoroutine(this.VersionChecker(this.CancellationToken));
        }

        protected IEnumerator VersionChecker(CancellationToken cancellationToken)
        {
            while (!this._apiClientProvider.IsOnline())
            {
                yield return null;
            }

            while (!this._apiClientProvider.ResourceAffinityProvider.IsConfigured)
            {
                yield return null;
            }

            using (var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
            using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token))
            {
                this.GetComponent<ModalDialogControl>().IsLoading = true;

                Task<Version> versionTask = Task.Run(
                    async () =>
                    {
                        var api = this._apiClientProvider.GetPreferencesClient();

                        var environmentSecondaryId = this._apiClientProvider.ResourceAffinityProvider.Value.EnvironmentSecondaryId;

                        if (environmentSecondaryId is null || environmentSecondaryId == Guid.Empty)
                        {
                            throw new Exception("No environment is selected to connect to");
                        }

                        var platform = Application.platform;

                        var isMacOs = platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor;

                        var latestClient = await api.GetRichClientLatestVersionAsync(
                            RichClientIds.ThreeDClient,
                            platform.ToString().ToLowerInvariant(),
                            environmentSecondaryId.Value,
                            isMacOs,
                            linkedSource.Token).ConfigureAwait(false);

                        return Version.Parse(latestClient.Version);
                    },
                    linkedSource.Token);

                while (!versionTask.IsCompleted)
                {
                    yield return this._waitHalfSecond;
                }

                if (versionTask.IsCanceled)
                {
                    this.GetComponent<ModalDialogControl>().IsLoading = false;
                    yield break;
                }

                if (versionTask.Exception != null)
                {
                    Debug.LogException(versionTask.Exception);
                    this.GetComponent<ModalDialogControl>().IsLoading = false;
                    yield break;
                }

                Version version = versionTask.Result;

                this.VersionValueLabel.text = version.ToString();

                if (version > this._playerVersion)
                {
                    this.IsOpen = true;
                }

                this.GetComponent<ModalDialogControl>().IsLoading = false;
            }

            yield return this._waitEndOfFrame;
        }

        public void OpenDownloadLocation()
        {
            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
            {
                Debug.Log("Opening on macOS download location");
                Application.OpenURL("https://docs.quavavo.com/Analysis-and-Visualization/3D-and-VR/Guides/Installation/MacOS/");
            }
            else if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                Debug.Log("Opening on Windows download location");
                Application.OpenURL("https://docs.quavavo.com/Analysis-and-Visualization/3D-and-VR/Guides/Installation/Windows/");
            }
        }

        private void OnTokenAcquired()
        {
            this.Invalidate();
        }

        private void OnResourceAffinityChanged(ResourceAffinityConfiguration config)
        {
            this._config = config;

            this.Invalidate();
        }

        private void OnResourceAffinityLoaded(ResourceAffinityConfiguration config)
        {
            this._config = config;

            this.Invalidate();
        }

        private void Invalidate()
        {
            if (this.IsLoading)
            {
                return;
            }

            this.CheckVersion();
        }
    }
}
