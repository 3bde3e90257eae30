/*
 * Gives the assistant a diagnosis of the current grid's problems as JSON, with a locally built
 * substitute. ExecuteApiAsync resolves the client and grid secondary id from the shared context,
 * logs the call, awaits GetDiagnosisAsync with two null arguments and returns the serialized
 * result. IsEmptyResult judges such a string, and BuildFallback derives an issue list from the
 * facility data source. All three override FallbackToolBase, which also receives the context and
 * the ActionDescription text.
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
    /// The attribute text includes a sentence steering callers to GetSystemHealth that the
    /// Description property lacks, so an edit to one does not reach the other.
    /// </summary>
    [Description("Diagnoses current system issues by analyzing recent errors, grouping by root cause, and ranking by severity. Use this AFTER GetSystemHealth shows 'critical' or 'degraded', OR directly for 'What's wrong?', 'What broke?'. Do NOT use this for general health checks — use GetSystemHealth first. Returns issues with stack traces, affected services, and sample trace IDs for drill-down.")]
    public sealed class GetDiagnosisTool : FallbackToolBase<EmptyParameters>
    {
        public GetDiagnosisTool(ApmToolContext context) : base(context) { }

        public override string Name => "GetDiagnosis";

        public override string Description =>
            "Diagnoses current system issues by analyzing recent errors, grouping by root cause, and ranking by severity. " +
            "Use this AFTER GetSystemHealth shows 'critical' or 'degraded', OR directly for 'What's wrong?', 'What broke?'. " +
            "Returns issues with stack traces, affected services, and sample trace IDs for drill-down.";

        protected override string ActionDescription => "Diagnosed system issues";

        protected override async Task<string> ExecuteApiAsync(EmptyParameters parameters, CancellationToken cancellationToken)
        {
            var client = Context.GetClient();
            var gridId = Context.GetGridSecondaryId();

            Context.Logger.LogInformation(
                "[Tool] {ToolName} grid={GridId}",
                Name, gridId);
            Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

            var diagnosis = await client.GetDiagnosisAsync(gridId, null, null, cancellationToken);

            return JsonSerializer.Serialize(diagnosis);
        }

        protected override bool IsEmptyResult(string json)
        {
            // The marker matches default System.Text.Json output, which keeps the declared
            // property name and writes no space after the colon, so a diagnosis whose IssueCount
            // is 0 serializes to …"IssueCount":0… and counts as empty; renaming that property or
            // changing serializer options would stop the match.
            return string.IsNullOrEmpty(json) ||
                   json == "null" ||
                   json.Contains("\"IssueCount\":0");
        }

        protected override object BuildFallback(global::Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource.IFacilityDataSource ds, EmptyParameters parameters)
        {
            // Services and dependencies are pooled, so a name present in both lists yields two
            // issues; only entries with errors survive, e.g. service A with 3 errors and
            // dependency B with 0 give one issue for A.
            var issues = ds.GetServiceFacilities(100)
                .Concat(ds.GetDependencyFacilities(100))
                .ToList()
                .Where(f => f.TotalErrors > 0)
                .Select(f => new
                {
                    affectedService = f.Name,
                    errorCount = f.TotalErrors,
                    errorRate = f.ErrorRate,
                    spansPerSecond = f.SpansPerSecond,
                    sampleErrors = f.RecentErrors
                })
                .ToList();

            // When no facility has errors the method yields null, not an object with issueCount 0.
            if (issues.Count == 0) return null;

            // machineState is always the literal "realtime" here, labelling an object built from
            // the facility data source.
            return new
            {
                machineState = "realtime",
                issueCount = issues.Count,
                issues = issues
            };
        }
    }
}
