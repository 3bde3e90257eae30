/*
 * Reports overall system health for the current grid as JSON, with a summary computed from local
 * facility data as substitute. ExecuteApiAsync fetches health through GetSystemHealthAsync with
 * two null arguments and serializes it; IsEmptyResult classifies that string; BuildFallback
 * aggregates per-service status and counters from the data source. All three override
 * FallbackToolBase, which receives the context and ActionDescription.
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
    /// <summary>
    /// The attribute says to call this before GetDiagnosis while the Description property instead
    /// mentions the per-service breakdown; the two texts are kept separately.
    /// </summary>
    [Description("Gets overall system health status including per-service states, error rates, Apdex score, and top errors. Use this FIRST to answer 'Is everything ok?', 'How is the system?', or check overall status. This is the starting point — call this before GetDiagnosis. If status is 'critical' or 'degraded', follow up with GetDiagnosis for root-cause details.")]
    public sealed class GetSystemHealthTool : FallbackToolBase<EmptyParameters>
    {
        public GetSystemHealthTool(ApmToolContext context) : base(context) { }

        public override string Name => "GetSystemHealth";

        public override string Description =>
            "Gets overall system health status including per-service states, error rates, Apdex score, and top errors. " +
            "Use this FIRST to answer 'Is everything ok?', 'How is the system?', or check overall status. " +
            "Returns a summary with per-service health breakdown. " +
            "If status is 'critical' or 'degraded', follow up with GetDiagnosis for root-cause details.";

        protected override string ActionDescription => "Checked system health";

        protected override async Task<string> ExecuteApiAsync(EmptyParameters parameters, CancellationToken cancellationToken)
        {
            var client = Context.GetClient();
            var gridId = Context.GetGridSecondaryId();

            Context.Logger.LogInformation(
                "[Tool] {ToolName} grid={GridId}",
                Name, gridId);
            Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

            var health = await client.GetSystemHealthAsync(gridId, null, null, cancellationToken);

            return JsonSerializer.Serialize(health);
        }

        protected override bool IsEmptyResult(string json)
        {
            // A response reporting zero services counts as empty, just like an empty string or the
            // literal "null"; the marker relies on default serializer naming and spacing.
            return string.IsNullOrEmpty(json) ||
                   json == "null" ||
                   json.Contains("\"TotalServices\":0");
        }

        protected override object BuildFallback(global::Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource.IFacilityDataSource ds, EmptyParameters parameters)
        {
            var services = ds.GetServiceFacilities(100);
            // No service facilities means null; dependencies are not consulted in this summary.
            if (services.Count == 0) return null;

            // Status is matched as an exact, case-sensitive string; a facility with any other
            // status counts in none of the three buckets.
            int errorCount = services.Count(s => s.Status == "Error");
            return new
            {
                machineState = "realtime",
                overallStatus = errorCount > 0 ? "degraded" : "healthy",
                serviceCount = services.Select(s => s.Name).Distinct().Count(),
                activeCount = services.Count(s => s.Status == "Active"),
                errorCount = errorCount,
                idleCount = services.Count(s => s.Status == "Idle"),
                systemErrorRate = services.Sum(s => s.TotalSpans) > 0
                    ? (double)services.Sum(s => s.TotalErrors) / services.Sum(s => s.TotalSpans)
                    : 0,
                totalOperations = services.Sum(s => s.TotalSpans),
                totalErrors = services.Sum(s => s.TotalErrors)
            };
        }
    }
}
