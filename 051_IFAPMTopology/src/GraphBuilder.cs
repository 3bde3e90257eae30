using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IF.APM.Identity;
using IF.APM.Identity.Keys;

namespace IF.APM.Topology
{
    /// <summary>
    /// Folds span observations into a topology graph over a window.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Edges are directional: caller to callee. A dependency's node is the service that
    /// answered the call, else the service named by the span's declared peer, else the
    /// service the host resolves to, else a node of its own keyed by the dependency.
    /// A messaging span stands for its destination node.
    /// </para>
    /// <para>
    /// Spans arrive one at a time in scan order: span start time, then span id, then trace id.
    /// Spans past the cap are not absorbed; the scan report the graph carries says so. A
    /// redelivered span is counted once.
    /// </para>
    /// </remarks>
    public sealed class GraphBuilder
    {
        /// <summary>Spans absorbed before the graph declares itself incomplete.</summary>
        public const int DefaultMaxSpans = 50000;

        /// <summary>The service name used for spans that carry none.</summary>
        public const string UnknownService = "unknown";

        private readonly string _gridId;
        private readonly IdentityResolver _resolver;
        private readonly int _maxSpans;
        private SpanPosition? _last;
        private SpanPosition? _lastCounted;
        private int _duplicates;
        private bool _overflow;

        public GraphBuilder(
            GridId grid,
            IdentityResolver? resolver,
            GraphWindow window,
            int maxSpans = DefaultMaxSpans)
            : this(Key(grid), resolver, window, maxSpans, true)
        {
        }

        [Obsolete("Pass the grid as a GridId, whose string is canonical (Analytics #4837).")]
        public GraphBuilder(
            string gridId,
            IdentityResolver? resolver,
            GraphWindow window,
            int maxSpans = DefaultMaxSpans)
            : this(gridId, resolver, window, maxSpans, false)
        {
        }

        private readonly Dictionary<string, NodeState> _instances = new(StringComparer.Ordinal);
        private readonly Dictionary<SpanRef, DateTimeOffset> _held = [];
        private readonly Dictionary<SpanRef, string> _spanNode = [];
        private readonly Dictionary<SpanRef, Answer> _answeredBy = [];
        private readonly Dictionary<SpanRef, DateTimeOffset> _received = [];
        private readonly Dictionary<SpanRef, SpanObservation> _unanswered = [];
        private readonly List<ChildLink> _children = [];
        private readonly List<DependencyCall> _calls = [];

        private GraphBuilder(string gridId, IdentityResolver? resolver, GraphWindow window, int maxSpans, bool typed)
        {
            if (string.IsNullOrWhiteSpace(gridId))
            {
                throw new ArgumentException("A grid id is required.", nameof(gridId));
            }
            _gridId = gridId;
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            Window = window ?? throw new ArgumentNullException(nameof(window));
            if (maxSpans < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxSpans), maxSpans, "The cap must be at least one.");
            }
            _maxSpans = maxSpans;
        }

        public GraphWindow Window { get; private set; }

        private static string Key(GridId grid)
        {
            if (!grid.IsDefined)
            {
                throw new ArgumentException("A grid id is required (default(GridId) names no grid).", nameof(grid));
            }
            return grid.ToString();
        }

        /// <summary>Spans currently held; overflow excluded, duplicates counted once.</summary>
        public int HeldSpans => _held.Count;

        /// <summary>
        /// Absorbs one span.
        /// </summary>
        /// <remarks>
        /// Returns whether the span was absorbed. A false return means the cap was reached
        /// (see <see cref="ScanReport"/>).
        /// </remarks>
        public bool Add(SpanObservation span) => Add(span, null);

        /// <summary>
        /// Absorbs one span together with when it was received. A time that precedes the
        /// span's start reads as the start.
        /// </summary>
        public bool Add(SpanObservation span, DateTimeOffset receivedAt) => Add(span, (DateTimeOffset?)receivedAt);

        private bool Add(SpanObservation span, DateTimeOffset? receivedAt)
        {
            if (span == null)
            {
                throw new ArgumentNullException(nameof(span));
            }
            if (!Window.Contains(span.StartTime))
            {
                throw new ArgumentOutOfRangeException(nameof(span), span.StartTime, "The span starts outside the graph window.");
            }

            var position = new SpanPosition(span.StartTime, span.SpanId, span.TraceId);
            // Scan order is enforced even for spans that end up rejected, so a caller cannot slip
            // an out-of-order span in after overflow; only an actual regression throws, equal
            // positions pass.
            if (_last != null && position.CompareTo(_last) < 0)
            {
                throw new ArgumentException($"Spans must arrive in scan order; {position} came after {_last}.", nameof(span));
            }
            _last = position;

            // Once overflow is set, every later span is refused until Slide clears the flag, even
            // if it would have been a duplicate of a held span.
            if (_overflow)
            {
                return false;
            }

            var key = new SpanRef(span.TraceId, span.SpanId);
            // The duplicate check runs before the cap check, so a redelivery of a held span is
            // still accepted when the graph is full and never trips overflow.
            if (_held.ContainsKey(key))
            {
                // A redelivery of a span already seen: a second copy is not a second
                // observation, and does not replace where the first copy was filed.
                _duplicates += 1;
                return true;
            }

            // The cap is reached on the span after the last one held: with a cap of 3, three spans
            // are absorbed and the fourth sets overflow and returns false.
            if (_held.Count == _maxSpans)
            {
                _overflow = true;
                return false;
            }

            var time = span.StartTime;
            _held.Add(key, time);
            if (receivedAt is { } published)
            {
                // A received time earlier than the start is clamped to the start, so a span
                // started at 10:00:05 and received at 10:00:02 is recorded as received at
                // 10:00:05.
                _received.Add(key, published < time ? time : published);
            }
            // Only absorbed spans move this marker, so after overflow it names the last span the
            // graph actually holds, which the scan report carries.
            _lastCounted = position;
            // The resolver learns from every absorbed span, including those of unknown kind that
            // get no node below.
            _resolver.Learn(_gridId, span);

            // An unset kind has no derivable node.
            if (span.Kind == ObservedSpanKind.Unknown)
            {
                return true;
            }

            var identity = NodeIds.IdentityOf(_resolver, span);
            var service = EnsureService(_instances, identity.ForService());
            // The service node is created before any dependency handling, so each absorbed span of
            // known kind adds exactly one latency and error sample to its own service.
            _instances[service].Count(span, identity.Instance);
            _spanNode[key] = service;

            // A server span answers a call; every other kind may name a dependency.
            var messaging = false;
            if (span.Kind != ObservedSpanKind.Server)
            {
                var dependencyKey = DependencyKeyResolver.ForDependency(span.Attributes);
                if (dependencyKey != null)
                {
                    // A span counts as messaging only when it also carries a messaging key; such
                    // calls drop declared peer and host, because their node is the destination.
                    messaging = DependencyKeyResolver.ForMessaging(span.Attributes) != null;
                    _calls.Add(new DependencyCall(
                      service,
                      key,
                      time,
                      span.EndTime,
                      SpanStages.Of(span) == SpanStage.Delivery,
                      SpanErrors.IsOkOverFailingHttp(span),
                      span.Kind,
                      dependencyKey,
                      messaging,
                      messaging ? null : DependencyKeyResolver.DeclaredPeerService(span.Attributes),
                      messaging ? null : DependencyKeyResolver.HostKey(span.Attributes)));

                    // A client call addressed by host waits for its answer, so the resolver can
                    // learn which service the host stands for.
                    if (span.Kind == ObservedSpanKind.Client && !messaging && _calls[_calls.Count - 1].HostKey != null)
                    {
                        // Only the latest span with this key is kept waiting; the entry is removed
                        // when its server answer arrives or when the window slides past its start.
                        _unanswered[key] = span;
                    }
                }
            }

            if (span.ParentSpanId != null)
            {
                var parent = new SpanRef(span.TraceId, span.ParentSpanId);

                // A consumer of a messaging destination is carried by the queue, not called
                // by its parent directly.
                var queue = messaging && span.Kind == ObservedSpanKind.Consumer;
                _children.Add(new ChildLink(parent, key, service, time, queue));
                // The first server span under a parent is the one that names the callee; later
                // server children of the same parent do not replace it.
                if (span.Kind == ObservedSpanKind.Server && !_answeredBy.ContainsKey(parent))
                {
                    _answeredBy.Add(parent, new Answer(service, key, time));
                }
                // This runs for every server child, so a client span is taught to the resolver at
                // most once, since it leaves the waiting set on the first answer.
                if (span.Kind == ObservedSpanKind.Server && _unanswered.TryGetValue(parent, out var waiting))
                {
                    _unanswered.Remove(parent);
                    _resolver.Learn(_gridId, waiting, span);
                }
            }

            return true;
        }

        /// <summary>
        /// Slides the window forward: spans and edges that started before the new window drop
        /// out. Neither bound may move backward. Returns how many spans were dropped.
        /// </summary>
        public int Slide(GraphWindow window)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }
            // Both bounds are checked: a window whose start moves forward while its end moves back
            // is rejected, as is one that moves only its start backward.
            if (window.EffectiveStart < Window.EffectiveStart || window.EffectiveEnd < Window.EffectiveEnd)
            {
                throw new ArgumentException("A window only slides forward.", nameof(window));
            }

            var cutoff = window.EffectiveStart;
            Window = window;

            // Sliding clears overflow, the duplicate count and the last-counted marker, so the
            // scan report after a slide covers only spans absorbed since then, while the held
            // count still includes older survivors.
            _overflow = false;
            _lastCounted = null;
            _duplicates = 0;

            // The dropped count is taken from held spans only; answers, waiting calls, child
            // links, calls and node samples are pruned separately by their own start times against
            // the same cutoff.
            var dropping = _held.Where(p => p.Value < cutoff).Select(p => p.Key).ToList();
            foreach (var key in dropping)
            {
                _held.Remove(key);
                _spanNode.Remove(key);
                _received.Remove(key);
            }
            foreach (var key in _answeredBy.Where(p => p.Value.At < cutoff).Select(p => p.Key).ToList())
            {
                _answeredBy.Remove(key);
            }
            foreach (var key in _unanswered.Where(p => p.Value.StartTime < cutoff).Select(p => p.Key).ToList())
            {
                _unanswered.Remove(key);
            }
            // Child links and calls are pruned by their own start, so a link whose parent span was
            // dropped can survive; its edge is then skipped in Build because the parent has no
            // node.
            _children.RemoveAll(c => c.At < cutoff);
            _calls.RemoveAll(c => c.At < cutoff);
            foreach (var instance in _instances.Values)
            {
                instance.Forget(cutoff);
            }
            // Nodes left with no samples are removed so a service that stopped reporting
            // disappears from later graphs.
            foreach (var id in _instances.Values.Where(n => n.IsEmpty).Select(n => n.Id).ToList())
            {
                _instances.Remove(id);
            }
            return dropping.Count;
        }

        /// <summary>Builds the graph over the window as seen so far.</summary>
        public TopologyGraph Build(SamplingState sampling)
        {
            // A grid id that does not parse gets no renames.
            var renames = GridId.TryParse(_gridId, out var gridIdValue) ? _resolver.Renames(gridIdValue) : RenameMap.Empty;

            // A rename folds the retired service's state into the survivor's.
            var nodes = new Dictionary<string, NodeState>(StringComparer.Ordinal);
            foreach (var part in _instances.Values)
            {
                var id = renames.CanonicalNodeId(part.Id);
                // A node that keeps its id and is not yet present is reused as is; any other node
                // is copied into a merged node, so a retired name and its survivor end up in one
                // node of kind Service.
                if (string.Equals(id, part.Id, StringComparison.Ordinal) && !nodes.ContainsKey(id))
                {
                    nodes.Add(id, part);
                    continue;
                }
                // Only service nodes live in this map at this point, so the identity is assumed
                // present here.
                var identity = renames.Canonical(part.Identity!);
                nodes[id] = nodes.TryGetValue(id, out var earlier)
                  ? NodeState.Merge(id, identity, earlier, part)
                  : NodeState.Merge(id, identity, part);
            }
            var edges = new HashSet<GraphEdge>();
            var received = new Dictionary<GraphEdge, DateTimeOffset>();
            var aliases = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            var hosts = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            var landed = new Dictionary<string, List<(DependencyCall Span, string Caller)>>(StringComparer.Ordinal);
            var callees = new string?[_calls.Count];
            var answersByKey = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var resolvedHosts = new Dictionary<string, ServiceIdentity?>(StringComparer.Ordinal);

            // The first pass finds callees from answers, declared peers and hosts; the second pass
            // needs all of them first to learn which dependency keys map to exactly one node.
            for (var index = 0; index < _calls.Count; index++)
            {
                var part = _calls[index];
                if (part.IsDestination)
                {
                    callees[index] = EnsureNode(nodes, NodeIds.ForDestination(part.DependencyKey), NodeKind.BrokerDestination, part.DependencyKey);
                }
                else
                {
                    // The answering span names the callee; else the declared peer; else the
                    // service the host resolves to.
                    string? answered = null;
                    // The answering span outranks the declared peer, and the peer outranks host
                    // resolution; a host that does not resolve leaves the callee for the second
                    // pass.
                    if (part.Kind == ObservedSpanKind.Client && _answeredBy.TryGetValue(part.Span, out var answer))
                    {
                        answered = renames.CanonicalNodeId(answer.Node);
                    }
                    else if (part.DeclaredPeer != null)
                    {
                        answered = EnsureService(nodes, renames.Canonical(new ServiceIdentity(part.DeclaredPeer, null, null)));
                    }
                    else if (part.HostKey != null)
                    {
                        var identity = ResolveHost(part.HostKey, resolvedHosts);
                        if (identity != null)
                        {
                            answered = EnsureService(nodes, renames.Canonical(identity));
                        }
                    }
                    if (answered != null)
                    {
                        callees[index] = answered;
                        if (!answersByKey.TryGetValue(part.DependencyKey, out var answers))
                        {
                            answers = new HashSet<string>(StringComparer.Ordinal);
                            answersByKey.Add(part.DependencyKey, answers);
                        }
                        answers.Add(answered);
                    }
                }
            }

            // A dependency key that names exactly one answering node is that node's alias.
            foreach (var pair in answersByKey.Where(p => p.Value.Count == 1))
            {
                AddTo(aliases, pair.Value.First(), pair.Key);
            }

            // Every call yields an edge unless its callee equals its caller, since AddEdge skips
            // self-calls.
            for (var index = 0; index < _calls.Count; index++)
            {
                var part = _calls[index];
                var callee = callees[index];
                if (callee == null)
                {
                    // No answer named the peer: align with the one node its key answered to,
                    // or stand alone.
                    callee = answersByKey.TryGetValue(part.DependencyKey, out var answers) && answers.Count == 1
                      ? answers.First()
                      : EnsureNode(nodes, NodeIds.ForDependency(part.DependencyKey), NodeKind.Client, part.DependencyKey);
                }

                var seen = ReceivedOf(part.Span);
                // An answered client call counts as received only once both it and its answer were
                // received; if either receive time is unknown the edge gets no time from this
                // call.
                if (part.Kind == ObservedSpanKind.Client && !part.IsDestination && _answeredBy.TryGetValue(part.Span, out var answer))
                {
                    seen = Later(seen, ReceivedOf(answer.Span));
                }
                var caller = renames.CanonicalNodeId(part.Caller);
                AddEdge(edges, received, caller, callee, seen);
                if (part.HostKey != null)
                {
                    AddTo(hosts, callee, part.HostKey);
                }

                // Calls landing on a node other than a service are listed on that node.
                if (nodes.TryGetValue(callee, out var target) && target.Kind != NodeKind.Service)
                {
                    if (!landed.TryGetValue(callee, out var list))
                    {
                        list = new List<(DependencyCall, string)>();
                        landed.Add(callee, list);
                    }
                    list.Add((part, caller));
                }
            }

            // A child not carried by a queue is called by its parent's service.
            foreach (var link in _children)
            {
                // Children whose parent span was never absorbed, or has been dropped, add no edge.
                if (!link.CarriedByQueue && _spanNode.TryGetValue(link.Parent, out var caller))
                {
                    // Both ends are renamed here as well, so an edge between a retired name and
                    // its survivor becomes a self-call and is dropped.
                    AddEdge(edges, received, renames.CanonicalNodeId(caller), renames.CanonicalNodeId(link.Node), Later(ReceivedOf(link.Self), ReceivedOf(link.Parent)));
                }
            }

            // Nodes and edges are sorted by ordinal id so the same input always yields the same
            // graph order.
            var windowSeconds = Window.EffectiveSeconds;
            var nodeList = nodes.Values
            .OrderBy(n => n.Id, StringComparer.Ordinal)
            .Select(n => {
                var spans = aliases.TryGetValue(n.Id, out var set) ? set.ToArray() : Array.Empty<string>();
                var known = hosts.TryGetValue(n.Id, out var mirror) ? mirror.ToArray() : Array.Empty<string>();
                var measured = n.Metrics(windowSeconds);
                var formerNames = n.Identity != null
                  ? renames.FormerNames(n.Identity)
                  : (IReadOnlyList<ServiceIdentity>)Array.Empty<ServiceIdentity>();
                var calls = landed.TryGetValue(n.Id, out var hearings)
                  ? GraphBuilder.Landed(hearings)
                  : Array.Empty<LandedCall>();
                return new GraphNode(
                n.Id,
                n.Kind,
                n.Key,
                n.Identity,
                n.Instances,
                spans,
                known,
                measured,
                formerNames,
                calls,
                n.Kind == NodeKind.Service ? n.LastAt : (DateTimeOffset?)null,
                n.Kind == NodeKind.Service
                  ? n.OkOverFailingHttpCount
                  : landed.TryGetValue(n.Id, out var counted) ? counted.LongCount(c => c.Span.OkOverFailingHttp) : 0);
            }).ToArray();
            var edgeList = edges.OrderBy(e => e.Caller, StringComparer.Ordinal).ThenBy(e => e.Callee, StringComparer.Ordinal);
            // The last-counted span is reported only when the cap was hit, marking where the scan
            // stopped.
            var scan = new ScanReport(_held.Count, _maxSpans, _overflow, _overflow ? _lastCounted : null, _duplicates);
            return new TopologyGraph(
                nodeList,
                edgeList.ToArray(),
                new ReadOnlyDictionary<GraphEdge, DateTimeOffset>(received),
                new InputCompleteness(Window, scan, sampling));
        }

        /// <summary>
        /// The calls that landed on one node, ordered by start time, caller, trace id and span id.
        /// </summary>
        private static LandedCall[] Landed(List<(DependencyCall Span, string Caller)> calls) =>
            calls.OrderBy(c => c.Span.At)
              .ThenBy(c => c.Caller, StringComparer.Ordinal)
              .ThenBy(c => c.Span.Span.TraceId, StringComparer.Ordinal)
              .ThenBy(c => c.Span.Span.SpanId, StringComparer.Ordinal)
              .Select(c => new LandedCall(c.Caller, c.Span.Kind, c.Span.At, c.Span.End, c.Span.Failed, c.Span.OkOverFailingHttp))
              .ToArray();

        /// <summary>
        /// Each host is resolved once per build, and failures are cached as null so they are not
        /// retried within the same build.
        /// </summary>
        private ServiceIdentity? ResolveHost(string hostKey, Dictionary<string, ServiceIdentity?> cache)
        {
            if (cache.TryGetValue(hostKey, out var cached))
            {
                return cached;
            }

            // The host is resolved as of the window's end.
            var resolution = _resolver.Resolve(_gridId, new PeerKey(PeerKeyKind.Host, hostKey), Window.EffectiveEnd);
            // Any outcome other than Resolved is treated as no identity, and the result is reduced
            // to its service identity.
            var identity = resolution.Kind == ResolutionKind.Resolved ? resolution.Identity!.ForService() : null;
            cache.Add(hostKey, identity);
            return identity;
        }

        /// <summary>
        /// The identity is reduced to its service form before keying, so two instances of one
        /// service share a node.
        /// </summary>
        private static string EnsureService(Dictionary<string, NodeState> nodes, ServiceIdentity identity)
        {
            var stripped = identity.ForService();
            var id = NodeIds.ForService(stripped);
            if (!nodes.ContainsKey(id))
            {
                nodes.Add(id, new NodeState(id, NodeKind.Service, stripped.ToCanonicalString(), stripped));
            }
            return id;
        }

        private static string EnsureNode(Dictionary<string, NodeState> nodes, string id, NodeKind kind, string key)
        {
            if (!nodes.ContainsKey(id))
            {
                nodes.Add(id, new NodeState(id, kind, key, null));
            }
            return id;
        }

        private static void AddTo(Dictionary<string, SortedSet<string>> sets, string nodeId, string value)
        {
            if (!sets.TryGetValue(nodeId, out var set))
            {
                set = new SortedSet<string>(StringComparer.Ordinal);
                sets.Add(nodeId, set);
            }
            set.Add(value);
        }

        /// <summary>
        /// Adds an edge and keeps its earliest sighting.
        /// </summary>
        private static void AddEdge(HashSet<GraphEdge> edges, Dictionary<GraphEdge, DateTimeOffset> received, string caller, string callee, DateTimeOffset? seen)
        {
            // This also catches a call whose callee resolves to its own caller, for example a
            // dependency answered by the same service.
            if (string.Equals(caller, callee, StringComparison.Ordinal))
            {
                // A node calling itself is not a dependency.
                return;
            }
            var edge = new GraphEdge(caller, callee);
            edges.Add(edge);
            // When several sightings land on one edge, the earliest receive time wins, and
            // sightings with no known time never set or change it.
            if (seen != null && (!received.TryGetValue(edge, out var at) || seen.Value < at))
            {
                received[edge] = seen.Value;
            }
        }

        private DateTimeOffset? ReceivedOf(SpanRef span) =>
          _received.TryGetValue(span, out var received) ? received : (DateTimeOffset?)null;

        /// <summary>The later of two instants; none unless both are known.</summary>
        private static DateTimeOffset? Later(DateTimeOffset? first, DateTimeOffset? second)
        {
            if (first != null && second != null)
            {
                return first.Value > second.Value ? first : second;
            }
            return null;
        }

        private readonly struct SpanRef(string? traceId, string? spanId) : IEquatable<SpanRef>
        {
            public string? TraceId { get; } = traceId;
            public string? SpanId { get; } = spanId;

            public bool Equals(SpanRef other) => string.Equals(TraceId, other.TraceId, StringComparison.Ordinal) && string.Equals(SpanId, other.SpanId, StringComparison.Ordinal);
            public override bool Equals(object? obj) => obj is SpanRef other && Equals(other);
            /// <summary>
            /// The hash mixes both ids so that two spans with the same span id in different traces
            /// fall into different buckets; equality is ordinal on both parts.
            /// </summary>
            public override int GetHashCode() => ((StringComparer.Ordinal.GetHashCode(TraceId) * 397) ^ (StringComparer.Ordinal.GetHashCode(SpanId)));
        }

        private readonly struct Answer(string node, SpanRef span, DateTimeOffset at)
        {
            public string Node { get; } = node;
            public SpanRef Span { get; } = span;
            public DateTimeOffset At { get; } = at;
        }

        private sealed class ChildLink(SpanRef parent, SpanRef self, string node, DateTimeOffset at, bool carriedByQueue)
        {
            public SpanRef Parent { get; } = parent;
            public SpanRef Self { get; } = self;
            public string Node { get; } = node;
            public DateTimeOffset At { get; } = at;
            public bool CarriedByQueue { get; } = carriedByQueue;
        }

        private sealed class DependencyCall(string caller, SpanRef span, DateTimeOffset at, DateTimeOffset end, bool failed, bool okOverFailingHttp, ObservedSpanKind kind, string dependencyKey, bool isDestination, string? declaredPeer, string? hostKey)
        {
            public string Caller { get; } = caller;
            public SpanRef Span { get; } = span;
            public DateTimeOffset At { get; } = at;
            public DateTimeOffset End { get; } = end;
            public bool Failed { get; } = failed;
            public bool OkOverFailingHttp { get; } = okOverFailingHttp;
            public ObservedSpanKind Kind { get; } = kind;
            public string DependencyKey { get; } = dependencyKey;
            /// <summary>A messaging destination: its node is the destination itself.</summary>
            public bool IsDestination { get; } = isDestination;
            /// <summary>The peer service the span names, if any.</summary>
            public string? DeclaredPeer { get; } = declaredPeer;
            /// <summary>The host the span names, if any.</summary>
            public string? HostKey { get; } = hostKey;
        }

        private sealed class NodeState(string id, NodeKind kind, string key, ServiceIdentity? identity)
        {
            public string Id { get; } = id;
            public NodeKind Kind { get; } = kind;
            public string Key { get; } = key;
            public ServiceIdentity? Identity { get; } = identity;
            public bool IsEmpty => _samples.Count == 0;
            public DateTimeOffset? LastAt => _samples.Count == 0 ? null : _samples.Max(s => s.At);

            /// <summary>Spans marked as OK over a failing HTTP status.</summary>
            public long OkOverFailingHttpCount => _samples.Count(s => s.OkOverFailingHttp);

            /// <summary>
            /// The merged node always takes kind Service and the canonical identity, whatever the
            /// parts were, and the parts themselves are left unchanged.
            /// </summary>
            public static NodeState Merge(string id, ServiceIdentity identity, params NodeState[] parts)
            {
                var merged = new NodeState(id, NodeKind.Service, identity.ToCanonicalString(), identity);
                foreach (var part in parts)
                {
                    merged._samples.AddRange(part._samples);
                }
                return merged;
            }

            private readonly struct Sample(DateTimeOffset at, long durationMs, bool isError, bool okOverFailingHttp, string? instance)
            {
                public DateTimeOffset At { get; } = at;
                public long DurationMs { get; } = durationMs;
                public bool IsError { get; } = isError;
                public bool OkOverFailingHttp { get; } = okOverFailingHttp;
                public string? Instance { get; } = instance;
            }

            private readonly List<Sample> _samples = [];

            /// <summary>
            /// Instances that reported for this service within the window, in ordinal order.
            /// </summary>
            public IReadOnlyList<string> Instances =>
              _samples.Where(s => s.Instance != null).Select(s => s.Instance!).Distinct(StringComparer.Ordinal).OrderBy(i => i, StringComparer.Ordinal).ToArray();

            /// <summary>
            /// The duration is truncated to whole milliseconds: a span of 1.9 ms records 1, and a
            /// span whose end precedes its start records a negative value.
            /// </summary>
            public void Count(SpanObservation span, string? instance) => _samples.Add(new Sample(span.StartTime, (span.EndTime - span.StartTime).Ticks / TimeSpan.TicksPerMillisecond, SpanErrors.IsFailed(span), SpanErrors.IsOkOverFailingHttp(span), instance));

            public void Forget(DateTimeOffset cutoff) => _samples.RemoveAll(s => s.At < cutoff);

            /// <summary>
            /// The error count and durations cover only samples still in the window, while the rate
            /// divides by the full window length in seconds.
            /// </summary>
            public NodeMetrics Metrics(double windowSeconds) => NodeMetrics.Compute([.. _samples.Select(s => s.DurationMs)], _samples.LongCount(s => s.IsError), windowSeconds, MetricsScope.Own);
        }
    }
}
