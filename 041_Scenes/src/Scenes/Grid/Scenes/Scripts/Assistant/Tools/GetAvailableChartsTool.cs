/*
 * Answers the assistant's request for the chart list. Each call builds the fixed chart set from
 * StaticChartProvider, serializes it with System.Text.Json and returns it as a successful tool
 * result, or as a failure carrying the exception message. GetActionSummary turns that result into
 * a read-category AssistantAction whose text and success flag follow the result's IsSuccess.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Scripts.Assistant.Temp;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [System.ComponentModel.Description(
        "Lists all pre-configured APM charts (Apdex, latency percentiles, request rates, error rates, distributions). Returns chart IDs, titles, types, and PromQL queries. Call this FIRST to discover valid ChartId values before using GetRangeData.")]
    public sealed class GetAvailableChartsTool : ToolBase<EmptyParameters>, IToolWithActionSummary
    {
        private readonly ILogger _logger;

        public GetAvailableChartsTool(ILogger logger = null)
        {
            // A null logger is replaced by NullLogger so later logging needs no null checks.
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        }

        public override string Name => "GetAvailableCharts";

        public override string Description =>
            "Lists all pre-configured APM charts (Apdex, latency percentiles, request rates, error rates, distributions). Returns chart IDs, titles, types (sparkline/scalar/gauge/donut/area/flat-bar/table), and PromQL queries. Call this FIRST to discover valid ChartId values before using GetRangeData.";

        public override Task<ToolResult> ExecuteAsync(EmptyParameters parameters,
            CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("[Tool] {ToolName}", Name);
            // Also written to the Unity console, coloured, alongside the structured log.
            Debug.Log($"<color=#00FFFF>[Tool] {Name}</color>");
            try
            {
                var provider = new StaticChartProvider();
                var charts = provider.GetAllCharts();
                // Serializes the RangeChart list with System.Text.Json defaults, so property names
                // appear as declared.
                var json = JsonSerializer.Serialize(charts);
                return Task.FromResult(ToolResult.Success(json));
            }
            catch (Exception ex)
            {
                // The exception becomes failure text for the assistant instead of propagating to
                // the caller.
                return Task.FromResult(ToolResult.Failure(ex.Message));
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Listed available charts" : "Failed to list charts",
            Category = ActionCategory.Read,
            Success = result.IsSuccess,
        };
    }
}
