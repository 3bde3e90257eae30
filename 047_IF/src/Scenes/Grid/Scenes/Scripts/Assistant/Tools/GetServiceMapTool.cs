/*
 * Returns the grid's service dependency map to the assistant as JSON produced by the APM client's
 * service map endpoint. Through FallbackToolBase it supplies the API call and an emptiness test on
 * the serialized response. It also supplies a local builder that reads service and dependency
 * facilities from the data source and packages their counts and full entries under a 'realtime'
 * scope. The builder returns null when both lists are empty.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.APM.App.Http.Api.Client;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [Description("Gets the service dependency map with per-service health, latency, error rates, and inter-service dependencies. Use this to answer 'Show me the services', 'What services are running?', or understand system topology. Returns service nodes with dependencies and consumers for understanding request flow and identifying affected services.")]
    public sealed class GetServiceMapTool : FallbackToolBase<EmptyParameters>
    {
        public GetServiceMapTool(ApmToolContext context) : base(context) { }

        public override string Name => "GetServiceMap";

        public override string Description =>
            "Gets the service dependency map with per-service health, latency, error rates, and inter-service dependencies. Use this to answer 'Show me the services', 'What services are running?', or understand system topology. Returns service nodes with dependencies and consumers for understanding request flow and identifying affected services.";

        protected override string ActionDescription => "Retrieved service map";

        /// <summary>
        /// Errors from the client are not caught here and propagate out of this method.
        /// </summary>
        protected override async Task<string> ExecuteApiAsync(EmptyParameters parameters, CancellationToken cancellationToken)
        {
            var client = Context.GetClient();
            var gridId = Context.GetGridSecondaryId();

            Context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
            Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

            var result = await client.GetServiceMapAsync(gridId, null, null, cancellationToken);
            return System.Text.Json.JsonSerializer.Serialize(result);
        }

        /// <summary>
        /// Empty means null or blank JSON, the literal null, or a TotalServices of zero anywhere in
        /// the text. The match depends on the serializer's compact output with member names as
        /// declared.
        /// </summary>
        protected override bool IsEmptyResult(string json)
        {
            return string.IsNullOrEmpty(json)
                   || json == "null"
                   || json.Contains("\"TotalServices\":0");
        }

        protected override object BuildFallback(IFacilityDataSource ds, EmptyParameters parameters)
        {
            var services = ds.GetServiceFacilities(100);
            var deps = ds.GetDependencyFacilities(100);
            // Returns null only when both lists are empty. A grid with 4 services and no
            // dependencies still yields a result with Services = 4 and Dependencies = 0, alongside
            // the full facility lists.
            if (services.Count == 0 && deps.Count == 0) return null;
            return new { Scope = "realtime", Services = services.Count, Dependencies = deps.Count, ServiceDetails = services, DependencyDetails = deps };
        }
    }
}
