using System;
using Microsoft.Extensions.Logging;
using FacilityDataSource = Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource;
using IF.Api.Http.Abstractions;
using IF.Unity.APM.API.Scripts;
using IF.APM.App.Http.Api.Client;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    /// Bridges the Unity client's <see cref="ApiClientProviderControl"/> and an optional
    /// <see cref="global::Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource.IFacilityDataSource"/> snapshot
    /// to lib-ai-assistant-apm tools.
    /// Tools call GetClient() to obtain IAPMClient without depending on the game assemblies.
    /// </summary>
    public class ApmToolContext
    {
        private readonly ApiClientProviderControl _apiClientProvider;
        private readonly ILogger _logger;
        private FacilityDataSource.IFacilityDataSource _facilityDataSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApmToolContext"/> class.
        /// </summary>
        /// <param name="apiClientProvider">The API client provider for API access.</param>
        /// <param name="logger">Logger; when <see langword="null"/>, <see cref="Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance"/> is used.</param>
        public ApmToolContext(ApiClientProviderControl apiClientProvider, ILogger logger = null)
        {
            _apiClientProvider = apiClientProvider ?? throw new ArgumentNullException(nameof(apiClientProvider));
            // Logger is never null after this, so tools log without checks.
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        }

        /// <summary>
        /// Sets the optional facility snapshot used by FacilityData tools.
        /// Pass <see langword="null"/> to clear.
        /// </summary>
        /// <param name="dataSource">Snapshot implementing <see cref="FacilityDataSource.IFacilityDataSource"/>, or <see langword="null"/>.</param>
        public void SetFacilityDataSource(FacilityDataSource.IFacilityDataSource dataSource)
        {
            // Not synchronised; a swap becomes visible to the next tool call that reads
            // FacilityDataSource.
            _facilityDataSource = dataSource;
        }

        /// <summary>
        /// Gets the currently registered facility snapshot, or <see langword="null"/> if none was set.
        /// FacilityData tools return an error result when this is null.
        /// </summary>
        public FacilityDataSource.IFacilityDataSource FacilityDataSource => _facilityDataSource;

        /// <summary>
        /// Gets the logger supplied at construction (non-null; defaults to a no-op implementation).
        /// </summary>
        public ILogger Logger => _logger;

        /// <summary>
        /// Gets the APM client for the current connection.
        /// </summary>
        public IAPMClient GetClient() => _apiClientProvider.GetApmClientForAssistant();

        /// <summary>
        /// Gets the general client (no auth required).
        /// </summary>
        public IGeneralClient GetGeneralClient() => _apiClientProvider.GetGeneralClientForAssistant();

        /// <summary>
        /// Gets the Grid Secondary ID from the resource affinity configuration.
        /// </summary>
        /// <returns>The grid secondary ID as a <see cref="Guid"/>.</returns>
        public Guid GetGridSecondaryId()
        {
            // Read on every call, so a change in resource affinity is picked up without rebuilding
            // the context.
            Guid? id = _apiClientProvider.ResourceAffinityProvider.Value.GridSecondaryId;
            if (!id.HasValue)
                throw new InvalidOperationException("GridSecondaryId is not set in ResourceAffinityProvider.");
            return id.Value;
        }

        /// <summary>
        /// Converts a <see cref="DateTimeOffset"/> to a <see cref="DateTime"/> in UTC.
        /// </summary>
        /// <param name="value">The offset value to convert.</param>
        /// <returns>A UTC <see cref="DateTime"/>.</returns>
        public static DateTime ToUtc(DateTimeOffset value) => value.UtcDateTime;
    }
}
