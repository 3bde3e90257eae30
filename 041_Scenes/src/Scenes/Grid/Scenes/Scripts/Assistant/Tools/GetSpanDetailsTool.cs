/*
 * Looks up one span by its id for the assistant. It checks the local span repository first, then
 * asks the APM server for that span's tags, and returns JSON whose "source" field says which one
 * answered. ExecuteAsync drives both lookups. Each helper catches its own exceptions and returns
 * null, so the caller treats a failed lookup the same as a miss. GetActionSummary later turns the
 * parameters and result into a short action record.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.APM.Dto.Adx.Data;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using IF.Storage.Memory;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    ///     Tool for getting detailed span information including all attributes and stack traces.
    /// </summary>
    [Description(
        "Gets detailed span information including all attributes and stack traces. Checks local storage first for recently ingested spans, then falls back to the APM server. Returns richer data than GetTraceSpanTags when the span is available locally.")]
    public sealed class GetSpanDetailsTool : ToolBase<SpanDetailsParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Shared context that supplies the logger, an optional storage provider and the APM client
        /// used by both lookups.
        /// </summary>
        private readonly SpanToolContext _context;

        public GetSpanDetailsTool(SpanToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetSpanDetails";

        public override string Description =>
            "Gets detailed information about a specific span including all OpenTelemetry attributes and stack traces. " +
            "Checks local temporary storage first (for recently streamed/ingested spans with full fidelity), " +
            "then falls back to the APM server API for tag data. " +
            "Local results include the full Span DTO with attributes, events, and status. " +
            "API results include span tags (key-value pairs). " +
            "Use a SpanId obtained from GetTraceSpans or from a trace/log entry.";

        public override async Task<ToolResult> ExecuteAsync(
            SpanDetailsParameters parameters,
            CancellationToken cancellationToken = default)
        {
            _context.ApmContext.Logger.LogInformation(
                "<color=cyan>[Tool]</color> {ToolName} spanId={SpanId}",
                Name, parameters.SpanId);

            try
            {
                // Checked after the log call, so a null or empty id is still logged before the
                // failure is returned.
                if (string.IsNullOrEmpty(parameters.SpanId))
                    return ToolResult.Failure("SpanId is required.");

                // 1. Try local temporary storage first
                var localSpan = await TryGetFromLocalStorageAsync(parameters.SpanId, cancellationToken);
                // Null here covers three cases: no storage provider, no matching span, or a failed
                // storage query.
                if (localSpan != null)
                {
                    // The anonymous object is serialized with its property names as written,
                    // giving keys "source" and "span".
                    var serialized = JsonSerializer.Serialize(new
                    {
                        source = "local",
                        span = localSpan
                    });
                    return ToolResult.Success(serialized);
                }

                // 2. Fall back to APM server
                var apiResult = await TryGetFromApiAsync(parameters.SpanId, cancellationToken);
                // The API helper returns null only when the server call throws. Any reply, even
                // one with no tags, counts as success, so the failure below is reached only after
                // a local miss and an API exception.
                if (apiResult != null)
                    return ToolResult.Success(apiResult);

                return ToolResult.Failure(
                    $"Span with ID '{parameters.SpanId}' not found in local storage or APM server.");
            }
            catch (Exception ex)
            {
                // Both helpers catch their own errors, so this mainly sees failures from logging
                // or from serializing the local span.
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        ///     Attempt to retrieve the span from local temporary storage.
        /// </summary>
        private async Task<Span?> TryGetFromLocalStorageAsync(string spanId, CancellationToken cancellationToken)
        {
            // With no provider configured, the lookup goes straight to the API.
            if (_context.StorageProvider == null)
                return null;

            try
            {
                var repo = _context.StorageProvider.GetRepository<Span>();
                // Filters on an exact SpanId match. Returning inside the loop stops the
                // enumeration, so only the first of any duplicate spans is used.
                await foreach (var span in repo.FindAsync(m => m.SpanId == spanId, cancellationToken: cancellationToken))
                {
                    return span; // Return the first match
                }
            }
            catch (Exception)
            {
                // Local storage query failed — fall through to API
            }

            // Reached when nothing matched or the storage query threw.
            return null;
        }

        /// <summary>
        ///     Fall back to the APM server for span tag data.
        /// </summary>
        private async Task<string?> TryGetFromApiAsync(string spanId, CancellationToken cancellationToken)
        {
            try
            {
                var client = _context.ApmContext.GetClient();
                var gridSecondaryId = _context.ApmContext.GetGridSecondaryId();
                var result = await client.GetTraceSpanTagsAsync(gridSecondaryId, spanId);

                // Wraps the raw tag result with the requested spanId, so the caller receives it in
                // the same shape as the local result.
                return JsonSerializer.Serialize(new
                {
                    source = "api",
                    spanId,
                    tags = result
                });
            }
            catch (Exception)
            {
                // API failed — return null to indicate not found
                return null;
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // Uses "as" rather than a cast, so parameters of the wrong type give null and the id
            // part of the description becomes empty instead of throwing.
            var spanParams = parameters as SpanDetailsParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Retrieved span details for {spanParams?.SpanId}"
                    : $"Failed to get span details for {spanParams?.SpanId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }
}
