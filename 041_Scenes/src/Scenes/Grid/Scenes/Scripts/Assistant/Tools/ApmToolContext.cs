using System;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    /// Shared context for APM tool implementations.
    /// </summary>
    public class ApmToolContext
    {
        /// <summary>
        /// Holds shared dependencies so every tool reads the same client provider, logger and data
        /// source.
        /// </summary>
        private readonly ApiClientProviderControl _apiClientProvider;
        private readonly global::Microsoft.Extensions.Logging.ILogger _logger;
        private IFacilityDataSource _facilityDataSource;

        public ApmToolContext(
            ApiClientProviderControl apiClientProvider,
            global::Microsoft.Extensions.Logging.ILogger logger = null)
        {
            _apiClientProvider = apiClientProvider ?? throw new ArgumentNullException(nameof(apiClientProvider));
            // A null logger is swapped for the no-op logger, so tools can always log.
            _logger = logger ?? global::Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        }

        /// <summary>
        /// Updates the facility data source (can be called after construction when service map is ready).
        /// </summary>
        public void SetFacilityDataSource(IFacilityDataSource dataSource)
        {
            // May be null, and can be replaced at any time; tools must handle a null source.
            _facilityDataSource = dataSource;
        }

        /// <summary>
        /// Gets the current facility data source, or null if not set.
        /// </summary>
        public IFacilityDataSource FacilityDataSource => _facilityDataSource;

        /// <summary>
        /// Gets the logger for tool implementations.
        /// </summary>
        public global::Microsoft.Extensions.Logging.ILogger Logger => _logger;

        public IAPMClient GetClient()
        {
            return _apiClientProvider.GetApmClient();
        }

        public IGeneralClient GetGeneralClient()
        {
            return _apiClientProvider.GetGeneralClient();
        }

        public Guid GetGridSecondaryId()
        {
            // Read on each call, so a later affinity change is picked up.
            var secondaryId = _apiClientProvider.ResourceAffinityProvider.Value.GridSecondaryId;
            if (!secondaryId.HasValue)
            {
                // Throws rather than returning an empty Guid, so tools never query with a missing
                // grid id.
                throw new InvalidOperationException("GridSecondaryId is not set in ResourceAffinityProvider.");
            }

            return secondaryId.Value;
        }

        /// <summary>
        /// Converts a DateTimeOffset to a UTC DateTime.
        /// </summary>
        public static DateTime ToUtc(DateTimeOffset value)
        {
            return value.UtcDateTime;
        }
    }
}
