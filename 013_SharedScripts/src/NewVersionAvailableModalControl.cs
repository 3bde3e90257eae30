using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using TMPro;
using UnityEngine;

namespace Shared.Scripts
{
    /// <summary>
    /// Control for a modal dialog that shows a message about an available new version of the
    /// application.
    ///
    /// The version is checked on Start; CheckVersion can also be called to check again.
    ///
    /// Note that UnityEngine.Application.version must be a valid version, and must be less than the
    /// last published version specified. If it isn't, the dialog will not launch.
    /// </summary>
    public class NewVersionAvailableModalControl : ModalDialogControl
    {
        /// <summary>
        /// A TMP_Text component for the version value.
        /// </summary>
        public TMP_Text VersionValueLabel;

        /// <summary>
        /// True to check the stable release, false to check any release.
        /// </summary>
        public bool Stable = true;

        /// <summary>
        /// Version of the player.
        /// </summary>
        private Version _playerVersion;

        /// <summary>
        /// Client platform.
        /// </summary>
        private ClientPlatform _platform;

        /// <summary>
        /// API client provider.
        /// </summary>
        private ApiClientProviderControl _apiClientProvider;

        /// <summary>
        /// Preferences manager.
        /// </summary>
        private PreferencesManagerControl _preferences;

        /// <inheritdoc />
        protected override void Start()
        {
            base.Start();

            if (Application.isEditor)
            {
                Debug.Log("Version will not be checked in the editor.");

                return;
            }

            var gameVersion = Application.version;

            if (!Version.TryParse(gameVersion, out _playerVersion))
            {
                Debug.LogWarning($"Cannot determine version from '{gameVersion}'. Version check will be skipped.");

                return;
            }

            // Preferences are resolved before the API client so the opt-out can stop the check
            // before any network setup happens.
            _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);

            // A missing preferences manager reads as enabled here, so only an explicit opt-out
            // skips the check.
            if (!CheckForUpdates)
            {
                Debug.Log("Update checks are switched off in preferences. Skipping the version check.");

                return;
            }

            // The API client is only resolved past every early return above; in the editor, on an
            // unparsable version or when opted out it stays null and CheckVersion logs and does
            // nothing.
            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>(true, true);
            _platform = new ClientPlatform();

            CheckVersion();
        }

        /// <summary>
        /// Checks the latest version from the server and displays a message if an update is
        /// available.
        /// </summary>
        public void CheckVersion()
        {
            if (_apiClientProvider == null)
            {
                Debug.LogWarning("No API client available. Version check will be skipped.");

                return;
            }

            // The component's CancellationToken is linked inside the coroutine with a 90 second
            // limit, so either source stops the request.
            StartCoroutine(VersionChecker(CancellationToken));
        }

        /// <summary>
        /// Checks the latest version asynchronously, while IsLoading is set and a cancellable token
        /// prevents forever checking.
        /// </summary>
        protected IEnumerator VersionChecker(CancellationToken cancellationToken)
        {
            Version latestVersion = null;
            Exception exception = null;

            // cancel the checking request if it's been going for more than 90 seconds
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
            using (var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token))
            {
                var linkedCancellationTokenToken = linkedCancellationToken.Token;

                IsLoading = true;

                // The async call finishes off the main thread because of ConfigureAwait(false);
                // results are only copied into locals here and Unity objects are touched after the
                // yield.
                yield return this.RunAsyncInCoroutine(
                    GetLatestVersionAsync(linkedCancellationTokenToken),
                    version => latestVersion = version,
                    ex => exception = ex);

                // IsLoading is cleared on success, failure and timeout alike, since a cancelled
                // request comes back through the exception callback.
                IsLoading = false;

                // A cancelled or timed-out request lands here as an exception and is only logged;
                // nothing opens.
                if (exception != null || latestVersion == null)
                {
                    Debug.LogException(exception ?? new Exception("Could not determine the latest version"));
                }
                else
                {
                    // The label is filled even when no update is offered, so it always shows the
                    // newest server version after a successful check.
                    VersionValueLabel.text = latestVersion.ToString();

                    // System.Version compares field by field, so 1.10.0 is newer than 1.9.0, and
                    // 1.2 is older than 1.2.0 because an undefined part counts lower.
                    if (latestVersion > _playerVersion)
                    {
                        Debug.Log($"Version {latestVersion} is available (running {_playerVersion} on {_platform.Name}, stable channel: {Stable}).");

                        // Preference gate: update checks may have been switched off in the meantime.
                        if (!CheckForUpdates)
                        {
                            Debug.Log($"Version {latestVersion} is available, but update checks are switched off " +
                                $"in preferences. Saying nothing.");
                        }
                        else
                        {
                            // Opening is the only visible outcome; an equal or older server
                            // version leaves the dialog closed.
                            IsOpen = true;
                        }
                    }
                    else
                    {
                        Debug.Log($"Running {_playerVersion} on {_platform.Name}; latest is {latestVersion} (stable channel: {Stable}). No update.");
                    }
                }
            }
        }

        /// <summary>
        /// Whether the client should check for updates at all. Backed by the preferences
        /// configuration. A missing preferences manager, or one whose value never loaded, reads as
        /// enabled.
        /// </summary>
        public bool CheckForUpdates
        {
            get
            {
                var configuration = Configuration;

                // A null configuration counts as enabled, so update checks run until an opt-out is
                // both loaded and saved.
                return configuration == null || configuration.CheckForUpdates;
            }
            set
            {
                var configuration = Configuration;

                if (configuration == null)
                {
                    Debug.LogWarning("No preferences to write to, so this choice will not stick. " +
                        "Update checks will run again on the next launch.");

                    return;
                }

                configuration.CheckForUpdates = value;
                // Saving right away makes the opt-out outlast this session; Start reads it on the
                // next launch.
                _preferences.Save();

                Debug.Log($"Update checking set to {value} and recorded in preferences.");
            }
        }

        /// <summary>
        /// "Don't ask me again" button target: records the opt-out in preferences.
        /// </summary>
        public void OnNeverAskAgain()
        {
            CheckForUpdates = false;
        }

        /// <summary>
        /// The loaded preferences configuration, or null when there is no preferences manager in
        /// the scene or its value never loaded.
        /// </summary>
        private PreferencesConfiguration Configuration =>
            _preferences != null ? _preferences.Value : null;

        /// <summary>
        /// Gets the latest version from the API.
        /// </summary>
        private async Task<Version> GetLatestVersionAsync(CancellationToken cancellationToken)
        {
            var client = _apiClientProvider.GetPreferencesClient();

            // EnvironmentSecondaryId is nullable; both null and Guid.Empty are refused before any
            // request is sent.
            var environmentId = _apiClientProvider.ResourceAffinityProvider.Value.EnvironmentSecondaryId;

            if (environmentId == null || environmentId == Guid.Empty)
            {
                throw new Exception("No environment is selected to connect to");
            }

            var viewModel = await client.GetRichClientLatestVersionAsync(
                    RichClientIds.ThreeDClient,
                    _platform.Name,
                    environmentId.Value,
                    Stable,
                    cancellationToken)
                .ConfigureAwait(false);

            // Version.Parse throws on a malformed server string; the coroutine reports that
            // through its exception callback like any other failure.
            return Version.Parse(viewModel.Version);
        }

        /// <summary>
        /// Opens the platform-specific download location in a web browser.
        /// </summary>
        public void OpenDownloadLocation()
        {
            // macOS
            if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
            {
                Debug.Log("Opening on macOS download location");
                Application.OpenURL("https://docs.product.example/3D/Guides/Installation/macOS/");
            }
            // Windows
            else if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
            {
                Debug.Log("Opening on Windows download location");
                Application.OpenURL("https://docs.product.example/3D/Guides/Installation/Windows/");
            }
        }
    }
}
