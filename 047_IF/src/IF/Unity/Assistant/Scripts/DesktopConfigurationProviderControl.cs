/*
 * Gets the instance configuration the assistant depends on by entering an instance through the
 * general API client, either for the grid chosen by the resource affinity provider or for a space
 * found by its layout id. OnEnable picks the path: with a layout id it enters once, otherwise it
 * listens for affinity loads and changes and enters at once if affinity is already configured.
 * Each entry runs as an async task inside a coroutine, with the result passed to OnInstanceEntered
 * and a failure to OnInstanceError. A shared _loading flag allows one entry at a time, and grid
 * requests made meanwhile are parked so the newest one replaces the finished result. Success
 * stores the config and raises OnLoaded, refusals raise OnAccessDenied and OnFailed, and other
 * errors raise OnFailed with the exception message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using IF.Unity.IO.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Configuration provider for desktop deployments.
    ///
    /// Uses ResourceAffinityProviderControl for grid discovery, then enters the instance
    /// to get assistant tiers, energy state and instance context.
    ///
    /// When <see cref="LayoutId"/> is set, discovers the space via the space list and enters
    /// its instance instead of using ResourceAffinity. This is the path for the Spatial
    /// Observatory and other space-type scenes that don't use grid resource affinity.
    /// </summary>
    public class DesktopConfigurationProviderControl : StrictMonoBehaviour
    {
        /// <summary>
        /// When set, discovers the space by layout ID and enters its instance.
        /// When empty, uses ResourceAffinityProviderControl for grid discovery (default).
        /// </summary>
        [Header("Layout Mode (for non-grid scenes)")]
        [Tooltip("When set, discovers space by LayoutId instead of using ResourceAffinityProviderControl. Use 'so' for the Spatial Observatory.")]
        [FormerlySerializedAs("SpaceId")]
        public string LayoutId;

        /// <summary>
        /// The event types are concrete and marked Serializable so that Unity can show these
        /// generic UnityEvents in the Inspector and wire listeners there.
        /// </summary>
        [Serializable]
        public class ConfigurationLoadedEvent : UnityEvent<EnterInstanceViewModel> { }

        [Serializable]
        public class ConfigurationFailedEvent : UnityEvent<string> { }

        /// <summary>
        /// OnLoaded fires only after any parked grid has been checked, and OnFailed fires for every
        /// failure, refusals included.
        /// </summary>
        public ConfigurationLoadedEvent OnLoaded = new ConfigurationLoadedEvent();
        public ConfigurationFailedEvent OnFailed = new ConfigurationFailedEvent();

        /// <summary>
        /// Raised with the refusal sentence when entry is refused.
        /// </summary>
        public ConfigurationFailedEvent OnAccessDenied = new ConfigurationFailedEvent();

        /// <summary>
        /// The classified entry refusal, set before <see cref="OnAccessDenied"/> fires
        /// and cleared when an instance is entered.
        /// </summary>
        public EnterRefusalKind Refusal { get; private set; }

        private ApiClientProviderControl _apiClientProvider;
        private ILogger _logger = NullLogger.Instance;
        /// <summary>
        /// The last successfully entered configuration, which is null before the first entry, after
        /// an affinity change and after a refusal.
        /// </summary>
        private EnterInstanceViewModel _config;
        private bool _loading;
        /// <summary>
        /// The grid of the entry in flight or last entered, which TryEnterPendingGrid compares
        /// against the parked request.
        /// </summary>
        private Guid? _gridSecondaryId;
        /// <summary>
        /// The newest grid asked for while a load was running; each new request overwrites the
        /// previous one, so only the last one is entered.
        /// </summary>
        private Guid? _pendingGridSecondaryId;

        public bool AccessDenied => Refusal != EnterRefusalKind.None;

        public EnterInstanceViewModel Value => _config;

        public bool IsConfigured => _config != null;

        /// <summary>
        /// True when the tiers object exists and at least one of Heavy, Medium or Light is set, so
        /// a config whose tiers are all null counts as configured but without an assistant.
        /// </summary>
        public bool HasAssistant => _config?.Assistant?.Tiers != null
                                    && (_config.Assistant.Tiers.Heavy != null
                                        || _config.Assistant.Tiers.Medium != null
                                        || _config.Assistant.Tiers.Light != null);

        public Guid? InstanceId => _config?.Instance?.Id;
        public Guid? GridSecondaryId => _gridSecondaryId;

        #region MonoBehaviour Methods

        protected override void OnEnable()
        {
            base.OnEnable();

            var loggerFactory = this.GetSingleInstanceComponent<LoggerFactoryControl>(true, true);
            if (loggerFactory != null)
            {
                _logger = loggerFactory.CreateLogger<DesktopConfigurationProviderControl>();
            }

            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>(true, true);
            if (_apiClientProvider == null)
            {
                _logger.LogWarning("No ApiClientProviderControl found");
                OnFailed.Invoke("No API client provider available");
                return;
            }

            // Layout mode enters once and never subscribes to affinity events, so later affinity
            // changes do not affect it.
            if (!string.IsNullOrEmpty(LayoutId))
            {
                EnterByLayoutId(LayoutId);
                return;
            }

            _apiClientProvider.ResourceAffinityProvider.OnLoaded.AddListener(OnResourceAffinityLoaded);
            _apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.AddListener(OnResourceAffinityChanged);

            // This covers affinity that loaded before this component was enabled, whose OnLoaded
            // already fired before the listener was added.
            if (_apiClientProvider.ResourceAffinityProvider.IsConfigured)
            {
                EnterByGrid(_apiClientProvider.ResourceAffinityProvider.Value);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (_apiClientProvider != null)
            {
                _apiClientProvider.ResourceAffinityProvider.OnLoaded.RemoveListener(OnResourceAffinityLoaded);
                _apiClientProvider.ResourceAffinityProvider.OnAffinityChanged.RemoveListener(OnResourceAffinityChanged);
            }
        }

        #endregion

        #region Event Handlers

        private void OnResourceAffinityLoaded(ResourceAffinityConfiguration config)
        {
            EnterByGrid(config);
        }

        private void OnResourceAffinityChanged(ResourceAffinityConfiguration config)
        {
            // Clearing the config first makes IsConfigured and Value report nothing while the new
            // grid is entered, so consumers do not act on the previous grid's instance.
            _config = null;
            EnterByGrid(config);
        }

        #endregion

        #region Layout Mode Methods

        private void EnterByLayoutId(string layoutId)
        {
            // Unlike grid entry, a layout request made during a load is dropped, not parked.
            if (_loading) return;

            StartCoroutine(this.RunAsyncInCoroutine(
                EnterByLayoutIdAsync(layoutId, CancellationToken),
                OnInstanceEntered,
                OnInstanceError));
        }

        private async Task<EnterInstanceViewModel> EnterByLayoutIdAsync(string layoutId, System.Threading.CancellationToken cancellationToken)
        {
            _loading = true;
            try
            {
                var client = _apiClientProvider.GetGeneralClient();

                _logger.LogInformation("Discovering space with layout '{LayoutId}'", layoutId);
                var spaceList = await client.GetSpacesAsync(cancellationToken).ConfigureAwait(false);

                // Layout ids are matched ignoring case and the first match wins; when nothing
                // matches, the exception reaches OnInstanceError and then OnFailed.
                var space = spaceList?.Items?.FirstOrDefault(s =>
                    string.Equals(s.LayoutId, layoutId, StringComparison.OrdinalIgnoreCase));

                if (space == null)
                {
                    throw new InvalidOperationException($"No space found with layout '{layoutId}'");
                }

                _logger.LogInformation("Found space '{SpaceName}' (ID: {SpaceId})", space.Name, space.SecondaryId);

                return await EnterInstanceAsync(space.SecondaryId!.Value, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _loading = false;
            }
        }

        private void EnterByGrid(ResourceAffinityConfiguration resourceAffinity)
        {
            var secondaryId = resourceAffinity?.GridSecondaryId;
            if (secondaryId == null || secondaryId.Value == Guid.Empty)
            {
                _logger.LogWarning("No grid selected, cannot enter instance");
                return;
            }

            // This check comes after the grid validation, so an invalid grid still warns even
            // during a load. The latest grid requested during a load is entered once it ends.
            if (_loading)
            {
                _pendingGridSecondaryId = secondaryId.Value;
                return;
            }

            _pendingGridSecondaryId = null;
            StartCoroutine(this.RunAsyncInCoroutine(
                EnterByGridAsync(secondaryId.Value, CancellationToken),
                OnInstanceEntered,
                OnInstanceError));
        }

        private async Task<EnterInstanceViewModel> EnterByGridAsync(Guid gridSecondaryId, System.Threading.CancellationToken cancellationToken)
        {
            _loading = true;
            try
            {
                // This is recorded before the call so that, when the task completes,
                // TryEnterPendingGrid can tell whether the parked grid is the one just entered.
                _gridSecondaryId = gridSecondaryId;
                return await EnterInstanceAsync(gridSecondaryId, gridSecondaryId, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _loading = false;
            }
        }

        private bool TryEnterPendingGrid()
        {
            var pending = _pendingGridSecondaryId;
            _pendingGridSecondaryId = null;
            // For example, while a load for grid A runs, the user picks B and then C, so the
            // parked id ends as C. When A finishes, C differs from A, so C is entered and A's
            // result is discarded without raising OnLoaded. Had the user picked A again instead,
            // the parked id would equal A and A's result would be kept.
            if (pending == null || pending == _gridSecondaryId) return false;

            StartCoroutine(this.RunAsyncInCoroutine(
                EnterByGridAsync(pending.Value, CancellationToken),
                OnInstanceEntered,
                OnInstanceError));
            return true;
        }

        private async Task<EnterInstanceViewModel> EnterInstanceAsync(Guid targetSecondaryId, System.Threading.CancellationToken cancellationToken)
        {
            return await EnterInstanceAsync(targetSecondaryId, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// gridSecondaryId appears only in the log line, and the request carries just the target
        /// id.
        /// </summary>
        private async Task<EnterInstanceViewModel> EnterInstanceAsync(
            Guid targetSecondaryId,
            Guid? gridSecondaryId,
            System.Threading.CancellationToken cancellationToken)
        {
            _logger.LogInformation("Entering instance for target {TargetId} (grid: {GridId})",
                targetSecondaryId, gridSecondaryId?.ToString() ?? "none");

            var config = await _apiClientProvider
                .GetGeneralClient()
                .EnterInstanceAsync(
                    new EnterInstanceInputModel(targetSecondaryId),
                    cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation("Entered instance '{Name}' (ID: {InstanceId}, Scope: {Scope})",
                config.Instance.Name, config.Instance.Id, config.Instance.Scope);

            return config;
        }

        #endregion

        #region Callbacks

        private void OnInstanceEntered(EnterInstanceViewModel config)
        {
            // A newer grid takes over here, so this outdated result neither replaces _config nor
            // raises OnLoaded.
            if (TryEnterPendingGrid()) return;

            _config = config;
            // Success clears any earlier refusal, so AccessDenied becomes false.
            Refusal = EnterRefusalKind.None;

            _logger.LogDebug("Instance context loaded: '{Name}' (Scope: {Scope})",
                config.Instance.Name, config.Instance.Scope);

            if (config.Assistant?.Tiers != null)
            {
                _logger.LogDebug("Assistant tiers — Heavy: {Heavy}, Medium: {Medium}, Light: {Light}",
                    config.Assistant.Tiers.Heavy?.DeploymentName ?? "none",
                    config.Assistant.Tiers.Medium?.DeploymentName ?? "none",
                    config.Assistant.Tiers.Light?.DeploymentName ?? "none");
            }

            _logger.LogDebug("Energy: {State} (Level: {Level})",
                config.Energy?.State, config.Energy?.Level);

            OnLoaded.Invoke(config);
        }

        private void OnInstanceError(Exception ex)
        {
            // The flag is lowered here as well, so it is down before a parked grid is started.
            _loading = false;

            if (TryEnterPendingGrid()) return;

            // A refusal is the environment doing its job, not an error to log.
            var refusal = EnterRefusal.Classify(ex);
            if (refusal != EnterRefusalKind.None)
            {
                // After a refusal there is no entered instance and no current grid, so
                // IsConfigured is false and a later request for the same grid is not mistaken for
                // one already entered.
                _config = null;
                _gridSecondaryId = null;
                Refusal = refusal;

                _logger.LogWarning("Entry refused ({Status}): {Refusal}",
                    EnterRefusal.StatusOf(ex), refusal);

                var sentence = EnterRefusal.SentenceFor(refusal);
                // Both events get the same sentence, OnAccessDenied first, so OnFailed listeners
                // see refusals as well as errors.
                OnAccessDenied.Invoke(sentence);
                OnFailed.Invoke(sentence);
                return;
            }

            _logger.LogError(ex, "Failed to enter instance");
            // Other errors leave Refusal and _config as they were.
            OnFailed.Invoke(ex.Message);
        }

        #endregion
    }
}
