/*
 * Produces a system health summary for the assistant from the APM client's health endpoint,
 * serialized as JSON. The FallbackToolBase hooks add an emptiness test on that JSON and a local
 * summary built from service facilities. The local summary derives an overall status from facility
 * statuses, counts services by state and computes a span-weighted error rate. Only service
 * facilities feed it; dependencies are not read.
 */
using System;
using System.ComponentModel;
using System.Linq;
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
    [Description("Gets overall system health status including per-service states, error rates, Apdex score, and top errors. Use this FIRST to answer 'Is everything ok?', 'How is the system?', or check overall status. This is the starting point — call this before GetDiagnosis. If status is 'critical' or 'degraded', follow up with GetDiagnosis for root-cause details.")]
    public sealed class GetSystemHealthTool : FallbackToolBase<EmptyParameters>
    {
        public GetSystemHealthTool(ApmToolContext context) : base(context) { }

        public override string Name => "GetSystemHealth";

        public override string Description =>
            "Gets overall system health status including per-service states, error rates, Apdex score, and top errors. Use this FIRST to answer 'Is everything ok?', 'How is the system?', or check overall status. Returns a summary with per-service health breakdown. If status is 'critical' or 'degraded', follow up with GetDiagnosis for root-cause details.";

        protected override string ActionDescription => "Checked system health";

        protected override async Task<string> ExecuteApiAsync(EmptyParameters parameters, CancellationToken cancellationToken)
        {
            var client = Context.GetClient();
            var gridId = Context.GetGridSecondaryId();

            Context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
            Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

            var result = await client.GetSystemHealthAsync(gridId, null, null, cancellationToken);
            return System.Text.Json.JsonSerializer.Serialize(result);
        }

        /// <summary>
        /// Uses the same zero-TotalServices check as the service map tool, so an API answer listing
        /// no services counts as empty.
        /// </summary>
        protected override bool IsEmptyResult(string json)
        {
            return string.IsNullOrEmpty(json)
                   || json == "null"
                   || json.Contains("\"TotalServices\":0");
        }

        protected override object BuildFallback(IFacilityDataSource ds, EmptyParameters parameters)
        {
            var facilities = ds.GetServiceFacilities(100);
            // With no service facilities there is nothing to summarise, so null is returned
            // instead of a healthy zero-service report.
            if (facilities.Count == 0) return null;

            // Status matching is exact and case-sensitive, and only 'Error' counts as unhealthy. A
            // single erroring facility turns the overall status to degraded, and this path never
            // reports critical.
            var unhealthy = facilities.Count(s => s.Status == "Error");
            // TotalServices counts distinct names, whereas the Active, Unhealthy and Idle figures
            // count facility entries and skip any other status, so the three need not add up to
            // TotalServices. AverageErrorRate divides total errors by total spans, which weights
            // it by traffic: spans 200 and 300 with errors 10 and 15 give 25 / 500 = 0.05. Zero
            // total spans gives 0.0 instead of dividing by zero, and the double cast keeps integer
            // sums from truncating.
            return new
            {
                Scope = "realtime",
                OverallStatus = unhealthy > 0 ? "degraded" : "healthy",
                TotalServices = facilities.Select(s => s.Name).Distinct().Count(),
                ActiveServices = facilities.Count(s => s.Status == "Active"),
                UnhealthyServices = unhealthy,
                IdleServices = facilities.Count(s => s.Status == "Idle"),
                AverageErrorRate = facilities.Sum(s => s.TotalSpans) > 0
                    ? (double)facilities.Sum(s => s.TotalErrors) / facilities.Sum(s => s.TotalSpans)
                    : 0.0,
                TotalSpans = facilities.Sum(s => s.TotalSpans),
                TotalErrors = facilities.Sum(s => s.TotalErrors)
            };
        }
    }
}
