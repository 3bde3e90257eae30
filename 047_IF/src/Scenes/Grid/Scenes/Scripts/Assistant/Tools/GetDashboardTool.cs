/*
 * Wraps read-only APM client queries as assistant tools, one sealed class per query, each bound to
 * its parameter type through ToolBase and each also implementing IToolWithActionSummary. Every
 * tool keeps the ApmToolContext it was built with. On execution it asks that context for a client
 * and the grid's secondary ID, converts any time-range bounds to UTC, and reports the call to both
 * the structured logger and the Unity console. It then awaits one client method and returns the
 * result serialized to JSON in ToolResult.Success, while any exception on that path becomes
 * ToolResult.Failure. GetActionSummary runs after execution and turns the parameters and the
 * finished ToolResult into a Query-category AssistantAction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.APM.App.Http.Api.Client;
using Microsoft.Extensions.Logging;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    /// Retrieves a dashboard definition including its layout and configured charts.
    /// </summary>
    [Description("Retrieves a dashboard definition including its layout and configured charts.")]
    public sealed class GetDashboardTool : ToolBase<DashboardIdParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Set once in the constructor and only read afterwards. A null context is not rejected
        /// here; it surfaces on the first ExecuteAsync as an exception inside the try block, so it
        /// comes back as a Failure result.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetDashboardTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetDashboardTool(ApmToolContext context)
        {
            // Only stores the reference. No client is created and no grid ID is read until
            // ExecuteAsync runs, so the values in effect are those the context returns at call
            // time.
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetDashboard";

        /// <inheritdoc />
        public override string Description =>
            "Retrieves a dashboard definition by its secondary ID, including its layout configuration and the charts it contains.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(DashboardIdParameters parameters, CancellationToken cancellationToken = default)
        {
            // Every step sits inside the try, including client lookup, grid lookup and both log
            // calls. A failure in any of them becomes a Failure result instead of an exception
            // escaping to the caller.
            try
            {
                // The client and grid ID are fetched on every call rather than cached in fields,
                // so a context that changes grid between calls is followed without rebuilding the
                // tool.
                IAPMClient client = _context.GetClient();
                // The grid secondary ID comes from the context, not from the parameters, so the
                // caller can only choose the dashboard, never the grid it belongs to.
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                // This is a message template, not an interpolated string: the placeholders are
                // filled positionally from the trailing arguments (ToolName=Name,
                // GridId=gridSecondaryId, DashboardId=the parameter), so reordering the arguments
                // mislabels the logged fields.
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} dashboard={DashboardId}", Name, gridSecondaryId, parameters.DashboardSecondaryId);
                // Logs a shorter line to the Unity console, where the color tag is rendered as
                // rich text; unlike the structured entry above it omits the grid ID.
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> dashboard={parameters.DashboardSecondaryId}");
                // The result is passed to the serializer as returned, with no reshaping, so the
                // JSON handed back mirrors the client's view model.
                var result = await client.GetDashboardAsync(gridSecondaryId, parameters.DashboardSecondaryId);
                // Default System.Text.Json options are used, which keep property names as declared
                // and emit compact, unindented output; a null result would serialize to the text
                // null and still count as success.
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                // Only the exception message is returned; the exception type and stack trace are
                // dropped, and no log entry is written on this path.
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // The as cast yields null when the object is another type or null, and the p?.
            // accesses below then produce null, which interpolates as an empty string. For
            // example, a null parameter object with a successful result gives the description
            // "Retrieved dashboard " with nothing after it.
            DashboardIdParameters p = parameters as DashboardIdParameters;
            // Success mirrors result.IsSuccess, and the same flag picks between the two
            // description texts, so the summary can never disagree with the tool result it was
            // built from.
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Retrieved dashboard {p?.DashboardSecondaryId}" : $"Failed to get dashboard {p?.DashboardSecondaryId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }

    /// <summary>
    /// Returns all available filter facets (service names, HTTP methods, status codes, span kinds, etc.)
    /// for narrowing trace queries within a time range.
    /// </summary>
    [Description("Returns all available filter facets (service names, HTTP methods, status codes, span kinds, etc.) for narrowing trace queries within a time range. Call this before GetTraces to discover filterable dimensions.")]
    public sealed class GetTraceFilterFacetsTool : ToolBase<TimeRangeParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Same role as in the other tools: the one dependency, stored once and consulted on each
        /// execution.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetTraceFilterFacetsTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetTraceFilterFacetsTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetTraceFilterFacets";

        /// <inheritdoc />
        public override string Description =>
            "Returns all available filter facets (service names, HTTP methods, status codes, span kinds, etc.) for narrowing trace queries within a time range. Call this BEFORE GetTraces to discover which dimensions you can filter on.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(TimeRangeParameters parameters, CancellationToken cancellationToken = default)
        {
            // Follows the same sequence as the dashboard tool, adding the conversion of both range
            // ends before anything is logged or sent.
            try
            {
                IAPMClient client = _context.GetClient();
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                // Both ends go through ApmToolContext.ToUtc before use, and the converted values
                // are both the ones logged and the ones sent, so the log shows exactly what the
                // server was asked for. No check is made that the start precedes the end.
                DateTime rangeStart = ApmToolContext.ToUtc(parameters.RangeStart);
                DateTime rangeEnd = ApmToolContext.ToUtc(parameters.RangeEnd);
                // The :O specifier writes round-trip ISO 8601 text, and the message appends (UTC)
                // to mark that the shown values are the converted ones.
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} range={RangeStart:O}..{RangeEnd:O} (UTC)", Name, gridSecondaryId, rangeStart, rangeEnd);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> range={rangeStart:O}..{rangeEnd:O}");
                // Returns the facet list for the grid and range. The description directs callers
                // to run this before GetTraces, though nothing in this code enforces that order.
                TraceFilterListViewModel result = await client.GetTraceFiltersAsync(gridSecondaryId, rangeStart, rangeEnd);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                // Any failure, including one raised by the range conversion, ends here with just
                // the message text.
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // The summary ignores the parameters entirely, so the range queried does not appear in
            // the action description.
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Retrieved trace filter facets" : "Failed to get trace filter facets",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }

    /// <summary>
    /// Returns all available filter facets (service names, log levels, etc.) for narrowing
    /// log queries within a time range.
    /// </summary>
    [Description("Returns all available filter facets (service names, log levels, etc.) for narrowing log queries within a time range. Call this before GetLogs to discover filterable dimensions.")]
    public sealed class GetLogFilterFacetsTool : ToolBase<TimeRangeParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Holds the shared context; the log-facet query below mirrors the trace-facet tool but
        /// targets log filters.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetLogFilterFacetsTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetLogFilterFacetsTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetLogFilterFacets";

        /// <inheritdoc />
        public override string Description =>
            "Returns all available filter facets (service names, log levels, etc.) for narrowing log queries within a time range. Call this BEFORE GetLogs to discover which dimensions you can filter on.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(TimeRangeParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                IAPMClient client = _context.GetClient();
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                // Conversion happens before logging for the same reason as in the trace-facet
                // tool: the logged range and the queried range stay identical.
                DateTime rangeStart = ApmToolContext.ToUtc(parameters.RangeStart);
                DateTime rangeEnd = ApmToolContext.ToUtc(parameters.RangeEnd);
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} range={RangeStart:O}..{RangeEnd:O} (UTC)", Name, gridSecondaryId, rangeStart, rangeEnd);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> range={rangeStart:O}..{rangeEnd:O}");
                // The response type is LogFilterListViewModel rather than the trace equivalent;
                // only the client method and view model differ from GetTraceFilterFacetsTool.
                LogFilterListViewModel result = await client.GetLogFiltersAsync(gridSecondaryId, rangeStart, rangeEnd);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // Like the trace-facet summary, it reports only success or failure, with no identifier
            // or range.
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Retrieved log filter facets" : "Failed to get log filter facets",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }

    /// <summary>
    /// Lists all root trace entries (top-level requests) within a time range.
    /// </summary>
    [Description("Lists all root trace entries (top-level requests) within a time range. Returns trace IDs, service names, durations, status codes, and timestamps. To drill into a specific trace's child spans, use GetTraceSpans with the returned TraceId.")]
    public sealed class GetTracesTool : ToolBase<TimeRangeParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Context used to reach the client and grid for the trace list query.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetTracesTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetTracesTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetTraces";

        /// <inheritdoc />
        public override string Description =>
            "Lists all root trace entries (top-level distributed requests) within a time range. " +
            "Returns trace IDs, service names, operation names, durations, status codes, and timestamps. " +
            "PREFER GetSystemHealth or GetDiagnosis first for high-level views. Use this for detailed trace browsing when you need specific traces by time range. " +
            "To drill into a specific trace's child spans, pass the TraceId to GetTraceSpans. " +
            "To see errors in a trace, use GetTraceErrors.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(TimeRangeParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                IAPMClient client = _context.GetClient();
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                DateTime rangeStart = ApmToolContext.ToUtc(parameters.RangeStart);
                DateTime rangeEnd = ApmToolContext.ToUtc(parameters.RangeEnd);
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} range={RangeStart:O}..{RangeEnd:O} (UTC)", Name, gridSecondaryId, rangeStart, rangeEnd);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> range={rangeStart:O}..{rangeEnd:O}");
                // Builds a filter with an empty facet list and both other arguments null.
                // TimeRangeParameters carries no facet input, so the tool itself supplies no
                // facets, and the only bounds it sends are the grid and the UTC range.
                var filter = new TraceListFilterModel(new List<Facet>(), null, null);
                // The two nulls between the range and the filter are left unset by this tool. The
                // facet discovery tools can tell the caller which dimensions exist, but this call
                // does not pass any of them on.
                var result = await client.GetTracesAsync(gridSecondaryId, rangeStart, rangeEnd, null, null, filter);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // Uses "Listed" rather than "Retrieved" wording since the call returns a collection;
            // no count or range is included.
            return new AssistantAction
            {
                Description = result.IsSuccess ? "Listed traces" : "Failed to list traces",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }

    /// <summary>
    /// Retrieves a single trace entry (root span) by its OpenTelemetry span ID.
    /// </summary>
    [Description("Retrieves a single trace entry (root span) by its OpenTelemetry span ID. Returns service name, operation, duration, HTTP status, and all attributes. The SpanId comes from the GetTraces result list.")]
    public sealed class GetTraceTool : ToolBase<SpanIdParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Context used for the single-trace lookup by span ID.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetTraceTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetTraceTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetTrace";

        /// <inheritdoc />
        public override string Description =>
            "Retrieves a single trace entry (root span) by its OpenTelemetry span ID. " +
            "Returns full details: service name, operation name, duration, HTTP status code, and all span attributes. " +
            "Use a SpanId obtained from GetTraces results.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(SpanIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                IAPMClient client = _context.GetClient();
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} spanId={SpanId}", Name, gridSecondaryId, parameters.SpanId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> spanId={parameters.SpanId}");
                // Looks up one trace entry by span ID within the context's grid. The description
                // states the SpanId is expected to come from a GetTraces result.
                var result = await client.GetTraceAsync(gridSecondaryId, parameters.SpanId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // Same null-tolerant cast as the other ID-based summaries: a missing or mistyped
            // parameter leaves the span ID blank in the text instead of throwing.
            SpanIdParameters p = parameters as SpanIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Retrieved trace {p?.SpanId}" : $"Failed to get trace {p?.SpanId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }

    /// <summary>
    /// Lists all spans belonging to a distributed trace by its trace ID.
    /// </summary>
    [Description("Lists all spans belonging to a distributed trace by its trace ID. Shows the full call tree across services: parent-child relationships, durations, and status codes. Use this to understand the flow of a request through microservices.")]
    public sealed class GetTraceSpansTool : ToolBase<TraceIdParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Context used to fetch every span of one trace.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetTraceSpansTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetTraceSpansTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetTraceSpans";

        /// <inheritdoc />
        public override string Description =>
            "Lists all spans belonging to a distributed trace by its OpenTelemetry trace ID. " +
            "Shows the full call tree across services: parent-child span relationships, service names, operation names, durations, and status codes. " +
            "Use this to understand the flow of a request through microservices. " +
            "To get tags/attributes for a specific span, use GetTraceSpanTags. To get events (logs attached to spans), use GetTraceSpanEvents.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(TraceIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                IAPMClient client = _context.GetClient();
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} traceId={TraceId}", Name, gridSecondaryId, parameters.TraceId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> traceId={parameters.TraceId}");
                // Keyed by trace ID, not span ID. Its output supplies the span IDs that the tag
                // and event tools below expect as input.
                var result = await client.GetTraceSpansAsync(gridSecondaryId, parameters.TraceId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // Casts to TraceIdParameters, matching the ToolBase type argument of this class;
            // passing a SpanIdParameters object here would leave the trace ID blank in the
            // description.
            TraceIdParameters p = parameters as TraceIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Listed spans for trace {p?.TraceId}" : $"Failed to list spans for trace {p?.TraceId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }

    /// <summary>
    /// Retrieves all key-value tags (OpenTelemetry attributes) for a specific span by its span ID.
    /// </summary>
    [Description("Retrieves all key-value tags (OpenTelemetry attributes) for a specific span. Includes HTTP metadata (method, URL, status), database queries, messaging attributes, and custom tags. Use a SpanId from GetTraceSpans results.")]
    public sealed class GetTraceSpanTagsTool : ToolBase<SpanIdParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Context used to fetch the attributes of one span.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetTraceSpanTagsTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetTraceSpanTagsTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetTraceSpanTags";

        /// <inheritdoc />
        public override string Description =>
            "Retrieves all key-value tags (OpenTelemetry span attributes) for a specific span by its span ID. " +
            "Tags include: HTTP metadata (method, URL, status code, route), database queries (db.statement, db.system), " +
            "messaging attributes (messaging.system, messaging.destination), error details, and custom application tags. " +
            "Use a SpanId obtained from GetTraceSpans results.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(SpanIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                IAPMClient client = _context.GetClient();
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} spanId={SpanId}", Name, gridSecondaryId, parameters.SpanId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> spanId={parameters.SpanId}");
                // Shares SpanIdParameters with GetTraceTool, but the description points callers to
                // span IDs from GetTraceSpans rather than from GetTraces.
                var result = await client.GetTraceSpanTagsAsync(gridSecondaryId, parameters.SpanId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // The span ID, when present, is echoed in both the success and the failure text so the
            // action log identifies which span was queried.
            SpanIdParameters p = parameters as SpanIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Retrieved tags for span {p?.SpanId}" : $"Failed to get tags for span {p?.SpanId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }

    /// <summary>
    /// Retrieves all events attached to a specific span by its span ID.
    /// </summary>
    [Description("Retrieves all events attached to a specific span by its span ID. Span events include exception events (with stack traces and messages), log entries, and custom annotations. Use a SpanId from GetTraceSpans results.")]
    public sealed class GetTraceSpanEventsTool : ToolBase<SpanIdParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Context used to fetch the events recorded on one span.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetTraceSpanEventsTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetTraceSpanEventsTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetTraceSpanEvents";

        /// <inheritdoc />
        public override string Description =>
            "Retrieves all events attached to a specific span by its OpenTelemetry span ID. " +
            "Span events include: exception events (name, message, stack trace), log entries emitted during the span, and custom annotations. " +
            "Each event has a timestamp, name, and key-value attributes. This is the primary way to find stack traces and exception details for a failing span.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(SpanIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                IAPMClient client = _context.GetClient();
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} spanId={SpanId}", Name, gridSecondaryId, parameters.SpanId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> spanId={parameters.SpanId}");
                // Returns the events recorded on the span. The description names this as the route
                // to exception details and stack traces for a failing span.
                var result = await client.GetTraceSpanEventsAsync(gridSecondaryId, parameters.SpanId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // Mirrors the tag tool's summary, differing only in wording; the category stays Query
            // whether the call succeeded or failed.
            SpanIdParameters p = parameters as SpanIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Retrieved events for span {p?.SpanId}" : $"Failed to get events for span {p?.SpanId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }

    /// <summary>
    /// Retrieves all error records for a distributed trace by its trace ID.
    /// </summary>
    [Description("Retrieves all error records for a distributed trace by its trace ID. Returns spans that have error status codes, exception events, or failed HTTP responses (4xx/5xx). Use this to quickly find what went wrong in a failing request.")]
    public sealed class GetTraceErrorsTool : ToolBase<TraceIdParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Context used to fetch the error records of one trace.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetTraceErrorsTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetTraceErrorsTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetTraceErrors";

        /// <inheritdoc />
        public override string Description =>
            "Retrieves all error records for a specific distributed trace by its OpenTelemetry trace ID. " +
            "Returns spans with error status codes, exception events, or failed HTTP responses (4xx/5xx). " +
            "PREFER GetDiagnosis first for grouped error analysis across all traces. Use this for raw error records of a specific trace (e.g., from a sampleTraceId returned by GetDiagnosis). For full exception details and stack traces, follow up with GetTraceSpanEvents on the failing span.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(TraceIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                IAPMClient client = _context.GetClient();
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} traceId={TraceId}", Name, gridSecondaryId, parameters.TraceId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> traceId={parameters.TraceId}");
                // Takes a trace ID. The description points to a sampleTraceId from GetDiagnosis as
                // one source for it, and to GetTraceSpanEvents as the follow-up for stack traces.
                var result = await client.GetTraceErrorsAsync(gridSecondaryId, parameters.TraceId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // The trace ID is interpolated as is; a null parameter object gives "Retrieved errors
            // for trace " with the ID blank.
            TraceIdParameters p = parameters as TraceIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Retrieved errors for trace {p?.TraceId}" : $"Failed to get errors for trace {p?.TraceId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }

    /// <summary>
    /// Retrieves all log entries emitted during a distributed trace by its trace ID.
    /// </summary>
    [Description("Retrieves all log entries emitted during a distributed trace by its trace ID. Returns structured log records (level, message, timestamp, service) correlated to the trace.")]
    public sealed class GetTraceLogsTool : ToolBase<TraceIdParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Context used to fetch the log records tied to one trace.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetTraceLogsTool"/> class.
        /// </summary>
        /// <param name="context">The APM tool context.</param>
        public GetTraceLogsTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <inheritdoc />
        public override string Name => "GetTraceLogs";

        /// <inheritdoc />
        public override string Description =>
            "Retrieves all structured log entries emitted during a distributed trace by its OpenTelemetry trace ID. " +
            "Returns log records with level (Info/Warn/Error/etc.), message body, timestamp, service name, and span ID. " +
            "Use this to see application-level log output correlated to a specific distributed request.";

        /// <inheritdoc />
        public override async Task<ToolResult> ExecuteAsync(TraceIdParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                IAPMClient client = _context.GetClient();
                Guid gridSecondaryId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} traceId={TraceId}", Name, gridSecondaryId, parameters.TraceId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> traceId={parameters.TraceId}");
                // Fetches logs correlated to a single trace ID, unlike GetLogFilterFacets, which
                // works from a time range; the two paths share no parameters.
                var result = await client.GetTraceLogsAsync(gridSecondaryId, parameters.TraceId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <inheritdoc />
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // Last of the trace-keyed summaries; like the rest it marks the action as a Query and
            // takes its success flag straight from the tool result.
            TraceIdParameters p = parameters as TraceIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Retrieved logs for trace {p?.TraceId}" : $"Failed to get logs for trace {p?.TraceId}",
                Category = ActionCategory.Query,
                Success = result.IsSuccess
            };
        }
    }
}
