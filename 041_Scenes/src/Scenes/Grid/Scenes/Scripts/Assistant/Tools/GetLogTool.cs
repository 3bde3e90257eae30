/*
 * Fetches one log entry by span id for the current grid and hands it back as serialized JSON.
 * ExecuteAsync reads the client and grid id from the shared context, logs the span id, awaits
 * GetLogAsync and wraps the result in a success result; any exception becomes a failure carrying
 * only its message. GetActionSummary reuses the span id from the parameters to label the recorded
 * action.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.ComponentModel;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    [Description("Retrieves a single log entry by its OpenTelemetry span ID. Returns full details: level, message, service, timestamp, all tags, errors, and correlated trace/span IDs.")]
    public sealed class GetLogTool : ToolBase<SpanIdParameters>,
        IToolWithActionSummary
    {
        /// <summary>
        /// Context passed in at construction; it supplies the client, grid id and logger.
        /// </summary>
        private readonly ApmToolContext _context;

        public GetLogTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetLog";

        public override string Description =>
            "Retrieves a single log entry by its OpenTelemetry span ID. " +
            "Returns full details: log level, message body, service name, timestamp, duration, " +
            "all key-value tags, error information, and correlated trace/span IDs. " +
            "Use a SpanId obtained from GetLogs results.";

        public override async Task<ToolResult> ExecuteAsync(SpanIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId} spanId={SpanId}",
                    Name, gridId, parameters.SpanId);
                // The Unity line shows the span id but, unlike the structured log above, not the
                // grid id.
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> spanId={parameters.SpanId}");
                
                // The span id goes to the client as received; nothing here checks it for null or
                // blank first.
                var log = await client.GetLogAsync(gridId, parameters.SpanId);
                
                return ToolResult.Success(JsonSerializer.Serialize(log));
            }
            catch (Exception ex)
            {
                // Failures are reported through the result rather than thrown, so callers must
                // check IsSuccess.
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // parameters arrive typed as object, so any other type makes p null and p?.SpanId
            // renders as nothing, e.g. "Retrieved log entry " with a trailing space.
            var p = parameters as SpanIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess 
                    ? $"Retrieved log entry {p?.SpanId}" 
                    : $"Failed to get log entry {p?.SpanId}",
                Category = ActionCategory.Fetching,
                Success = result.IsSuccess
            };
        }
    }
}
