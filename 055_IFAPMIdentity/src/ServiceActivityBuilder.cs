using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity.Keys;

namespace IF.APM.Identity
{
    /// <summary>
    /// Folds trace spans into per-service activity: when each service was seen, the addresses it
    /// answered on, and the services and destinations it calls or is called by. A span whose parent
    /// has not arrived yet is held until the parent arrives or the span falls outside the link horizon.
    /// </summary>
    public sealed class ServiceActivityBuilder
    {
        /// <summary>The link horizon used when none is given.</summary>
        public static readonly TimeSpan DefaultLinkHorizon = TimeSpan.FromMinutes(5);
        /// <summary>No horizon: held spans are never trimmed.</summary>
        public static readonly TimeSpan KeepEveryLink = TimeSpan.MaxValue;

        private readonly IdentityResolver _resolver;
        private readonly GridId _grid;
        /// <summary>How far a held span may lie in time from the latest position and still be
        /// linked; a span beyond it can no longer become a parent or a child and is dropped.</summary>
        private readonly TimeSpan _horizon;
        private readonly Dictionary<ServiceIdentity, Seen> _services = new Dictionary<ServiceIdentity, Seen>();
        private readonly Dictionary<(string TraceId, string SpanId), Held> _held = new Dictionary<(string, string), Held>();
        private readonly Dictionary<(string TraceId, string Parent), List<Held>> _waiting = new Dictionary<(string, string), List<Held>>();
        private readonly Dictionary<(ServiceIdentity Parent, ServiceIdentity Child), DateTimeOffset> _links = new Dictionary<(ServiceIdentity, ServiceIdentity), DateTimeOffset>();
        private readonly Dictionary<Call, Usage> _calls = new Dictionary<Call, Usage>();
        private DateTimeOffset? _sweptAt;

        public ServiceActivityBuilder(IdentityResolver resolver, GridId grid, TimeSpan? linkHorizon = null)
        {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            if (!grid.IsDefined)
                throw new ArgumentException("A grid id is required (default(GridId) names no grid).", nameof(grid));
            _grid = grid;
            _horizon = linkHorizon ?? DefaultLinkHorizon;
            // A horizon of zero or less is rejected; TimeSpan.MaxValue switches trimming off
            // entirely.
            if (_horizon <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(linkHorizon), linkHorizon, "The horizon must be positive.");
        }

        /// <summary>How many spans are currently held, including those waiting for their parent.</summary>
        public int HeldSpans => _held.Count;

        /// <summary>Fold one span. False for an internal or replayed span, or one that names no service.</summary>
        public bool Add(SpanObservation span)
        {
            if (span == null) throw new ArgumentNullException(nameof(span));
            if (span.Kind == ObservedSpanKind.Internal || IsReplay(span)) return false;
            var service = _resolver.Describe(span);
            if (service == null) return false;
            var own = service.ForService();

            if (!_services.TryGetValue(own, out var seen))
            {
                seen = new Seen(span.StartTime, span.EndTime);
                _services.Add(own, seen);
            }
            seen.Widen(span.StartTime, span.EndTime);
            if (span.Kind == ObservedSpanKind.Server)
            {
                var address = Keys.DependencyKeyResolver
                    .NormalizeHost(Text.Get(span.Attributes, "server.address"));
                if (address != null) seen.AddAddress(address);
            }

            var id = (span.TraceId, span.SpanId);
            // A duplicate span still widens the service's seen time and addresses above, but is
            // not linked or counted again; the first copy stays held.
            if (_held.ContainsKey(id)) return true;

            // The call this span makes, if it makes one.
            bool carried = false;
            Usage usage = null;
            if (span.Kind != ObservedSpanKind.Server)
            {
                var destination = Keys.DependencyKeyResolver.ForDependency(span.Attributes);
                if (destination != null)
                {
                    var messaging = Keys.DependencyKeyResolver.ForMessaging(span.Attributes) != null;
                    var call = new Call(own, destination, messaging,
                        isConsumer: span.Kind == ObservedSpanKind.Consumer,
                        declaredPeer: messaging ? null : Keys.DependencyKeyResolver.DeclaredPeerService(span.Attributes),
                        host: messaging ? null : Keys.DependencyKeyResolver.HostKey(span.Attributes));
                    if (!_calls.TryGetValue(call, out var usage2)) _calls.Add(call, usage2 = new Usage());
                    // Every non-server span with a destination is counted, whether or not it is
                    // later answered.
                    usage2.Count(span.EndTime);
                    // A consumer of a messaging destination is carried by the queue, not by the span that sent the message.
                    carried = messaging && span.Kind == ObservedSpanKind.Consumer;
                    // Only a non-messaging client call can be answered by a server span.
                    if (span.Kind == ObservedSpanKind.Client && !messaging) usage = usage2;
                }
            }

            var mine = new Held(own, span.Kind == ObservedSpanKind.Server, carried, usage, span.StartTime, span.EndTime,
                usage == null ? null : Keys.DependencyKeyResolver.HostKey(span.Attributes));
            _held[id] = mine;

            if (span.ParentSpanId != null)
            {
                var parentId = (span.TraceId, span.ParentSpanId);
                // A parent that arrived first links at once; otherwise the child waits under the
                // parent's key until that span is added.
                if (_held.TryGetValue(parentId, out var parent)) Link(parent, mine);
                else
                {
                    if (!_waiting.TryGetValue(parentId, out var waiting)) _waiting.Add(parentId, waiting = new List<Held>());
                    waiting.Add(mine);
                }
            }

            // Resolve anyone who was waiting for me.
            if (_waiting.TryGetValue(id, out var children))
            {
                // Children waiting for this span link now, so order of arrival does not change the
                // result.
                foreach (var child in children) Link(mine, child);
                _waiting.Remove(id);
            }

            // Spans are positioned by their start time; out-of-order starts may trim spans still
            // expected by a late child.
            Trim(span.StartTime);
            return true;
        }

        /// <summary>The activity of every service seen so far, with renamed identities merged into
        /// their canonical identity, ordered by canonical name.</summary>
        public IReadOnlyList<ServiceActivity> Build(DateTimeOffset at)
        {
            // Aliases map onto canonical identities.
            var renames = _resolver.Renames(_grid);
            var lastSeen = new Dictionary<ServiceIdentity, Dictionary<string, DateTimeOffset>>();
            var callers = new Dictionary<ServiceIdentity, HashSet<string>>();
            var dependencies = new Dictionary<ServiceIdentity, HashSet<string>>();

            void Observe(Dictionary<ServiceIdentity, HashSet<string>> sets, ServiceIdentity service, string nodeId, DateTimeOffset when)
            {
                if (!sets.TryGetValue(service, out var ids)) sets.Add(service, ids = new HashSet<string>(StringComparer.Ordinal));
                ids.Add(nodeId);
                if (!lastSeen.TryGetValue(service, out var byNode)) lastSeen.Add(service, byNode = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal));
                // Each node keeps the latest moment it was seen, so a later edge never moves it
                // backward.
                if (!byNode.TryGetValue(nodeId, out var was) || when > was) byNode[nodeId] = when;
            }
            void Edge(ServiceIdentity caller, ServiceIdentity callee, DateTimeOffset when)
            {
                // A service calling itself produces no caller or dependency entry.
                if (caller.Equals(callee)) return;
                Observe(callers, callee, NodeIds.ForService(caller), when);
                Observe(dependencies, caller, NodeIds.ForService(callee), when);
            }

            // Who answered each service call; a call that was not always answered tries a fallback identity.
            var destinations = new Dictionary<Call, (ServiceIdentity[] Answerers, bool Fallback)>();
            var aliasCache = new Dictionary<string, ServiceIdentity>(StringComparer.Ordinal);
            var knownConsumers = new Dictionary<string, HashSet<ServiceIdentity>>(StringComparer.Ordinal);
            foreach (var call in _calls.Where(c => !c.Key.IsDestination))
            {
                // Example: 10 calls of which 7 were answered by a server span gives 3 unanswered,
                // so a fallback identity is looked up for this call.
                var fellBack = call.Value.Answered < call.Value.Total;
                var fallback = fellBack ? Fallback(call.Key, aliasCache, at) : null;
                var answerers = (fallback == null ? call.Value.Answerers : call.Value.Answerers.Append(fallback)).Select(renames.Canonical).Distinct().ToArray();
                // The flag is true only when some calls went unanswered and no fallback identity
                // was found; the second loop then routes the call by its key.
                destinations.Add(call.Key, (answerers, fellBack && fallback == null));
                if (answerers.Length == 0) continue;
                if (!knownConsumers.TryGetValue(call.Key.Key, out var set)) knownConsumers.Add(call.Key.Key, set = new HashSet<ServiceIdentity>());
                set.UnionWith(answerers);
            }
            foreach (var pair in _calls)
            {
                var call = pair.Key;
                var last = pair.Value.Last;
                var caller = renames.Canonical(call.Caller);
                if (call.IsDestination) { Observe(call.IsConsumer ? callers : dependencies, caller, NodeIds.ForDestination(call.Key), last); continue; }
                var (answerers, fallback) = destinations[call];
                foreach (var answerer in answerers) Edge(caller, answerer, last);
                // An unresolved call goes to the single service known to answer its key,
                // or else to a dependency node of its own.
                if (fallback)
                {
                    // Only a key answered by exactly one service elsewhere is attributed to it;
                    // with zero or several candidates the call gets its own dependency node
                    // instead.
                    if (knownConsumers.TryGetValue(call.Key, out var known) && known.Count == 1)
                        Edge(caller, known.First(), last);
                    else Observe(dependencies, caller, NodeIds.ForDependency(call.Key), last);
                }
            }
            foreach (var link in _links) Edge(renames.Canonical(link.Key.Parent), renames.Canonical(link.Key.Child), link.Value);
            // Renamed identities group under their canonical identity: First is the earliest and
            // Last the latest over the group, and addresses are pooled.
            return _services.GroupBy(p => renames.Canonical(p.Key))
                .Select(g => new ServiceActivity(g.Key, g.Min(p => p.Value.First), g.Max(p => p.Value.Last),
                    callers.TryGetValue(g.Key, out var cs) ? cs : null,
                    dependencies.TryGetValue(g.Key, out var ds) ? ds : null,
                    g.SelectMany(p => p.Value.Addresses), longestGap: g.Max(p => p.Value.LongestGap),
                    peersLastSeen: lastSeen.TryGetValue(g.Key, out var nodes) ? nodes : null))
                .OrderBy(a => a.Service.ToCanonicalString(), StringComparer.Ordinal).ToArray();
        }

        /// <summary>Records the parent → child edge between two services and, when a server span
        /// answers a client call, who answered it.</summary>
        private void Link(Held parent, Held child)
        {
            // A queue consumer is not linked to the span that produced its message.
            if (child.CarriedByQueue) return;
            if (!parent.Service.Equals(child.Service))
            {
                var edge = (parent.Service, child.Service);
                // The edge keeps the latest child end seen, whatever order spans arrive in.
                if (!_links.TryGetValue(edge, out var last) || child.End > last) _links[edge] = child.End;
            }
            // Only a server child answers a client call, and only the first one counts.
            if (!child.IsServer || parent.Call == null || parent.Answered) return;
            parent.Answered = true;
            parent.Call.Answer(child.Service);
            // The host the client dialled is recorded as an address of the service that answered
            // it.
            _services[child.Service].AddAddress(parent.Host);
        }

        /// <summary>The identity of an unanswered call: the declared peer service if the client named
        /// one, else the service the host resolves to, else null.</summary>
        private ServiceIdentity Fallback(Call call, Dictionary<string, ServiceIdentity> aliasCache, DateTimeOffset at)
        {
            // A declared peer service wins over host resolution and is never cached.
            if (call.DeclaredPeer != null) return new ServiceIdentity(call.DeclaredPeer, null, null);
            if (call.Host == null) return null;
            // Host lookups are cached per Build call, including misses stored as null, so each
            // host is resolved at most once per call.
            if (!aliasCache.TryGetValue(call.Host, out var hit))
            { var resolved = _resolver.Resolve(_grid, new PeerKey(PeerKeyKind.Host, call.Host), at);
              hit = resolved.Kind == ResolutionKind.Resolved ? resolved.Identity.ForService() : null;
              aliasCache.Add(call.Host, hit); }
            return hit;
        }

        private void Trim(DateTimeOffset position)
        {
            if (_horizon == KeepEveryLink) return;
            // The first span only starts the clock; nothing is swept until a later span lies a
            // full horizon away from it.
            if (_sweptAt == null) { _sweptAt = position; return; }
            // Sweep once per horizon, not per span: a sweep walks every held span.
            if (Apart(position, _sweptAt.Value) < _horizon) return;
            // ToList copies the keys first, because removing from the dictionary while enumerating
            // it would throw.
            foreach (var id in _held.Where(p => Lost(p.Value)).Select(p => p.Key).ToList()) _held.Remove(id);
            foreach (var waiting in _waiting.ToList())
            {
                // A waiting child that is lost is dropped even though its parent never came; its
                // parent, if it arrives later, links to nothing.
                waiting.Value.RemoveAll(Lost);
                if (waiting.Value.Count == 0) _waiting.Remove(waiting.Key);
            }
            _sweptAt = position;

            // A span is lost when it ended more than a horizon before the position, or starts more
            // than a horizon after it. Example: horizon 5 min, position 12:00, a span ending 11:54
            // is lost, one ending 11:56 is kept.
            bool Lost(Held held) => position > held.End && position - held.End > _horizon
                                 || held.Start > position && held.Start - position > _horizon;
        }

        /// <summary>How far apart two moments are, whichever comes first.</summary>
        private static TimeSpan Apart(DateTimeOffset a, DateTimeOffset b) => a >= b ? a - b : b - a;
        /// <summary>Whether the span is marked as replayed: a boolean true, or the string "true" in any case.</summary>
        private static bool IsReplay(SpanObservation span)
        {
            if (!span.Attributes.TryGetValue("if.replay", out var value) || value == null) return false;
            // Non-boolean values are compared by their text, so any value printing as "true" in
            // any case counts as a replay.
            return value is bool flag ? flag : string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>What was seen of one service: its time span, longest silence and addresses.</summary>
        private sealed class Seen
        {
            private readonly HashSet<string> _addresses = new HashSet<string>(StringComparer.Ordinal);

            public Seen(DateTimeOffset first, DateTimeOffset last) { First = first; Last = last; }

            public DateTimeOffset First { get; private set; }
            public DateTimeOffset Last { get; private set; }
            public IEnumerable<string> Addresses => _addresses;
            /// <summary>The widest stretch between the end of one span of the service and the start of a later one.</summary>
            public TimeSpan LongestGap { get; private set; }

            public void Widen(DateTimeOffset start, DateTimeOffset end)
            {
                // The gap is measured only when a span starts after everything seen so far; an
                // overlapping or earlier span leaves it unchanged. Example: Last 10:00, next start
                // 10:07 gives a gap of 7 minutes.
                if (start > Last && start - Last > LongestGap) LongestGap = start - Last;
                if (start < First) First = start;
                if (end > Last) Last = end;
            }

            /// <summary>
            /// Blank and loopback addresses are never stored.
            /// </summary>
            public void AddAddress(string address) { if (!Text.IsBlank(address) && !IdentityResolver.IsLoopback(address)) _addresses.Add(address); }
        }

        /// <summary>One span's place in its trace.</summary>
        private sealed class Held
        {
            public Held(ServiceIdentity service, bool isServer, bool carriedByQueue, Usage call, DateTimeOffset start, DateTimeOffset end, string host)
            { Service = service; IsServer = isServer; CarriedByQueue = carriedByQueue; Call = call; Start = start; End = end; Host = host; }

            public ServiceIdentity Service { get; }
            public bool IsServer { get; }
            public bool CarriedByQueue { get; }
            public Usage Call { get; }
            public DateTimeOffset Start { get; }
            public DateTimeOffset End { get; }
            /// <summary>The host the client called, when it named one.</summary>
            public string Host { get; }
            /// <summary>A client span makes one call; a second answer is not counted.</summary>
            public bool Answered { get; set; }
        }

        /// <summary>How often a call was made, how often it was answered, and by whom.</summary>
        private sealed class Usage
        {
            private readonly HashSet<ServiceIdentity> _answerers = new HashSet<ServiceIdentity>();
            public long Total { get; private set; }
            public long Answered { get; private set; }
            public DateTimeOffset Last { get; private set; }
            public IEnumerable<ServiceIdentity> Answerers => _answerers;

            public void Count(DateTimeOffset end)
            {
                Total++;
                // The first count always sets Last, since default Last would otherwise compare as
                // earlier than any real end only by chance.
                if (Total == 1 || end > Last) Last = end;
            }

            public void Answer(ServiceIdentity answerer) { Answered++; _answerers.Add(answerer); }
        }

        /// <summary>A client span's departure identity, before it is resolved.</summary>
        private sealed class Call : IEquatable<Call>
        {
            public Call(ServiceIdentity caller, string key, bool isDestination, bool isConsumer, string declaredPeer, string host)
            { Caller = caller; Key = key; IsDestination = isDestination; IsConsumer = isConsumer; DeclaredPeer = declaredPeer; Host = host; }

            public ServiceIdentity Caller { get; }
            public string Key { get; }
            public bool IsDestination { get; }
            public bool IsConsumer { get; }
            public string DeclaredPeer { get; }
            public string Host { get; }

            public bool Equals(Call other) => other != null && Caller.Equals(other.Caller) && string.Equals(Key, other.Key, StringComparison.Ordinal)
                && IsDestination == other.IsDestination && IsConsumer == other.IsConsumer
                && string.Equals(DeclaredPeer, other.DeclaredPeer, StringComparison.Ordinal)
                && string.Equals(Host, other.Host, StringComparison.Ordinal);
            public override bool Equals(object obj) => Equals(obj as Call);
            public override int GetHashCode() => (((Caller.GetHashCode() * 397 ^ StringComparer.Ordinal.GetHashCode(Key)) * 397
                ^ (IsDestination ? 1 : 0) ^ (IsConsumer ? 2 : 0)) * 397) ^ StringComparer.Ordinal.GetHashCode(DeclaredPeer ?? "");
        }
    }
}
