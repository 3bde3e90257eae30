using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.APM.Dto.Adx.Data;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using IF.Storage.Memory;
using IF.Unity.APM.App;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    ///     Tool for getting stack traces and error information for all spans in a trace.
    /// </summary>
    [Description(
        "Gets all stack traces and error information for spans in a distributed trace. Checks local storage first for recently ingested spans with errors, then falls back to the APM server. Use this when you need to find exception details across an entire trace.")]
    public sealed class GetTraceStackTracesTool : ToolBase<TraceStackTraceParameters>, IToolWithActionSummary
    {
        private readonly SpanToolContext _context;

        public GetTraceStackTracesTool(SpanToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTraceStackTraces";

        public override string Description =>
            "Gets all stack traces and error information for spans in a distributed trace by trace ID. " +
            "Checks local temporary storage first for recently ingested spans that have errors, exception events, " +
            "or stack traces in their attributes. Then falls back to the APM server API for error records. " +
            "Use this when investigating failures: it filters to only error-bearing spans, saving you from " +
            "manually checking each span. Returns exception messages, stack traces, and error status codes.";

        public override async Task<ToolResult> ExecuteAsync(
            TraceStackTraceParameters parameters,
            CancellationToken cancellationToken = default)
        {
            _context.ApmContext.Logger.LogInformation(
                "<color=cyan>[Tool]</color> {ToolName} traceId={TraceId}",
                Name, parameters.TraceId);

            try
            {
                // An empty or null trace id fails before any lookup.
                if (string.IsNullOrEmpty(parameters.TraceId))
                    return ToolResult.Failure("TraceId is required.");

                // 1. Try to extract error spans from local storage
                var localErrors = await GetSpansFromLocalStorageAsync(parameters.TraceId, cancellationToken);
                // Local spans with no error markers fall through to the server, so a locally known
                // trace with no errors still costs a server call.
                if (localErrors.Count > 0)
                {
                    // Filter to only error spans
                    var errorSpans = new List<Span>();
                    // The whole trace is loaded first and filtered here, so memory grows with the
                    // number of spans in the trace, not with the number of errors.
                    foreach (var span in localErrors)
                    {
                        if (HasErrorOrStackTrace(span))
                            errorSpans.Add(span);
                    }

                    if (errorSpans.Count > 0)
                    {
                        var localResult = JsonSerializer.Serialize(new
                        {
                            source = "local",
                            errorSpans
                        });
                        return ToolResult.Success(localResult);
                    }
                }

                // 2. Fall back to APM server for error data
                var apiResult = await GetErrorsFromApiAsync(parameters.TraceId, cancellationToken);
                // A server reply counts as success even if it holds no errors; an exception
                // from the server call is reported as a failure.
                if (apiResult != null)
                    return ToolResult.Success(apiResult);

                // 3. Provide a helpful message when neither source has data
                return ToolResult.Success(JsonSerializer.Serialize(new
                {
                    source = "none",
                    message = "No errors or stack traces found for this trace."
                }));
            }
            catch (Exception ex)
            {
                // Failures outside the lookups and from the server call reach here; the local
                // storage lookup catches its own errors.
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        ///     Retrieve all spans for a trace from local storage.
        /// </summary>
        private async Task<List<Span>> GetSpansFromLocalStorageAsync(
            string traceId,
            CancellationToken cancellationToken)
        {
            var spans = new List<Span>();

            // Returns an empty list, never null, so the caller can check Count directly.
            if (_context.StorageProvider == null)
                return spans;

            try
            {
                var repo = _context.StorageProvider.GetRepository<Span>();
                await foreach (var span in repo.FindAsync(m => m.TraceId == traceId, cancellationToken: cancellationToken))
                {
                    spans.Add(span);
                }
            }
            catch (Exception)
            {
                // Local storage query failed — fall through to API
            }

            return spans;
        }

        /// <summary>
        ///     Fall back to the APM server for error data.
        /// </summary>
        private async Task<string?> GetErrorsFromApiAsync(string traceId, CancellationToken cancellationToken)
        {
            try
            {
                var client = _context.ApmContext.GetClient();
                var gridSecondaryId = _context.ApmContext.GetGridSecondaryId();
                // The cancellation token is not passed on, so cancelling does not stop this
                // request.
                var result = await client.GetTraceErrorsAsync(gridSecondaryId, traceId);

                return JsonSerializer.Serialize(new
                {
                    source = "api",
                    errors = result
                });
            }
            catch (Exception)
            {
                // API failed — let the caller report the failure
                throw;
            }
        }

        /// <summary>
        ///     Check if a span contains error information or stack trace attributes.
        /// </summary>
        private static bool HasErrorOrStackTrace(Span span)
        {
            // The shared error check runs first; the attribute and event scans below catch spans
            // it does not flag.
            if (SpanExtensions.HasError(span))
                return true;

            if (span.Attributes is not null)
            {
                foreach (var attr in span.Attributes)
                {
                    if (string.IsNullOrEmpty(attr.Key))
                        continue;

                    // Keys are lowercased once so every comparison below is case-insensitive on
                    // the key.
                    var key = attr.Key.ToLowerInvariant();

                    // Check for error status code
                    if (key == "otel.status_code" && attr.Value?.ToString()?.Equals("ERROR", StringComparison.OrdinalIgnoreCase) == true)
                        return true;

                    // Check for error attribute
                    if (key == "error" && attr.Value?.ToString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true)
                        return true;

                    // Check for stack trace attributes
                    if (key.Contains("stacktrace") || key.Contains("stack_trace") || key == "exception.stacktrace")
                        return true;

                    // Check for exception attributes
                    if (key == "exception.message" || key == "error.message")
                        return true;
                }
            }

            // Check if span has an error event (exception type)
            if (span.Events is not null)
            {
                foreach (var evt in span.Events)
                {
                    // Event names are compared case-sensitively, unlike attribute keys above.
                    if (evt.Name == "exception")
                        return true;
                }
            }

            return false;
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // A null or wrong-typed parameters object yields an empty trace id in the text rather
            // than throwing.
            var traceParams = parameters as TraceStackTraceParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Retrieved stack traces for trace {traceParams?.TraceId}"
                    : $"Failed to get stack traces for trace {traceParams?.TraceId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }
}
