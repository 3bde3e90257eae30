/*
 * Wraps APM analyses for the current grid as assistant tools, and each tool returns its analysis
 * as JSON text. Most tools follow one path: they read the client and grid secondary id from the
 * shared ApmToolContext, log to both the Microsoft logger and the Unity console, make one client
 * call, serialize the result, and wrap it in ToolResult.Success. Any exception becomes
 * ToolResult.Failure carrying only its message. GetActionSummary turns the outcome into an
 * AssistantAction in the Navigate category. GetServiceDetailTool instead derives from
 * FallbackToolBase: it supplies the API call, an emptiness test and a realtime snapshot builder,
 * and the base class decides which result to return.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    #region ADTK Detection Tools

    /// <summary>
    /// Detects services under active pressure by comparing current window against a 30-minute baseline.
    /// PROACTIVE: finds problems before they become incidents.
    /// </summary>
    [Description("Detects services under active pressure by comparing current window against a 30-minute baseline. " +
                 "Use this to answer 'Where is the pressure building?', 'What's about to break?', or 'Which services are under load?'. " +
                 "Returns services ranked by composite pressure score with latency spikes, error surges, and traffic spikes identified. " +
                 "This is PROACTIVE — it finds problems before they become incidents.")]
    public sealed class GetPressurePointsTool : ToolBase<EmptyParameters>, IToolWithActionSummary
    {
        /// <summary>
        /// Supplies the client, grid id and logger; they are read from it on every ExecuteAsync
        /// call rather than cached, so each call uses whatever the context holds at that moment.
        /// </summary>
        private readonly ApmToolContext _context;

        /// <summary>
        /// No null check here: a null context only shows up at the first ExecuteAsync, where the
        /// resulting exception is caught and returned as a failure.
        /// </summary>
        public GetPressurePointsTool(ApmToolContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Identifier the assistant uses to invoke this tool; it is also inserted into both log
        /// lines below.
        /// </summary>
        public override string Name => "GetPressurePoints";

        /// <summary>
        /// Same text as the Description attribute on the class; the two are separate strings, so an
        /// edit to one must be copied to the other to keep them matching.
        /// </summary>
        public override string Description =>
            "Detects services under active pressure by comparing current window against a 30-minute baseline. " +
            "Use this to answer 'Where is the pressure building?', 'What's about to break?', or 'Which services are under load?'. " +
            "Returns services ranked by composite pressure score with latency spikes, error surges, and traffic spikes identified. " +
            "This is PROACTIVE — it finds problems before they become incidents.";

        /// <summary>
        /// Takes no input: the grid comes from the context, and the parameters object is never
        /// read.
        /// </summary>
        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                // Both lookups sit inside the try, so a failure while resolving the client or the
                // grid id is returned as a failure result rather than thrown to the caller.
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                // The structured logger gets named placeholders, while Debug.Log uses a rich-text
                // colour tag so tool calls stand out in the Unity console.
                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

                // The token is forwarded to the client; if a cancellation surfaces as an
                // exception, the catch below also turns it into a failure result.
                var result = await client.GetPressurePointsAsync(gridId, cancellationToken: cancellationToken);

                // Serializes with default System.Text.Json options, so property names keep their
                // .NET casing, and a null result becomes the text "null", which is still reported
                // as success.
                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                // Only the message is kept; neither the stack trace nor the exception type reaches
                // the caller, and nothing is logged here.
                return ToolResult.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Reads only IsSuccess; the parameters and the JSON payload do not affect the summary.
        /// </summary>
        public AssistantAction GetActionSummary(object? parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Detected pressure points" : "Failed to detect pressure points",
            Category = ActionCategory.Navigate,
            Success = result.IsSuccess
        };
    }

    /// <summary>
    /// Analyses latency, error rate, and throughput trends by comparing recent performance against a baseline.
    /// </summary>
    [Description("Analyses latency, error rate, and throughput trends by comparing recent performance against a baseline. " +
                 "Use this to answer 'Is latency getting worse?', 'Are error rates trending up?', or 'Is the system degrading?'. " +
                 "Returns per-service trend classification (improving/stable/degrading) with percent-change breakdowns. " +
                 "Use AFTER GetSystemHealth or GetDiagnosis to understand whether issues are getting better or worse.")]
    public sealed class GetTrendAnalysisTool : ToolBase<EmptyParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetTrendAnalysisTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetTrendAnalysis";

        /// <summary>
        /// The ordering advice here ("Use AFTER…") guides the assistant only; nothing in this class
        /// checks that another tool ran first.
        /// </summary>
        public override string Description =>
            "Analyses latency, error rate, and throughput trends by comparing recent performance against a baseline. " +
            "Use this to answer 'Is latency getting worse?', 'Are error rates trending up?', or 'Is the system degrading?'. " +
            "Returns per-service trend classification (improving/stable/degrading) with percent-change breakdowns. " +
            "Use AFTER GetSystemHealth or GetDiagnosis to understand whether issues are getting better or worse.";

        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

                // Same flow as the pressure tool; only the client method and summary wording
                // differ.
                var result = await client.GetTrendAnalysisAsync(gridId, cancellationToken: cancellationToken);

                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object? parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Analysed performance trends" : "Failed to analyse trends",
            Category = ActionCategory.Navigate,
            Success = result.IsSuccess
        };
    }

    /// <summary>
    /// Shows current alert status derived from system health thresholds.
    /// </summary>
    [Description("Shows current alert status derived from system health thresholds. " +
                 "Use this to answer 'Are there any alerts?', 'Is anyone being notified?', or 'Should someone be paged?'. " +
                 "This is a summary — for root cause details, follow up with GetDiagnosis.")]
    public sealed class GetAlertSummaryTool : ToolBase<EmptyParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetAlertSummaryTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetAlertSummary";

        public override string Description =>
            "Shows current alert status derived from system health thresholds. " +
            "Use this to answer 'Are there any alerts?', 'Is anyone being notified?', or 'Should someone be paged?'. " +
            "This is a summary — for root cause details, follow up with GetDiagnosis.";

        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

                // Needs only the grid id, so the result is the grid-wide alert summary the client
                // returns.
                var result = await client.GetAlertSummaryAsync(gridId, cancellationToken: cancellationToken);

                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object? parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Generated alert summary" : "Failed to generate alert summary",
            Category = ActionCategory.Navigate,
            Success = result.IsSuccess
        };
    }

    /// <summary>
    /// Reconstructs a chronological incident timeline showing when services first errored, spiked in latency, or degraded.
    /// </summary>
    [Description("Reconstructs a chronological incident timeline showing when each service first errored, spiked in latency, or degraded. " +
                 "Use this to answer 'What happened?', 'Walk me through the incident', or 'When did things start going wrong?'. " +
                 "Returns time-ordered events. Use AFTER GetDiagnosis identifies an issue.")]
    public sealed class GetIncidentTimelineTool : ToolBase<EmptyParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetIncidentTimelineTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetIncidentTimeline";

        public override string Description =>
            "Reconstructs a chronological incident timeline showing when each service first errored, spiked in latency, or degraded. " +
            "Use this to answer 'What happened?', 'Walk me through the incident', or 'When did things start going wrong?'. " +
            "Returns time-ordered events. Use AFTER GetDiagnosis identifies an issue.";

        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

                // Any time ordering of the events comes from the client's result; this code
                // serializes it as received.
                var result = await client.GetIncidentTimelineAsync(gridId, cancellationToken: cancellationToken);

                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object? parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Built incident timeline" : "Failed to build timeline",
            Category = ActionCategory.Navigate,
            Success = result.IsSuccess
        };
    }

    #endregion

    #region Service Detail and Performance

    /// <summary>
    /// Deep-dives into a single service: error rate, latency, top errors, endpoints, dependencies.
    /// Falls back to realtime FacilityDataSource when API returns empty.
    /// </summary>
    [Description("Deep-dives into a single service: error rate, latency, top errors, top endpoints, and dependencies. " +
                 "Use this to answer 'Tell me about [service]', 'How is [service] doing?', " +
                 "or drill into a specific service from GetServiceMap results.")]
    public sealed class GetServiceDetailTool : FallbackToolBase<ServiceNameParameters>
    {
        /// <summary>
        /// The base constructor throws ArgumentNullException on a null context, so this tool fails
        /// at construction, unlike the tools that store the context directly.
        /// </summary>
        public GetServiceDetailTool(ApmToolContext context) : base(context) { }

        public override string Name => "GetServiceDetail";

        public override string Description =>
            "Deep-dives into a single service: error rate, latency, top errors, top endpoints, and dependencies. " +
            "Use this to answer 'Tell me about [service]', 'How is [service] doing?', " +
            "or drill into a specific service from GetServiceMap results.";

        /// <summary>
        /// Used by the base GetActionSummary; on failure it becomes "Failed: Retrieved service
        /// detail".
        /// </summary>
        protected override string ActionDescription => "Retrieved service detail";

        /// <summary>
        /// Has no try/catch of its own, so exceptions reach the base ExecuteAsync, which tries the
        /// realtime fallback before reporting a failure.
        /// </summary>
        protected override async Task<string> ExecuteApiAsync(ServiceNameParameters parameters, CancellationToken cancellationToken)
        {
            var client = Context.GetClient();
            var gridId = Context.GetGridSecondaryId();

            // Adds the requested service name to the log, since this is the only tool here that
            // takes input.
            Context.Logger.LogInformation("[Tool] {ToolName} grid={GridId} service={ServiceName}",
                Name, gridId, parameters.ServiceName);
            Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> service={parameters.ServiceName}");

            // The service name is passed to the client exactly as given; it is not trimmed or
            // checked here.
            var result = await client.GetServiceDetailAsync(gridId, parameters.ServiceName, cancellationToken: cancellationToken);
            // A null client result serializes to the literal "null", which is what IsEmptyResult
            // tests for.
            return JsonSerializer.Serialize(result);
        }

        /// <summary>
        /// Only null, an empty string or the literal "null" count as empty; for example "{}" or an
        /// object with empty lists is returned unchanged and never triggers the fallback.
        /// </summary>
        protected override bool IsEmptyResult(string json) =>
            string.IsNullOrEmpty(json) || json == "null";

        /// <summary>
        /// Called by the base only when the data source exists and reports IsAvailable; any
        /// exception thrown here is caught there, logged as a warning, and treated as no fallback.
        /// </summary>
        protected override object? BuildFallback(
            global::Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource.IFacilityDataSource dataSource,
            ServiceNameParameters parameters)
        {
            // With no matching snapshots the fallback is null: the base then returns the API JSON
            // if the call succeeded, or the failure message if it threw.
            var snapshots = dataSource.GetServiceByName(parameters.ServiceName);
            if (snapshots.Count == 0) return null;
            // The error rate pools every snapshot rather than averaging their rates: snapshots
            // with 3 errors in 100 spans and 1 in 300 give 4/400 = 0.01, not the mean 0.0183. The
            // cast to double keeps the division fractional, and zero total spans yields 0.0
            // instead of dividing by zero. The raw snapshots are included, and source "realtime"
            // marks where the data came from.
            return new
            {
                source = "realtime",
                serviceName = parameters.ServiceName,
                activityCount = snapshots.Count,
                operationCount = snapshots.Sum(i => i.OperationCount),
                errorRate = snapshots.Sum(i => i.TotalSpans) > 0
                    ? (double)snapshots.Sum(i => i.TotalErrors) / snapshots.Sum(i => i.TotalSpans)
                    : 0.0,
                snapshots
            };
        }
    }

    #endregion

    #region Comparison and Change Detection

    /// <summary>
    /// Shows the top 20 slowest endpoints ranked by P99 latency.
    /// </summary>
    [Description("Shows the top 20 slowest endpoints ranked by P99 latency. " +
                 "Use this to answer 'What's slow?', 'Which endpoints are the slowest?', " +
                 "or 'Show me the bottlenecks'.")]
    public sealed class GetSlowestEndpointsTool : ToolBase<EmptyParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetSlowestEndpointsTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetSlowestEndpoints";

        public override string Description =>
            "Shows the top 20 slowest endpoints ranked by P99 latency. " +
            "Use this to answer 'What's slow?', 'Which endpoints are the slowest?', " +
            "or 'Show me the bottlenecks'.";

        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

                // Only the grid id and token are passed; the endpoint count and the ranking come
                // from the client call.
                var result = await client.GetSlowestEndpointsAsync(gridId, cancellationToken: cancellationToken);

                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object? parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Listed slowest endpoints" : "Failed to list endpoints",
            Category = ActionCategory.Navigate,
            Success = result.IsSuccess
        };
    }

    /// <summary>
    /// Detects deployment changes by comparing current spans against a baseline.
    /// </summary>
    [Description("Detects what changed by comparing current spans against a 30-minute baseline: new service versions, new services, " +
                 "new endpoints, new hosts. Use this to answer 'What changed?', 'Was there a deployment?', " +
                 "or 'Did anything change before the errors started?'. Flags changes that correlate with error onset.")]
    public sealed class GetDeploymentCorrelationTool : ToolBase<EmptyParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetDeploymentCorrelationTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetDeploymentCorrelation";

        public override string Description =>
            "Detects what changed by comparing current spans against a 30-minute baseline: new service versions, new services, " +
            "new endpoints, new hosts. Use this to answer 'What changed?', 'Was there a deployment?', " +
            "or 'Did anything change before the errors started?'. Flags changes that correlate with error onset.";

        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

                // The client method is named for deployment changes while the tool is named for
                // correlation, so searches for either name should also try the other.
                var result = await client.GetDeploymentChangesAsync(gridId, cancellationToken: cancellationToken);

                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object? parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Detected deployment changes" : "Failed to detect changes",
            Category = ActionCategory.Navigate,
            Success = result.IsSuccess
        };
    }

    /// <summary>
    /// Compares system performance between two time windows.
    /// </summary>
    [Description("Compares system performance between two time windows (e.g., now vs yesterday). " +
                 "Use this to answer 'How does this compare to yesterday?', 'Is this normal?', " +
                 "or 'What's different about today?'. Flags services with >20% change in latency, error rate, or throughput.")]
    public sealed class GetComparisonTool : ToolBase<EmptyParameters>, IToolWithActionSummary
    {
        private readonly ApmToolContext _context;

        public GetComparisonTool(ApmToolContext context)
        {
            _context = context;
        }

        public override string Name => "GetComparison";

        /// <summary>
        /// No window is passed at the call below, so which two windows are compared is decided by
        /// the client call, not by this tool.
        /// </summary>
        public override string Description =>
            "Compares system performance between two time windows (default: last 15 min vs same window yesterday). " +
            "Use this to answer 'How does this compare to yesterday?', 'Is this normal?', " +
            "or 'What's different about today?'. Flags services with >20% change in latency, error rate, or throughput.";

        public override async Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = _context.GetClient();
                var gridId = _context.GetGridSecondaryId();

                _context.Logger.LogInformation("[Tool] {ToolName} grid={GridId}", Name, gridId);
                Debug.Log($"<color=#00FFFF>[Tool] {Name}</color> grid={gridId}");

                // Same serialize-or-fail flow as the other tools; the >20% flagging is part of the
                // returned data and is not computed here.
                var result = await client.GetComparisonAsync(gridId, cancellationToken: cancellationToken);

                return ToolResult.Success(JsonSerializer.Serialize(result));
            }
            catch (Exception ex)
            {
                return ToolResult.Failure(ex.Message);
            }
        }

        public AssistantAction GetActionSummary(object? parameters, ToolResult result) => new()
        {
            Description = result.IsSuccess ? "Compared time windows" : "Failed to compare",
            Category = ActionCategory.Navigate,
            Success = result.IsSuccess
        };
    }

    #endregion
}
