/*
 * Fetches every log entry recorded during one distributed trace in the current grid and returns
 * them as JSON. ExecuteAsync takes the client and grid id from the shared context, logs the trace
 * id, awaits GetTraceLogsAsync and wraps the serialized logs in a success result; exceptions
 * become failure results holding just the message. GetActionSummary names the trace id in the
 * recorded action.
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
    [Description("Retrieves all log entries emitted during a distributed trace by its trace ID. Returns structured log records (level, message, timestamp, service) correlated to the trace.")]
    public sealed class GetTraceLogsTool : ToolBase<TraceIdParameters>,
        IToolWithActionSummary
    {
        /// <summary>
        /// Context stored from the constructor; source of client, grid id and logger.
        /// </summary>
        private readonly ApmToolContext _context;

        public GetTraceLogsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTraceLogs";

        public override string Description =>
            "Retrieves all structured log entries emitted during a distributed trace by its OpenTelemetry trace ID. " +
            "Returns log records with level (Info/Warn/Error/etc.), message body, timestamp, service name, and span ID. " +
            "Use this to see application-level log output correlated to a specific distributed request.";

        public override async Task<ToolResult> ExecuteAsync(TraceIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId} traceId={TraceId}",
                    Name, gridId, parameters.TraceId);
                // The Unity console line omits the grid id that the structured log above includes.
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> traceId={parameters.TraceId}");
                
                // The same trace id shape as GetTraceErrorsTool is accepted, since both take
                // TraceIdParameters; it is passed through unvalidated.
                var logs = await client.GetTraceLogsAsync(gridId, parameters.TraceId);
                
                return ToolResult.Success(JsonSerializer.Serialize(logs));
            }
            catch (Exception ex)
            {
                // Only the exception message is returned; the caller sees a failed result, not a
                // thrown exception.
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // A non-TraceIdParameters argument gives null p, and the message then ends with "trace
            // " and no id.
            var p = parameters as TraceIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess 
                    ? $"Retrieved logs for trace {p?.TraceId}" 
                    : $"Failed to get logs for trace {p?.TraceId}",
                Category = ActionCategory.Fetching,
                Success = result.IsSuccess
            };
        }
    }
}
