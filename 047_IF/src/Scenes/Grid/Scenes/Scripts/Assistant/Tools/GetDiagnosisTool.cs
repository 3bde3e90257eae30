/*
 * Answers a grid-wide diagnosis request for the assistant by calling the APM client's diagnosis
 * endpoint for the current grid and returning the response serialized as JSON. It supplies three
 * hooks to FallbackToolBase. ExecuteApiAsync produces the API JSON, and IsEmptyResult decides
 * whether that JSON carries any issues. BuildFallback assembles a 'realtime' issue list from the
 * local facility data source, and gives null when no facility reports errors.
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
    [Description("Diagnoses current system issues by analyzing recent errors, grouping by root cause, and ranking by severity. Covers the whole grid. Use this AFTER GetSystemHealth shows 'critical' or 'degraded', OR directly for 'What's wrong with the grid?', 'What broke?'. For 'this service', 'here' or the service the user is on, call GetServiceDetail first; use this after it only to find the cause. Do NOT use this for general health checks — use GetSystemHealth first. Returns issues with stack traces, affected services, and sample trace IDs for drill-down.")]
    public sealed class GetDiagnosisTool : FallbackToolBase<EmptyParameters>
    {
        public GetDiagnosisTool(ApmToolContext context) : base(context) { }

        public override string Name => "GetDiagnosis";

        public override string Description =>
            "Diagnoses current system issues by analyzing recent errors, grouping by root cause, and ranking by severity. Covers the whole grid. Use this AFTER GetSystemHealth shows 'critical' or 'degraded', OR directly for 'What's wrong with the grid?', 'What broke?'. For 'this service', 'here' or the service the user is on, call GetServiceDetail first; use this after it only to find the cause. Returns issues with stack traces, affected services, and sample trace IDs for drill-down.";

        protected override string ActionDescription => "Diagnosed system issues";

        /// <summary>
        /// Exceptions from the client or the serializer are not caught here and propagate out of
        /// this method.
        /// </summary>
        protected override async Task<string> ExecuteApiAsync(EmptyParameters parameters, CancellationToken cancellationToken)
        {
            var client = Context.GetClient();
            var gridId = Context.GetGridSecondaryId();

            Context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
            Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

            // The grid id comes from the shared context, both optional arguments are left null,
            // and the cancellation token is forwarded with the request.
            var result = await client.GetDiagnosisAsync(gridId, null, null, cancellationToken);
            return System.Text.Json.JsonSerializer.Serialize(result);
        }

        /// <summary>
        /// Treats the JSON as empty when it is null or blank, when it is the literal null that
        /// System.Text.Json writes for a null result, or when it contains an IssueCount of zero.
        /// The substring test relies on the default serializer keeping member names as declared and
        /// writing no whitespace, so a zero count appears exactly as "IssueCount":0.
        /// </summary>
        protected override bool IsEmptyResult(string json)
        {
            return string.IsNullOrEmpty(json)
                   || json == "null"
                   || json.Contains("\"IssueCount\":0");
        }

        protected override object BuildFallback(IFacilityDataSource ds, EmptyParameters parameters)
        {
            // Merges facilities from both sources, each call made with 100, keeps only those with
            // at least one error, and projects name, error totals, rate, throughput and recent
            // errors. For example, two services with 0 and 3 errors plus one dependency with 2
            // errors give two issues.
            var all = ds.GetServiceFacilities(100)
                .Concat(ds.GetDependencyFacilities(100))
                .ToList()
                .Where(f => f.TotalErrors > 0)
                .Select(f => new
                {
                    f.Name,
                    f.TotalErrors,
                    f.ErrorRate,
                    f.SpansPerSecond,
                    Errors = f.RecentErrors
                })
                .ToList();

            // Returns null when no facility has errors, so an empty issue list is never produced;
            // otherwise IssueCount equals the number of erroring facilities.
            if (all.Count == 0) return null;
            return new { Scope = "realtime", IssueCount = all.Count, Issues = all };
        }
    }
}
