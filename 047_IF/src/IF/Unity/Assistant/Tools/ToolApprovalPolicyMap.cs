using System;
using System.Collections.Generic;
using System.Linq;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Tools;

namespace IF.Unity.Assistant.Tools
{
    /// <summary>
    /// Which tools ask the user before they run, which act silently, and which may be remembered.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is policy about the assistant's own tools, so it is kept where the tools are. The front
    /// end takes a map of names to policies and renders it.
    /// </para>
    /// <para>
    /// Anything not named here is <see cref="ToolApprovalPolicy.MayTouchTheWorld"/>.
    /// </para>
    /// </remarks>
    public sealed class ToolApprovalPolicyMap
    {
        /// <summary>The policy for a tool this map does not name.</summary>
        public const ToolApprovalPolicy Unknown = ToolApprovalPolicy.MayTouchTheWorld;

        private readonly Dictionary<string, ToolApprovalPolicy> _policies;

        public ToolApprovalPolicyMap()
        {
            _policies = new Dictionary<string, ToolApprovalPolicy>(StringComparer.Ordinal);

            // The loops run in order, so a name listed in two arrays takes the policy of the later
            // loop. MultiplexedWrites runs last and wins over everything.
            foreach (var name in OurReads) _policies[name] = ToolApprovalPolicy.Safe;
            foreach (var name in OurNavigation) _policies[name] = ToolApprovalPolicy.Safe;
            foreach (var name in OnlyLooks) _policies[name] = ToolApprovalPolicy.Safe;
            foreach (var name in ChangesTheWorld) _policies[name] = ToolApprovalPolicy.AlwaysAsk;
            foreach (var name in LeavesTheMachine) _policies[name] = ToolApprovalPolicy.MayTouchTheWorld;
            foreach (var name in WritesFiles) _policies[name] = ToolApprovalPolicy.MayTouchTheWorld;

            // What one of these does is decided entirely by its arguments, so a grant for the tool
            // is not remembered.
            foreach (var name in MultiplexedWrites) _policies[name] = ToolApprovalPolicy.MayTouchTheWorld;
        }

        /// <summary>
        /// Every tool this assistant knows about, with its policy. This is what the front end renders.
        /// </summary>
        public IReadOnlyDictionary<string, ToolApprovalPolicy> Policies => _policies;

        /// <summary>The policy for <paramref name="toolName"/>, or <see cref="Unknown"/>.</summary>
        public ToolApprovalPolicy For(string toolName)
        {
            // Null or blank names take the Unknown policy rather than throwing.
            if (string.IsNullOrWhiteSpace(toolName)) return Unknown;
            return _policies.TryGetValue(toolName, out var policy) ? policy : Unknown;
        }

        /// <summary>Whether a grant for <paramref name="toolName"/> may be remembered.</summary>
        public bool MayRemember(string toolName)
        {
            // Only AlwaysAsk grants are remembered. Safe never asks, so there is nothing to
            // remember. MayTouchTheWorld, including unnamed tools, asks every time.
            return For(toolName) == ToolApprovalPolicy.AlwaysAsk;
        }

        /// <summary>The whole map, copied, in the shape <c>IApprovalState.Reconcile</c> expects.</summary>
        public Dictionary<string, ToolApprovalPolicy> ToOverrides()
        {
            // A copy, so the receiver can change it without altering this map.
            return new Dictionary<string, ToolApprovalPolicy>(_policies, StringComparer.Ordinal);
        }

        /// <remarks>
        /// Our own reads. Strictly read-only: they change nothing remote or local. The networked ones
        /// (<c>WebFetch</c>, <c>WebSearch</c>) are deliberately not here.
        /// </remarks>
        private static readonly string[] OurReads =
        {
            "GetAlertSummary", "GetComparison", "GetDashboard", "GetDeploymentCorrelation",
            "GetDiagnosis", "GetGridInfo", "GetIncidentTimeline", "GetLog", "GetLogFilterFacets",
            "GetLogs", "GetObservatoryHistory", "GetObservatorySummary", "GetPreferences",
            "GetPressurePoints", "GetRangeData", "GetServiceDetail", "GetServiceInstances",
            "GetServiceMap", "GetSlowestEndpoints", "GetSpanDetails", "GetSystemHealth",
            "GetTrace", "GetTraceErrors", "GetTraceFilterFacets", "GetTraceLogs",
            "GetTraceSpanEvents", "GetTraceSpanTags", "GetTraceSpans", "GetTraceStackTraces",
            "GetTraces", "GetTrendAnalysis"
        };

        /// <remarks>
        /// Navigation inside the client. They open an instance error or a service in this application;
        /// they send nothing out and change nothing.
        /// </remarks>
        private static readonly string[] OurNavigation =
        {
            "GoToService", "OpenInstanceError"
        };

        /// <remarks>
        /// Other tools that ask nothing.
        /// </remarks>
        private static readonly string[] OnlyLooks =
        {
            "FocusConversation", "Glob", "Grep", "ListTrains", "OpenConversation",
            "GetCurrentTime", "Read", "ShowNotification", "SummarizeTrain", "SurfaceInline",
            "Voice"
        };

        /// <remarks>
        /// Things this assistant owns that act on the machine it is running on.
        /// </remarks>
        private static readonly string[] ChangesTheWorld =
        {
            "ClearServiceGraph",
            "MakeShoebox",
            "RequestReplay",
            "RunShoebox",
            "CloseTrain",
            "Register"
        };

        /// <summary>
        /// SetPreference is listed here because which setting it changes comes only from its
        /// arguments.
        /// </summary>
        private static readonly string[] MultiplexedWrites =
        {
            "Memory", "SetPreference", "Workspace"
        };

        /// <summary>
        /// Tools that write files.
        /// </summary>
        private static readonly string[] WritesFiles =
        {
            "Edit", "Feedback", "Write", "SpawnTrain"
        };

        /// <summary>
        /// These send data off the machine and are never remembered.
        /// </summary>
        private static readonly string[] LeavesTheMachine =
        {
            "ShareShoebox", "WebFetch", "WebPost", "WebSearch"
        };

        /// <summary>Our reads together with our navigation.</summary>
        public static IReadOnlyList<string> ReadsThatAreOurs { get; } =
            Array.AsReadOnly(OurReads.Concat(OurNavigation).ToArray());

        /// <summary>Our reads alone.</summary>
        public static IReadOnlyList<string> ReadsOnly { get; } =
            Array.AsReadOnly(OurReads.ToArray());
    }
}
