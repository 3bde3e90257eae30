/*
 * Lists every log entry of the current grid within a caller-supplied time range and returns the
 * list as JSON. ExecuteAsync converts both range ends to UTC through ApmToolContext.ToUtc, logs
 * them, builds a filter and awaits GetLogsAsync; exceptions become failure results holding just
 * the message. GetActionSummary labels the action by success alone, without echoing the range.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.ComponentModel;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using IF.APM.App.Http.Api.Client;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [Description("Lists all log entries within a time range. Returns log level, message, service name, timestamp, and trace/span IDs if correlated. Use GetLogFilterFacets first to discover filterable dimensions.")]
    public sealed class GetLogsTool : ToolBase<TimeRangeParameters>,
        IToolWithActionSummary
    {
        /// <summary>
        /// Shared context from the constructor; source of client, grid id and logger.
        /// </summary>
        private readonly ApmToolContext _context;

        public GetLogsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetLogs";

        public override string Description =>
            "Lists all log entries for the grid within a time range. " +
            "Returns log level (Info/Warn/Error/Fatal), message body, service name, timestamp, duration, " +
            "and trace/span IDs when correlated to a distributed trace. " +
            "PREFER GetDiagnosis first for error analysis. Use this for detailed log browsing or searching specific log messages. " +
            "Use GetLogFilterFacets first to discover filterable dimensions. " +
            "To get full details for a specific log entry, use GetLog with its SpanId.";

        public override async Task<ToolResult> ExecuteAsync(TimeRangeParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridSecondaryId = _context.GetGridSecondaryId();
                // Both ends are converted before logging and before the request, so the logged
                // values are exactly the ones sent.
                var rangeStartUtc = ApmToolContext.ToUtc(parameters.RangeStart);
                var rangeEndUtc = ApmToolContext.ToUtc(parameters.RangeEnd);

                // The :O format writes round-trip ISO 8601 text, so logged bounds keep full
                // precision and their offset.
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId} range={RangeStart:O}..{RangeEnd:O} (UTC)",
                    Name, gridSecondaryId, rangeStartUtc, rangeEndUtc);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> range={rangeStartUtc:O}..{rangeEndUtc:O}");

                // TimeRangeParameters carries only the range, so the filter is always built from
                // an empty facet list and an empty string; facets or text a caller might want have
                // no way into the request from this tool.
                var filter = new LogListFilterModel(new List<Facet>(), "");
                var logs = await client.GetLogsAsync(
                    gridSecondaryId,
                    rangeStartUtc,
                    rangeEndUtc,
                    filter);
                // The whole returned list is serialized at once; a wide range produces a
                // correspondingly large string for the assistant.
                return ToolResult.Success(JsonSerializer.Serialize(logs));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // Only IsSuccess decides the wording; neither range nor entry count appears in the
            // summary.
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Listed log entries" : "Failed to list log entries",
                Category = ActionCategory.Fetching,
                Success = result.IsSuccess
            };
        }
    }
}
