/*
 * Fetches the error records of one distributed trace in the current grid and returns them as JSON.
 * ExecuteAsync reads the client and grid id from the shared context, logs the trace id, awaits
 * GetTraceErrorsAsync and wraps the serialized errors in a success result; any exception becomes a
 * failure result carrying only its message. GetActionSummary labels the Fetching action with the
 * trace id taken from the parameters.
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
    [Description("Retrieves all error records for a distributed trace by its trace ID. Returns spans that have error status codes, exception events, or failed HTTP responses (4xx/5xx). Use this to quickly find what went wrong in a failing request.")]
    public sealed class GetTraceErrorsTool : ToolBase<TraceIdParameters>,
        IToolWithActionSummary
    {
        /// <summary>
        /// Context given at construction and kept; it supplies client, grid secondary id and
        /// logger.
        /// </summary>
        private readonly ApmToolContext _context;

        public GetTraceErrorsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTraceErrors";

        /// <summary>
        /// The text points the assistant toward GetDiagnosis and GetTraceSpanEvents; it only guides
        /// tool choice and changes nothing this class executes.
        /// </summary>
        public override string Description =>
            "Retrieves all error records for a specific distributed trace by its OpenTelemetry trace ID. " +
            "Returns spans with error status codes, exception events, or failed HTTP responses (4xx/5xx). " +
            "PREFER GetDiagnosis first for grouped error analysis across all traces. " +
            "Use this for raw error records of a specific trace (e.g., from a sampleTraceId returned by GetDiagnosis). " +
            "For full exception details and stack traces, follow up with GetTraceSpanEvents on the failing span.";

        public override async Task<ToolResult> ExecuteAsync(TraceIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId} traceId={TraceId}",
                    Name, gridId, parameters.TraceId);
                // The Unity console line shows the trace id with the tool name tinted by a
                // rich-text tag.
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> traceId={parameters.TraceId}");
                
                // The trace id is forwarded unchanged; no format or empty check happens here.
                var errors = await client.GetTraceErrorsAsync(gridId, parameters.TraceId);
                
                return ToolResult.Success(JsonSerializer.Serialize(errors));
            }
            catch (Exception ex)
            {
                // Exceptions, cancellation included, end here as a failure result with the message
                // alone.
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // parameters are typed as object, so a value of another type leaves p null and the
            // trace id renders as nothing, e.g. "Retrieved errors for trace " with a trailing
            // space.
            var p = parameters as TraceIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess 
                    ? $"Retrieved errors for trace {p?.TraceId}" 
                    : $"Failed to get errors for trace {p?.TraceId}",
                Category = ActionCategory.Fetching,
                Success = result.IsSuccess
            };
        }
    }
}
