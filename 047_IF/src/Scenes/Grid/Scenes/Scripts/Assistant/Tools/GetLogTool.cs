/*
 * Looks up one log entry by span id for the assistant. It reads the client and grid id from the
 * shared context, requests the entry, and returns it as serialized JSON in a ToolResult. Every
 * exception, including one raised while obtaining the client, is turned into a failed result
 * holding the exception message. GetActionSummary reports the span id that was asked for.
 */
using System;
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
    [Description("Retrieves a single log entry by its OpenTelemetry span ID. Returns full details: level, message, service, timestamp, all tags, errors, and correlated trace/span IDs.")]
    public sealed class GetLogTool : ToolBase<SpanIdParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        private readonly ApmToolContext _context;

        public GetLogTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetLog";

        public override string Description =>
            "Retrieves a single log entry by its OpenTelemetry span ID. Returns full details: log level, message body, service name, timestamp, duration, all key-value tags, error information, and correlated trace/span IDs. Use a SpanId obtained from GetLogs results.";

        public override async Task<ToolResult> ExecuteAsync(SpanIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} spanId={SpanId}",
                    Name, gridId, parameters.SpanId);
                // The Unity console line shows only the span id, while the structured log above
                // also records the grid.
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> spanId={parameters.SpanId}");

                // The span id is passed through unchanged with no check here, so the API's
                // handling of an empty or unknown id decides the outcome.
                var result = await client.GetLogAsync(gridId, parameters.SpanId);
                return ToolResult.Success(System.Text.Json.JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // The as cast yields null for any other parameter type, and p?.SpanId then prints
            // nothing. The summary still builds, reading for example 'Retrieved log entry ' with
            // no id.
            var p = parameters as SpanIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Retrieved log entry {p?.SpanId}"
                    : $"Failed to get log entry {p?.SpanId}",
                Category = ActionCategory.Custom,
                Success = result.IsSuccess
            };
        }
    }
}
