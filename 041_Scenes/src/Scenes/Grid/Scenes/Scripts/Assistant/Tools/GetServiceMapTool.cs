/*
 * Gives the assistant the current grid's service dependency map as JSON, with a substitute built
 * from local facility data. ExecuteApiAsync fetches the map through GetServiceMapAsync with two
 * null arguments and serializes it; IsEmptyResult classifies that string; BuildFallback assembles
 * services and dependencies from the data source. These override FallbackToolBase, which receives
 * the context and ActionDescription.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;
using System.ComponentModel;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [Description("Gets the service dependency map with per-service health, latency, error rates, and inter-service dependencies. Use this to answer 'Show me the services', 'What services are running?', or understand system topology. Returns service nodes with dependencies and consumers for understanding request flow and identifying affected services.")]
    public sealed class GetServiceMapTool : FallbackToolBase<EmptyParameters>
    {
        public GetServiceMapTool(ApmToolContext context) : base(context) { }

        public override string Name => "GetServiceMap";

        public override string Description =>
            "Gets the service dependency map with per-service health, latency, error rates, and inter-service dependencies. " +
            "Use this to answer 'Show me the services', 'What services are running?', or understand system topology. " +
            "Returns service nodes with dependencies and consumers for understanding request flow and identifying affected services.";

        protected override string ActionDescription => "Retrieved service map";

        protected override async Task<string> ExecuteApiAsync(EmptyParameters parameters, CancellationToken cancellationToken)
        {
            var client = Context.GetClient();
            var gridId = Context.GetGridSecondaryId();

            Context.Logger.LogInformation(
                "[Tool] {ToolName} grid={GridId}",
                Name, gridId);
            // The Unity console line repeats the structured log with the tool name tinted by a
            // rich-text color tag.
            Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

            var map = await client.GetServiceMapAsync(gridId, null, null, cancellationToken);

            return JsonSerializer.Serialize(map);
        }

        protected override bool IsEmptyResult(string json)
        {
            // Default System.Text.Json output writes the property as "TotalServices":0 with no
            // space, so a map reporting zero services, like an empty or "null" string, counts as
            // empty; GetSystemHealthTool tests the same marker.
            return string.IsNullOrEmpty(json) ||
                   json == "null" ||
                   json.Contains("\"TotalServices\":0");
        }

        protected override object BuildFallback(global::Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource.IFacilityDataSource ds, EmptyParameters parameters)
        {
            // Both lookups are called with 100.
            var services = ds.GetServiceFacilities(100);
            var dependencies = ds.GetDependencyFacilities(100);
            // Null comes back only when both lists are empty; services without dependencies, or
            // the reverse, still yield an object with one count at 0.
            if (services.Count == 0 && dependencies.Count == 0) return null;

            // The facility lists are placed in the result whole, unprojected, so every public
            // member of a facility reaches the output; the counts are simply the list lengths,
            // e.g. 4 services and 2 dependencies give serviceCount 4 and dependencyCount 2.
            return new
            {
                machineState = "realtime",
                serviceCount = services.Count,
                dependencyCount = dependencies.Count,
                services = services,
                dependencies = dependencies
            };
        }
    }
}
