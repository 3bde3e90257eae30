/*
 * Assistant tool that returns error details for one trace as JSON. It first reads the trace's
 * spans from local storage and keeps those with an error, an exception event or a stack-trace-like
 * attribute; if any remain, they are returned with source "local". Otherwise it asks the APM
 * server for the trace's errors, returning them with source "api", or a "none" message when the
 * server lists no items. Failures, including an empty trace id, come back as failure results
 * rather than exceptions, and GetActionSummary describes the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.APM.App.Http.Api.Client;
using IF.APM.Dto.Adx.Data;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace IF.Unity.Diagnostics.Scripts.Tools
{
    [Description("Gets all stack traces and error information for spans in a distributed trace. Checks local storage first for recently ingested spans with errors, then falls back to the APM server. Use this when you need to find exception details across an entire trace.")]
    public sealed class GetTraceStackTracesTool : ToolBase<TraceStackTraceParameters>, IToolWithActionSummary, IUntrustedOutput
    {
        private readonly SpanToolContext _context;

        public GetTraceStackTracesTool(SpanToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTraceStackTraces";

        public override string Description =>
            "Gets all stack traces and error information for spans in a distributed trace by trace ID. " +
            "Checks local temporary storage first for recently ingested spans that have errors, exception events, or stack traces in their attributes. " +
            "Then falls back to the APM server API for error records. " +
            "Use this when investigating failures: it filters to only error-bearing spans, saving you from manually checking each span. " +
            "Returns exception messages, stack traces, and error status codes.";

        public override async Task<ToolResult> ExecuteAsync(
            TraceStackTraceParameters parameters,
            CancellationToken cancellationToken = default)
        {
            // The color tag is Unity rich text for the console; the call is logged before
            // validation, so an empty id is logged too.
            _context.ApmContext.Logger.LogInformation(
                "<color=cyan>[Tool]</color> {ToolName} traceId={TraceId}",
                Name, parameters.TraceId);

            try
            {
                // A null or empty id fails before any storage or API call.
                if (string.IsNullOrEmpty(parameters.TraceId))
                {
                    return ToolResult.Failure("TraceId is required.");
                }

                // Tier 1: Check local storage for spans with errors/stack traces
                var localSpans = await GetSpansFromLocalStorageAsync(
                    parameters.TraceId, cancellationToken);

                // Local spans that carry no errors fall through to the API, so a trace stored
                // locally but error-free is still checked on the server.
                if (localSpans.Count > 0)
                {
                    var errorSpans = new List<Span>();
                    foreach (var span in localSpans)
                    {
                        if (HasErrorOrStackTrace(span))
                        {
                            errorSpans.Add(span);
                        }
                    }

                    if (errorSpans.Count > 0)
                    {
                        var localJson = JsonSerializer.Serialize(new
                        {
                            source = "local",
                            spans = errorSpans
                        });

                        return ToolResult.Success(localJson);
                    }
                }

                // Tier 2: Fall back to API error listing
                var apiResult = await GetErrorsFromApiAsync(
                    parameters.TraceId, cancellationToken);

                // Null here means the API listed zero items; a call that throws lands in the catch
                // below instead.
                if (apiResult != null)
                {
                    return ToolResult.Success(apiResult);
                }

                // Nothing found: the API answered with no error spans.
                var emptyJson = JsonSerializer.Serialize(new
                {
                    source = "none",
                    message = "No errors or stack traces found for this trace."
                });

                return ToolResult.Success(emptyJson);
            }
            catch (Exception ex)
            {
                // Only the exception message is returned, and cancellation also ends up here as a
                // failure.
                return ToolResult.Failure(ex.Message);
            }
        }

        private async Task<List<Span>> GetSpansFromLocalStorageAsync(
            string traceId, CancellationToken cancellationToken)
        {
            var spans = new List<Span>();

            // Without a storage provider the list is empty, which sends the caller straight to the
            // API tier.
            if (_context.StorageProvider == null)
            {
                return spans;
            }

            try
            {
                var repository = _context.StorageProvider.GetRepository<Span>();
                await foreach (var span in repository.FindAsync(
                    s => s.TraceId == traceId, null, cancellationToken))
                {
                    spans.Add(span);
                }
            }
            catch (Exception)
            {
                // Local storage query failed, fall through to API
            }

            // If enumeration fails partway, the spans read so far are kept, so the caller may
            // filter a partial set.
            return spans;
        }

        /// <summary>
        /// Null when the API lists no error spans; a failed call throws, so it is reported as a failure.
        /// </summary>
        private async Task<string?> GetErrorsFromApiAsync(
            string traceId, CancellationToken cancellationToken)
        {
            var client = _context.ApmContext.GetClient();
            var gridSecondaryId = _context.ApmContext.GetGridSecondaryId();
            var result = await client.GetTraceErrorsAsync(gridSecondaryId, traceId);
            // If "items" is missing or non-empty, the whole result is returned; GetArrayLength
            // throws when "items" is not an array, which surfaces as a tool failure.
            if (result.TryGetProperty("items", out var items) && items.GetArrayLength() == 0)
            {
                return null;
            }

            return JsonSerializer.Serialize(new
            {
                source = "api",
                errors = result
            });
        }

        /// <summary>
        /// A span qualifies on error status or an exception event. Failing that, it qualifies on an
        /// attribute key that, lowercased, contains "stacktrace" or "stack_trace" or equals
        /// "exception.message" or "error.message". For example, "Exception.StackTrace" becomes
        /// "exception.stacktrace" and matches.
        /// </summary>
        private static bool HasErrorOrStackTrace(Span span)
        {
            // Check for error status
            if (span.HasError() || span.HasExceptionEvent())
            {
                return true;
            }

            // Check attributes for stack trace indicators
            if (span.Attributes != null)
            {
                foreach (var kvp in span.Attributes)
                {
                    if (string.IsNullOrEmpty(kvp.Key))
                    {
                        continue;
                    }

                    // Invariant lowercasing makes "ERROR.MESSAGE" match regardless of the current
                    // culture.
                    var keyLower = kvp.Key.ToLowerInvariant();

                    if (keyLower.Contains("stacktrace") ||
                        keyLower.Contains("stack_trace") ||
                        keyLower == "exception.stacktrace")
                    {
                        return true;
                    }

                    if (keyLower == "exception.message" ||
                        keyLower == "error.message")
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public AssistantAction? GetActionSummary(object? parameters, ToolResult result)
        {
            // Parameters of another type give null, so the description shows an empty trace id
            // rather than throwing.
            var p = parameters as TraceStackTraceParameters;

            // Success mirrors result.IsSuccess, so a "none" result still reads as retrieved.
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Retrieved stack traces for trace {p?.TraceId}"
                    : $"Failed to get stack traces for trace {p?.TraceId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }
}
