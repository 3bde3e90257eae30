/*
 * Lists the grid's log entries within a caller-given time range for the assistant. Both range ends
 * are converted to UTC through ApmToolContext.ToUtc, logged, wrapped as DateTimeOffset values and
 * sent to the logs endpoint with a filter that sets no facets. The result is returned serialized
 * as JSON. Any exception becomes a failed ToolResult with its message, and GetActionSummary
 * reports the outcome without the range.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.APM.App.Http.Api.Client;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [Description("Lists all log entries within a time range. Returns log level, message, service name, timestamp, and trace/span IDs if correlated. Use GetLogFilterFacets first to discover filterable dimensions.")]
    public sealed class GetLogsTool : ToolBase<TimeRangeParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        private readonly ApmToolContext _context;

        public GetLogsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetLogs";

        public override string Description =>
            "Lists all log entries for the grid within a time range. Returns log level (Info/Warn/Error/Fatal), message body, service name, timestamp, duration, and trace/span IDs when correlated to a distributed trace. PREFER GetDiagnosis first for error analysis. Use this for detailed log browsing or searching specific log messages. Use GetLogFilterFacets first to discover filterable dimensions. To get full details for a specific log entry, use GetLog with its SpanId.";

        public override async Task<ToolResult> ExecuteAsync(TimeRangeParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                // Conversion happens before logging and before the request, so the log lines and
                // the API see the same instants. The :O format writes them in round-trip ISO 8601
                // form.
                DateTime start = ApmToolContext.ToUtc(parameters.RangeStart);
                DateTime end = ApmToolContext.ToUtc(parameters.RangeEnd);

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} range={RangeStart:O}..{RangeEnd:O} (UTC)",
                    Name, gridId, start, end);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> range={start:O}..{end:O}");

                // The filter carries an empty facet list and null for its other two arguments, so
                // nothing from the tool's parameters narrows the query beyond the time range.
                var filter = new LogListFilterModel(new List<Facet>(), null, null);
                // new DateTimeOffset(DateTime) takes its offset from the value's Kind, so a UTC
                // value gives a zero offset. The two nulls between the range and the filter are
                // left unset.
                var result = await client.GetLogsAsync(gridId, new DateTimeOffset(start), new DateTimeOffset(end), null, null, filter);
                return ToolResult.Success(System.Text.Json.JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Listed log entries" : "Failed to list log entries",
                Category = ActionCategory.Custom,
                Success = result.IsSuccess
            };
        }
    }
}
