/*
 * Adds a persistent instance after the first scene loads, unless one already exists, and gives the
 * preferences system the assistant's voice. The option list and the current choice both come from
 * one background load, which fetches the voice catalogue and then the stored global preference.
 * Read, Options and Write each call EnsureLoading, so the load starts lazily once the API client
 * provider can be found. Until that load finishes, callers get an empty list and a null value.
 * Write updates the local value at once and saves it to the server without waiting for the reply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using UnityEngine;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Contributes the voice the assistant speaks in to the shared preferences page.
    /// </summary>
    public class VoicePreferenceControl : StrictMonoBehaviour, IExternalPreferenceSource
    {
        /// <summary>
        /// Key used to query and update the server-side global preference, and to pick the entry
        /// out of the returned dictionary.
        /// </summary>
        private const string PreferredVoice = "preferred_voice";

        /// <summary>
        /// Filled only by LoadAsync, and Options returns this same list instance, so a caller
        /// holding it sees it change when the load completes.
        /// </summary>
        private readonly List<PreferenceOption> _options = new List<PreferenceOption>();

        private IF.Unity.APM.API.Scripts.ApiClientProviderControl _apiClientProvider;
        private string _current;
        /// <summary>
        /// _loading stops a second concurrent load, while _loaded stays false after a failed load
        /// so that a later call retries.
        /// </summary>
        private bool _loading;
        private bool _loaded;

        /// <inheritdoc/>
        public string Key => "assistant.voice";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Provision()
        {
            // Skips creation when an instance is already in the scene, so a placed component is
            // not duplicated.
            if (FindFirstObjectByType<VoicePreferenceControl>() != null)
            {
                return;
            }

            var go = new GameObject(nameof(VoicePreferenceControl) + " (Singleton)");
            // Keeps the object across scene changes so the cached catalogue and choice survive.
            DontDestroyOnLoad(go);
            go.AddComponent<VoicePreferenceControl>();
        }

        protected override void Start()
        {
            base.Start();
            this.EnsureLoading();
        }

        /// <inheritdoc/>
        public object? Read()
        {
            this.EnsureLoading();
            return this._current;
        }

        /// <inheritdoc/>
        public IReadOnlyList<PreferenceOption> Options()
        {
            this.EnsureLoading();
            return this._options;
        }

        /// <summary>
        /// Starts the one catalogue-and-stored-value load, once the API client provider
        /// can be resolved.
        /// </summary>
        private void EnsureLoading()
        {
            if (this._loaded || this._loading)
            {
                return;
            }

            // The provider is looked up only until it is found; later calls reuse the cached
            // reference.
            this._apiClientProvider ??= this.GetSingleInstanceComponent<ApiClientProviderControl>();
            if (this._apiClientProvider == null)
            {
                // Not yet resolvable; the next Read/Options retries.
                return;
            }

            // Set before the fire-and-forget task starts so the load cannot begin twice; LoadAsync
            // clears it in its finally block.
            this._loading = true;
            _ = this.LoadAsync();
        }

        /// <inheritdoc/>
        public bool Write(object? value)
        {
            // Any non-string value becomes null here and is rejected below.
            var slug = value as string;

            this.EnsureLoading();
            if (string.IsNullOrWhiteSpace(slug) || this._apiClientProvider == null)
            {
                return false;
            }

            // The local value changes before the save finishes and is not reverted if the server
            // rejects it, because SaveAsync only logs.
            this._current = slug;
            _ = this.SaveAsync(slug);
            return true;
        }

        private async Task LoadAsync()
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured Unity context, so the options list
                // is rebuilt there; the later awaits use ConfigureAwait(false) and may continue
                // elsewhere.
                var catalog = await this._apiClientProvider.GetGeneralClient()
                    .GetVoicesAsync(this.CancellationToken)
                    .ConfigureAwait(true);
                this._options.Clear();
                foreach (var voice in catalog?.Voices ?? Array.Empty<VoiceCatalogItemViewModel>())
                {
                    // The identifier becomes the option value, so voices without one are skipped.
                    if (string.IsNullOrEmpty(voice?.IfId))
                    {
                        continue;
                    }

                    // Example: DisplayName "Ava" with Locale "en-US" gives the label "Ava
                    // (en-US)", and an empty Locale gives just "Ava".
                    var label = string.IsNullOrEmpty(voice.Locale)
                        ? voice.DisplayName
                        : $"{voice.DisplayName} ({voice.Locale})";
                    this._options.Add(new PreferenceOption(voice.IfId, label));
                }

                var stored = await this._apiClientProvider.GetPreferencesClient()
                    .GetGlobalPreferencesAsync(PreferredVoice, this.CancellationToken)
                    .ConfigureAwait(false);
                // If the preference is absent, _current keeps whatever it held, including a value
                // set by an earlier Write.
                if (stored?.Preferences != null
                    && stored.Preferences.TryGetValue(PreferredVoice, out var entry))
                {
                    this._current = entry?.Value;
                }

                // Reached only when both requests succeed; any exception leaves _loaded false, so
                // the next Read, Options or Write starts a fresh load.
                this._loaded = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{nameof(VoicePreferenceControl)}] Could not read the voice catalog or the stored voice: {e.Message}");
            }
            finally
            {
                this._loading = false;
            }
        }

        private async Task SaveAsync(string slug)
        {
            try
            {
                var result = await this._apiClientProvider.GetPreferencesClient()
                    .UpdateGlobalPreferencesAsync(
                        new UpdateRichClientPreferencesInputModel(new Dictionary<string, string> { [PreferredVoice] = slug }),
                        this.CancellationToken)
                    .ConfigureAwait(false);
                // A null result or a null Success counts as a rejection.
                if (!(result?.Success == true))
                {
                    Debug.LogWarning($"[{nameof(VoicePreferenceControl)}] The server did not accept '{slug}' as the voice.");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{nameof(VoicePreferenceControl)}] Could not save the voice: {e.Message}");
            }
        }
    }
}
