/*
 * Defines the parameter types and a set of read-only assistant tools that query an APM client for
 * the current grid: chart range data, a dashboard, trace and log filter facets, the trace list,
 * one trace, a trace's spans, and a span's tags and events. Every tool follows the same path in
 * ExecuteAsync. It takes the client and grid secondary ID from the shared ApmToolContext, converts
 * any time range with ApmToolContext.ToUtc, and writes one structured log line and one Unity
 * console line. It then awaits a single client call and returns the result serialized to JSON as
 * ToolResult.Success, or the exception message as ToolResult.Failure. GetActionSummary turns the
 * parameters and result into an AssistantAction marked Read, whose Success flag mirrors the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Scripts.Assistant.Temp;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    /// Shared range input for the facet tools and GetTracesTool, and the base of
    /// ChartDataParameters. The descriptions tell the caller both ends are inclusive and that start
    /// precedes end. The tools in this file convert both values to UTC and pass them on without
    /// comparing them.
    /// </summary>
    public class TimeRangeParameters
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description(
            "Start of the time range (inclusive). ISO 8601 format, e.g. '2025-03-19T00:00:00Z'. Must be earlier than RangeEnd.")]
        public DateTimeOffset RangeStart { get; set; }

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description(
            "End of the time range (inclusive). ISO 8601 format, e.g. '2025-03-20T00:00:00Z'. Must be later than RangeStart.")]
        public DateTimeOffset RangeEnd { get; set; }
    }

    /// <summary>
    /// Inherits RangeStart and RangeEnd, so GetRangeDataTool receives the range and the chart in
    /// one object.
    /// </summary>
    public class ChartDataParameters : TimeRangeParameters
    {
        /// <summary>
        /// Passed unchanged as the chart argument of GetRangeDataAsync, alongside the grid ID from
        /// the context.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description(
            "The GUID of the chart to query. Call GetAvailableCharts first to discover valid chart IDs and their titles.")]
        public Guid ChartId { get; set; }
    }

    /// <summary>
    /// Input for GetTraceTool, GetTraceSpanTagsTool and GetTraceSpanEventsTool. Each passes SpanId
    /// as a string straight to the client, with no format check in this file.
    /// </summary>
    public class SpanIdParameters
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description(
            "The OpenTelemetry span ID string that uniquely identifies the trace entry or log entry. This is a hex string (e.g. 'a1b2c3d4e5f60718'), NOT a GUID.")]
        public string SpanId { get; set; }
    }

    /// <summary>
    /// Input for GetTraceSpansTool only. TraceId goes to GetTraceSpansAsync as given.
    /// </summary>
    public class TraceIdParameters
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description(
            "The OpenTelemetry trace ID string that correlates all spans in a distributed trace. This is a 32-character hex string (e.g. 'a1b2c3d4e5f60718a1b2c3d4e5f60718'), NOT a GUID.")]
        public string TraceId { get; set; }
    }

    /// <summary>
    /// Input for GetDashboardTool, whose only request argument besides the grid ID is this GUID.
    /// </summary>
    public class DashboardIdParameters
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description(
            "The GUID that uniquely identifies the dashboard to retrieve.")]
        public Guid DashboardSecondaryId { get; set; }
    }

    public class ServiceNameParameters
    {
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.Description(
            "The service name to query (e.g. 'payment-service', 'order-api'). Must match the service name as it appears in traces.")]
        public string ServiceName { get; set; }
    }

    /// <summary>
    /// Fetches the points of one chart over a time range. The chart ID must already be known, and
    /// the tool's description points the caller to GetAvailableCharts to find it.
    /// </summary>
    [System.ComponentModel.Description(
        "Retrieves time-series data points for a specific chart within a time range. Use GetAvailableCharts first to find valid chart IDs.")]
    public sealed class GetRangeDataTool : ToolBase<ChartDataParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Supplies the API client, the grid secondary ID and the logger. It is set once in the
        /// constructor and only read afterwards, so every call of this tool uses the same context.
        /// </summary>
        private readonly ApmToolContext _context;

        public GetRangeDataTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Identifier the tool is known by. Descriptions in this file refer to tools by these
        /// strings (for example "GetTraceSpans"), so a rename also needs those texts updated.
        /// </summary>
        public override string Name => "GetRangeData";

        /// <summary>
        /// Text the assistant reads to decide when to use the tool. It differs from the class-level
        /// Description attribute, so an edit to one does not change the other.
        /// </summary>
        public override string Description =>
            "Retrieves time-series data points for a specific chart within a time range. Returns timestamped metric values suitable for trend analysis. You MUST call GetAvailableCharts first to obtain a valid ChartId.";

        /// <summary>
        /// Reads the client and grid ID, normalizes the range, logs, then awaits one request. Every
        /// failure, from the context getters, the conversion, the request or serialization, ends in
        /// the catch below, so the method returns a ToolResult instead of throwing.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(ChartDataParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The client is fetched from the context on each call rather than stored on the
                // tool, so the tool uses whatever client the context returns at call time.
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                // Both ends go through ToUtc before logging and before the request, so the logged
                // range is the same one sent. The log text labels these values as UTC.
                var start = ApmToolContext.ToUtc(parameters.RangeStart);
                var end = ApmToolContext.ToUtc(parameters.RangeEnd);
                // Structured template with named placeholders. The :O format gives the round-trip
                // ISO 8601 form, so the logged range can be compared exactly with the request.
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId} chart={ChartId} range={RangeStart:O}..{RangeEnd:O} (UTC)",
                    Name, gridId, parameters.ChartId, start, end);
                // Mirrors the log line to the Unity console. The color tag is Unity rich text, so
                // the tool name shows in cyan there.
                Debug.Log(
                    $"<color=#00FFFF>[Tool] {Name}</color> chart={parameters.ChartId} range={start:O}..{end:O}");
                // This single request to the client is awaited before serialization, so the result
                // handed back is always the complete response, never a partial one.
                var result = await client.GetRangeDataAsync(gridId, parameters.ChartId, start, end);
                // Default System.Text.Json options: property names keep their declared casing and
                // the output is not indented. The assistant receives this JSON string as the tool
                // output.
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// parameters arrives as object, so the as-cast yields null for any other type. With a
        /// null, p?.ChartId makes the interpolation print nothing after "for", for example
        /// "Retrieved chart data for ".
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            var p = parameters as ChartDataParameters;
            // Category is always Read here, since the tool only retrieves data. Success is copied
            // from result.IsSuccess, so the summary can never disagree with the tool result.
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Retrieved chart data for {p?.ChartId}"
                    : $"Failed to get chart data for {p?.ChartId}",
                Category = ActionCategory.Read,
                Success = result.IsSuccess,
            };
        }
    }

    /// <summary>
    /// Fetches one dashboard definition by GUID, with no time range involved.
    /// </summary>
    [System.ComponentModel.Description(
        "Retrieves a dashboard definition including its layout and configured charts.")]
    public sealed class GetDashboardTool : ToolBase<DashboardIdParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetDashboardTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetDashboard";

        public override string Description =>
            "Retrieves a dashboard definition by its secondary ID, including its layout configuration and the charts it contains.";

        /// <summary>
        /// Same flow as GetRangeDataTool minus the range conversion. The request depends only on
        /// the grid ID and DashboardSecondaryId.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(DashboardIdParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} dashboard={DashboardId}",
                    Name, gridId, parameters.DashboardSecondaryId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> dashboard={parameters.DashboardSecondaryId}");
                // The response is serialized whole. Layout and chart content are whatever the
                // client returns for this dashboard.
                var result = await client.GetDashboardAsync(gridId, parameters.DashboardSecondaryId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            // A wrongly typed argument gives a null cast, and the dashboard ID is then left blank
            // in the description.
            var p = parameters as DashboardIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Retrieved dashboard {p?.DashboardSecondaryId}"
                    : $"Failed to get dashboard {p?.DashboardSecondaryId}",
                Category = ActionCategory.Read,
                Success = result.IsSuccess,
            };
        }
    }

    /// <summary>
    /// Returns the facets available for trace queries in a range. The description asks the caller
    /// to run it before GetTraces.
    /// </summary>
    [System.ComponentModel.Description(
        "Returns all available filter facets (service names, HTTP methods, status codes, span kinds, etc.) for narrowing trace queries within a time range. Call this before GetTraces to discover filterable dimensions.")]
    public sealed class GetTraceFilterFacetsTool : ToolBase<TimeRangeParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetTraceFilterFacetsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTraceFilterFacets";

        public override string Description =>
            "Returns all available filter facets (service names, HTTP methods, status codes, span kinds, etc.) for narrowing trace queries within a time range. Call this BEFORE GetTraces to discover which dimensions you can filter on.";

        /// <summary>
        /// Uses only the range. The facets are requested for the grid from the context and the
        /// UTC-converted start and end.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(TimeRangeParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                var start = ApmToolContext.ToUtc(parameters.RangeStart);
                var end = ApmToolContext.ToUtc(parameters.RangeEnd);
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId} range={RangeStart:O}..{RangeEnd:O} (UTC)", Name, gridId, start,
                    end);
                Debug.Log(
                    $"<color=#00FFFF>[Tool] {Name}</color> range={start:O}..{end:O}");
                // The facet response is returned as JSON and nothing in this file stores it. A
                // later tool call sees it only if the caller passes the values on.
                var result = await client.GetTraceFiltersAsync(gridId, start, end);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Reads neither parameters nor result content beyond IsSuccess, so the summary text is
        /// fixed and works for any argument type.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Retrieved trace filter facets" : "Failed to get trace filter facets",
            Category = ActionCategory.Read,
            Success = result.IsSuccess,
        };
    }

    /// <summary>
    /// Log-side counterpart of GetTraceFilterFacetsTool. It takes the same range input and calls
    /// GetLogFiltersAsync instead.
    /// </summary>
    [System.ComponentModel.Description(
        "Returns all available filter facets (service names, log levels, etc.) for narrowing log queries within a time range. Call this before GetLogs to discover filterable dimensions.")]
    public sealed class GetLogFilterFacetsTool : ToolBase<TimeRangeParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetLogFilterFacetsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetLogFilterFacets";

        public override string Description =>
            "Returns all available filter facets (service names, log levels, etc.) for narrowing log queries within a time range. Call this BEFORE GetLogs to discover which dimensions you can filter on.";

        /// <summary>
        /// Identical steps to the trace facet tool; only the client method differs, so changes to
        /// the shared flow must be made in both.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(TimeRangeParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                var start = ApmToolContext.ToUtc(parameters.RangeStart);
                var end = ApmToolContext.ToUtc(parameters.RangeEnd);
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId} range={RangeStart:O}..{RangeEnd:O} (UTC)", Name, gridId, start,
                    end);
                Debug.Log(
                    $"<color=#00FFFF>[Tool] {Name}</color> range={start:O}..{end:O}");
                var result = await client.GetLogFiltersAsync(gridId, start, end);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Retrieved log filter facets" : "Failed to get log filter facets",
            Category = ActionCategory.Read,
            Success = result.IsSuccess,
        };
    }

    /// <summary>
    /// Lists root trace entries in a range. Its output supplies the TraceId values that
    /// GetTraceSpans takes and the SpanId values that GetTrace takes.
    /// </summary>
    [System.ComponentModel.Description(
        "Lists all root trace entries (top-level requests) within a time range. Returns trace IDs, service names, durations, status codes, and timestamps. To drill into a specific trace's child spans, use GetTraceSpans with the returned TraceId.")]
    public sealed class GetTracesTool : ToolBase<TimeRangeParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetTracesTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTraces";

        public override string Description =>
            "Lists all root trace entries (top-level distributed requests) within a time range. Returns trace IDs, service names, operation names, durations, status codes, and timestamps. PREFER GetSystemHealth or GetDiagnosis first for high-level views. Use this for detailed trace browsing when you need specific traces by time range. To drill into a specific trace's child spans, pass the TraceId to GetTraceSpans. To see errors in a trace, use GetTraceErrors.";

        /// <summary>
        /// Converts the range, logs, then requests the trace list with a filter built here rather
        /// than from the parameters.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(TimeRangeParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                var start = ApmToolContext.ToUtc(parameters.RangeStart);
                var end = ApmToolContext.ToUtc(parameters.RangeEnd);
                _context.Logger.LogInformation(
                    "[Tool] {ToolName} grid={GridId} range={RangeStart:O}..{RangeEnd:O} (UTC)", Name, gridId, start,
                    end);
                Debug.Log(
                    $"<color=#00FFFF>[Tool] {Name}</color> range={start:O}..{end:O}");
                // Empty facet list and empty string, so the request carries no narrowing by facet.
                // The list covers whatever the client returns for the whole range.
                var filter = new TraceListFilterModel(new List<Facet>(), "");
                // The filter is built anew on each call, so no state carries over between calls.
                var result = await client.GetTracesAsync(gridId, start, end, filter);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Listed traces" : "Failed to list traces",
            Category = ActionCategory.Read,
            Success = result.IsSuccess,
        };
    }

    /// <summary>
    /// Looks up one root entry by its span ID, which the description says comes from GetTraces
    /// output.
    /// </summary>
    [System.ComponentModel.Description(
        "Retrieves a single trace entry (root span) by its OpenTelemetry span ID. Returns service name, operation, duration, HTTP status, and all attributes. The SpanId comes from the GetTraces result list.")]
    public sealed class GetTraceTool : ToolBase<SpanIdParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetTraceTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTrace";

        public override string Description =>
            "Retrieves a single trace entry (root span) by its OpenTelemetry span ID. Returns full details: service name, operation name, duration, HTTP status code, and all span attributes. Use a SpanId obtained from GetTraces results.";

        /// <summary>
        /// No range is involved. The request uses the grid ID and the SpanId string as given, and
        /// an empty or malformed ID reaches the client unchanged.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(SpanIdParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} spanId={SpanId}", Name, gridId,
                    parameters.SpanId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> spanId={parameters.SpanId}");
                // Any client error for an unknown ID is caught below and returned as a failure
                // message.
                var result = await client.GetTraceAsync(gridId, parameters.SpanId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// The span ID is echoed in the summary, and it is blank when the cast fails.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            var p = parameters as SpanIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess ? $"Retrieved trace {p?.SpanId}" : $"Failed to get trace {p?.SpanId}",
                Category = ActionCategory.Read,
                Success = result.IsSuccess,
            };
        }
    }

    /// <summary>
    /// Expands one trace into all of its spans, keyed by the 32-character trace ID rather than a
    /// span ID.
    /// </summary>
    [System.ComponentModel.Description(
        "Lists all spans belonging to a distributed trace by its trace ID. Shows the full call tree across services: parent-child relationships, durations, and status codes. Use this to understand the flow of a request through microservices.")]
    public sealed class GetTraceSpansTool : ToolBase<TraceIdParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetTraceSpansTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTraceSpans";

        public override string Description =>
            "Lists all spans belonging to a distributed trace by its OpenTelemetry trace ID. Shows the full call tree across services: parent-child span relationships, service names, operation names, durations, and status codes. Use this to understand the flow of a request through microservices. To get tags/attributes for a specific span, use GetTraceSpanTags. To get events (logs attached to spans), use GetTraceSpanEvents.";

        /// <summary>
        /// Passes TraceId straight to GetTraceSpansAsync. The returned span IDs are the input for
        /// the tag and event tools below.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(TraceIdParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} traceId={TraceId}", Name, gridId,
                    parameters.TraceId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> traceId={parameters.TraceId}");
                // The whole span list is serialized in one JSON string, so its size grows with the
                // number of spans in the trace.
                var result = await client.GetTraceSpansAsync(gridId, parameters.TraceId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Uses TraceIdParameters for the cast. Passing span parameters here would leave the ID
        /// blank in the description.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            var p = parameters as TraceIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Listed spans for trace {p?.TraceId}"
                    : $"Failed to list spans for trace {p?.TraceId}",
                Category = ActionCategory.Read,
                Success = result.IsSuccess,
            };
        }
    }

    /// <summary>
    /// Fetches the key-value attributes of one span, taking a SpanId from GetTraceSpans output.
    /// </summary>
    [System.ComponentModel.Description(
        "Retrieves all key-value tags (OpenTelemetry attributes) for a specific span. Includes HTTP metadata (method, URL, status), database queries, messaging attributes, and custom tags. Use a SpanId from GetTraceSpans results.")]
    public sealed class GetTraceSpanTagsTool : ToolBase<SpanIdParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetTraceSpanTagsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTraceSpanTags";

        public override string Description =>
            "Retrieves all key-value tags (OpenTelemetry span attributes) for a specific span by its span ID. Tags include: HTTP metadata (method, URL, status code, route), database queries (db.statement, db.system), messaging attributes (messaging.system, messaging.destination), error details, and custom application tags. Use a SpanId obtained from GetTraceSpans results.";

        /// <summary>
        /// Same shape as GetTraceTool but calls GetTraceSpanTagsAsync. The span ID is the only
        /// request input besides the grid ID.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(SpanIdParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} spanId={SpanId}", Name, gridId,
                    parameters.SpanId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> spanId={parameters.SpanId}");
                // Tags are returned as serialized by System.Text.Json, with no filtering or
                // renaming in this tool.
                var result = await client.GetTraceSpanTagsAsync(gridId, parameters.SpanId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// The summary names the span whose tags were requested, or leaves it blank if the cast
        /// fails.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            var p = parameters as SpanIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Retrieved tags for span {p?.SpanId}"
                    : $"Failed to get tags for span {p?.SpanId}",
                Category = ActionCategory.Read,
                Success = result.IsSuccess,
            };
        }
    }

    /// <summary>
    /// Fetches the events recorded on one span. Its description marks it as the place to look for
    /// exception details and stack traces.
    /// </summary>
    [System.ComponentModel.Description(
        "Retrieves all events attached to a specific span by its span ID. Span events include exception events (with stack traces and messages), log entries, and custom annotations. Use a SpanId from GetTraceSpans results.")]
    public sealed class GetTraceSpanEventsTool : ToolBase<SpanIdParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetTraceSpanEventsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTraceSpanEvents";

        public override string Description =>
            "Retrieves all events attached to a specific span by its OpenTelemetry span ID. Span events include: exception events (name, message, stack trace), log entries emitted during the span, and custom annotations. Each event has a timestamp, name, and key-value attributes. This is the primary way to find stack traces and exception details for a failing span.";

        /// <summary>
        /// Last of the span-ID tools, with the same logging, request and catch pattern as the tag
        /// tool, calling GetTraceSpanEventsAsync.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(SpanIdParameters parameters,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} spanId={SpanId}", Name, gridId,
                    parameters.SpanId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> spanId={parameters.SpanId}");
                // Event attributes, including any stack-trace text, come back inside this one JSON
                // string.
                var result = await client.GetTraceSpanEventsAsync(gridId, parameters.SpanId);
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Success and failure texts differ only in wording, and both carry the span ID when the
        /// cast succeeds.
        /// </summary>
        public AssistantAction GetActionSummary(object parameters, ToolResult result)
        {
            var p = parameters as SpanIdParameters;
            return new AssistantAction
            {
                Description = result.IsSuccess
                    ? $"Retrieved events for span {p?.SpanId}"
                    : $"Failed to get events for span {p?.SpanId}",
                Category = ActionCategory.Read,
                Success = result.IsSuccess,
            };
        }
    }
}
