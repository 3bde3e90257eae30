/*
 * Fetches one chart's time-series data for the current grid as an assistant tool. ExecuteAsync
 * resolves the APM client and grid id through the shared ApmToolContext, converts the requested
 * range to UTC, logs the call, then returns the client's response serialized as JSON. Any
 * exception inside the call becomes a failure result carrying its message instead of propagating.
 * GetActionSummary reports the same call to the activity list, keyed by chart id and by whether
 * the result succeeded.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    /// Retrieves time-series data points for a specific chart within a time range.
    /// </summary>
    [Description(
        "Retrieves time-series data points for a specific chart within a time range. " +
        "Use GetDashboard first: each tile it returns carries the ChartSecondaryId to pass here.")]
    public sealed class GetRangeDataTool : ToolBase<ChartDataParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetRangeDataTool"/> class.
        /// </summary>
        /// <param name="context">Provides access to the APM client and logging.</param>
        public GetRangeDataTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc/>
        public override string Name => "GetRangeData";

        /// <inheritdoc/>
        public override string Description
            => "Retrieves time-series data points for a specific chart within a time range. " +
               "Returns timestamped metric values suitable for trend analysis. Chart IDs come from GetDashboard, " +
               "which reports a ChartSecondaryId for every tile on a dashboard.";

        /// <inheritdoc/>
        public override async Task<ToolResult> ExecuteAsync(
            ChartDataParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                // Throws InvalidOperationException when the resource affinity has no grid
                // secondary id; the catch below turns that into a failure result with its message.
                var gridSecondaryId = _context.GetGridSecondaryId();
                // Only the instant is kept: a start of 02:00 at offset +02:00 becomes 00:00 UTC,
                // so the logs and the request both see UTC.
                var rangeStart = ApmToolContext.ToUtc(parameters.RangeStart);
                var rangeEnd = ApmToolContext.ToUtc(parameters.RangeEnd);
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId} chart={ChartId} range={RangeStart:O}..{RangeEnd:O} (UTC)",
                    Name,
                    gridSecondaryId,
                    parameters.ChartId,
                    rangeStart,
                    rangeEnd);
                Debug.Log(
                    $"<color=#00FFFF>[Tool] {Name}</color> chart={parameters.ChartId} range={rangeStart:O}..{rangeEnd:O}");
                var data = await client.GetRangeDataAsync(gridSecondaryId, parameters.ChartId, rangeStart, rangeEnd);
                // Whatever the client returns is serialized whole; no filtering or trimming
                // happens here.
                return ToolResult.Success(JsonSerializer.Serialize(data));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc/>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // The parameters arrive untyped; a non-ChartDataParameters object yields null, and the
            // chart id then renders as empty text in the description.
            var typed = parameters as ChartDataParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Retrieved chart data for {typed?.ChartId}"
                    : $"Failed to get chart data for {typed?.ChartId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess,
            };
        }
    }
}
