using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;

namespace IF.APM.Topology
{
    /// <summary>
    /// The span of time a graph covers: a span belongs when it starts in [EffectiveStart,
    /// EffectiveEnd). The effective bounds are the nominal ones clamped into [Start, End].
    /// </summary>
    public sealed class GraphWindow
    {
        public GraphWindow(DateTimeOffset start, DateTimeOffset end, DateTimeOffset effectiveStart, DateTimeOffset effectiveEnd)
        {
            if (end <= start) throw new ArgumentException("A window ends after it starts.", nameof(end));
            Start = start;
            End = end;
            EffectiveStart = effectiveStart < start ? start : effectiveStart > end ? end : effectiveStart;
            EffectiveEnd = effectiveEnd > end ? end : effectiveEnd < EffectiveStart ? EffectiveStart : effectiveEnd;
        }

        /// <summary>A window whose effective bounds are its own.</summary>
        public static GraphWindow Unclamped(DateTimeOffset start, DateTimeOffset end) => new GraphWindow(start, end, start, end);

        public DateTimeOffset Start { get; }
        public DateTimeOffset End { get; }
        public DateTimeOffset EffectiveStart { get; }
        public DateTimeOffset EffectiveEnd { get; }
        public double EffectiveSeconds => (EffectiveEnd - EffectiveStart).TotalSeconds;

        public bool Contains(DateTimeOffset at) => at >= EffectiveStart && at < EffectiveEnd;
    }

    /// <summary>A span's place in scan order: start, then span id, then trace id (ordinal).</summary>
    public sealed class SpanPosition : IComparable<SpanPosition>
    {
        public SpanPosition(DateTimeOffset start, string spanId, string traceId)
        {
            Start = start;
            SpanId = spanId;
            TraceId = traceId;
        }

        public DateTimeOffset Start { get; }
        public string SpanId { get; }
        public string TraceId { get; }

        public int CompareTo(SpanPosition? other)
        {
            if (other is null) return 1;
            var byStart = Start.UtcTicks.CompareTo(other.Start.UtcTicks);
            if (byStart != 0) return byStart;
            var bySpan = string.CompareOrdinal(SpanId, other.SpanId);
            return bySpan != 0 ? bySpan : string.CompareOrdinal(TraceId, other.TraceId);
        }

        public override string ToString() => $"{Start:O}/{SpanId}/{TraceId}";
    }

    /// <summary>A directed caller→callee edge, equal by its two ids.</summary>
    public sealed record GraphEdge(string Caller, string Callee);

    /// <summary>A call that landed on a node other than a service.</summary>
    public sealed record LandedCall(string Caller, ObservedSpanKind Kind, DateTimeOffset At, DateTimeOffset End, bool Failed, bool OkOverFailingHttp);

    /// <summary>How the scan went: spans held, the cap, whether it overflowed (and where), redeliveries.</summary>
    public sealed record ScanReport(int Held, int Cap, bool Overflow, SpanPosition? LastCounted, int Duplicates);

    /// <summary>Whether the spans were sampled; only Unknown is reported today.</summary>
    public enum SamplingState { Unknown }

    /// <summary>Whether the graph holds every span its window offered: complete unless the scan overflowed.</summary>
    public sealed record InputCompleteness(GraphWindow Window, ScanReport Scan, SamplingState Sampling)
    {
        public bool IsComplete => !Scan.Overflow;
    }

    /// <summary>Whose spans the metrics measure: the node's own.</summary>
    public enum MetricsScope { Own }

    /// <summary>Latency and error figures for a node over the window.</summary>
    public sealed class NodeMetrics
    {
        private NodeMetrics(long count, long errorCount, double perSecond, long? p50Ms, long? p95Ms, MetricsScope scope)
        {
            Count = count;
            ErrorCount = errorCount;
            PerSecond = perSecond;
            P50Ms = p50Ms;
            P95Ms = p95Ms;
            Scope = scope;
        }

        public long Count { get; }
        public long ErrorCount { get; }
        public double PerSecond { get; }
        /// <summary>Nearest-rank percentiles of the durations; null with no samples.</summary>
        public long? P50Ms { get; }
        public long? P95Ms { get; }
        public MetricsScope Scope { get; }

        public static NodeMetrics Compute(long[] durationsMs, long errorCount, double windowSeconds, MetricsScope scope)
        {
            if (durationsMs == null) throw new ArgumentNullException(nameof(durationsMs));
            var sorted = durationsMs.OrderBy(d => d).ToArray();
            long? Rank(double p) => sorted.Length == 0 ? null : sorted[Math.Max(0, (int)Math.Ceiling(p * sorted.Length) - 1)];
            return new NodeMetrics(sorted.Length, errorCount, windowSeconds > 0 ? sorted.Length / windowSeconds : 0, Rank(0.5), Rank(0.95), scope);
        }
    }

    /// <summary>One node of the topology.</summary>
    public sealed class GraphNode
    {
        public GraphNode(string id, NodeKind kind, string key, ServiceIdentity? identity, IReadOnlyList<string> instances, string[] aliases, string[] hosts,
            NodeMetrics metrics, IReadOnlyList<ServiceIdentity> formerNames, LandedCall[] calls, DateTimeOffset? lastAt, long okOverFailingHttpCount)
        {
            Id = id;
            Kind = kind;
            Key = key;
            Identity = identity;
            Instances = instances;
            Aliases = aliases;
            Hosts = hosts;
            Metrics = metrics;
            FormerNames = formerNames;
            Calls = calls;
            LastAt = lastAt;
            OkOverFailingHttpCount = okOverFailingHttpCount;
        }

        public string Id { get; }
        public NodeKind Kind { get; }
        public string Key { get; }
        public ServiceIdentity? Identity { get; }
        public IReadOnlyList<string> Instances { get; }
        /// <summary>Dependency keys that answered to this node alone.</summary>
        public IReadOnlyList<string> Aliases { get; }
        /// <summary>Hosts calls to this node dialled.</summary>
        public IReadOnlyList<string> Hosts { get; }
        public NodeMetrics Metrics { get; }
        public IReadOnlyList<ServiceIdentity> FormerNames { get; }
        public IReadOnlyList<LandedCall> Calls { get; }
        public DateTimeOffset? LastAt { get; }
        public long OkOverFailingHttpCount { get; }

        /// <summary>Seen in the telemetry itself: a service that sent spans, or a node calls landed on.</summary>
        public bool IsObserved => LastAt != null || Calls.Count > 0;
    }

    /// <summary>The graph over a window, with when each edge was first received.</summary>
    public sealed class TopologyGraph
    {
        public TopologyGraph(GraphNode[] nodes, GraphEdge[] edges, IReadOnlyDictionary<GraphEdge, DateTimeOffset> received, InputCompleteness completeness)
        {
            Nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
            Edges = edges ?? throw new ArgumentNullException(nameof(edges));
            Received = received ?? throw new ArgumentNullException(nameof(received));
            Completeness = completeness;
        }

        public IReadOnlyList<GraphNode> Nodes { get; }
        public IReadOnlyList<GraphEdge> Edges { get; }
        public IReadOnlyDictionary<GraphEdge, DateTimeOffset> Received { get; }
        public InputCompleteness Completeness { get; }
    }
}
