using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;

namespace IF.APM.Inference
{
    /// <summary>
    /// The reference recorder: an <see cref="IEvidenceWriter"/> over plain collections that hands
    /// out <see cref="IEvidenceView"/> snapshots of what it holds — the signals it presents, the
    /// equal-instant winners it keeps, and what a restart does or does not preserve.
    /// </summary>
    public sealed class InMemoryEvidence : IEvidenceWriter, IDeclaredPeerWriter, IAddressWriter, ILandingWriter, IReceiptWriter, ICallReceiptWriter, IEvidenceExpiry, IEvidenceHold
    {
        // Per-host landing-peer cap, from <see cref="InferenceOptions"/>. Peers are only ever kept
        // for answered probes, so this bounds the answered-probe peer set rather than the full
        // probed-host set — and <see cref="CalledWithPeer"/> takes the quiet ones first.
        private readonly int _maxLandingPeersPerHost;
        private readonly TimeSpan _observationWindow;
        private readonly EvidenceCaps _caps;

        // Every cap this recorder holds. The adapters rely on these staying total: a capped
        // observation is refused, never half-applied, because a refused observation advances
        // <see cref="RefusedThrough"/> and the map declines to answer rather than presenting
        // evidence that is any thinner than it said.
        private long _refusedHosts, _refusedLandings, _refusedDestinations, _refusedNodes, _refusedCallEdges, _refusedNames;

        private readonly Dictionary<string, Landing> _landings = new Dictionary<string, Landing>(StringComparer.Ordinal);

        /// <summary>
        /// Server-side landing evidence, keyed by the `local:&#60;host&#62;` tail the EDD addresses.
        /// Held apart from <c>src:&#60;host&#62;</c> because both ends are registered addresses; see
        /// <see cref="ILandingWriter"/> for why one key would not do. One table for both kinds of call
        /// landing evidence: the answered flag is nullable and stamped only when something actually
        /// landed, so an address call with no answering probe is a host entry with no answer stamp.
        /// </summary>
        private sealed class Landing
        {
            public Landing(string key) { Key = key; }

            public string Key { get; }

            /// <summary>Newest instant a landing was linked to an answered inference probe.</summary>
            public DateTimeOffset? LinkedAnswer { get; set; }

            /// <summary>
            /// Newest instant a call reached the answering host with no name. See
            /// <see cref="HostLanding.ByAddress"/> for why this cannot be folded into
            /// <see cref="LinkedAnswer"/>.
            /// </summary>
            public DateTimeOffset? ByAddress { get; set; }

            /// <summary>Peer service → newest instant that (peer, this host) was landed together.</summary>
            public Dictionary<string, DateTimeOffset> Peers { get; } = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

            /// <summary>
            /// This ignores nothing that Forget clears, so a landing becomes empty only once every
            /// instant and peer has been retired.
            /// </summary>
            public bool IsEmpty => LinkedAnswer == null && ByAddress == null && Peers.Count == 0;

            public HostLanding ToEvidence() => new HostLanding(Key, LinkedAnswer, ByAddress, Peers.Select(p => new LandingPeer(p.Key, p.Value)));
        }

        /// <summary>
        /// A watched destination as evidence. Presence holds: every probed destination appears in
        /// the grid even with nothing recorded yet — a fresh address carries no "no" bits, it just
        /// has nothing to say.
        /// </summary>
        private sealed class Destination
        {
            public Destination(string key) { Key = key; }
            public string Key { get; }
            public DateTimeOffset? FirstPublished { get; set; }
            public DateTimeOffset? LastPublished { get; set; }
            public DateTimeOffset? LastConsumed { get; set; }
            public string LastConsumer { get; set; }
            public DateTimeOffset? FirstReceived { get; set; }

            /// <summary>
            /// LastConsumer is not checked, because Forget always clears it together with
            /// LastConsumed.
            /// </summary>
            public bool IsEmpty => FirstPublished == null && LastPublished == null && LastConsumed == null && FirstReceived == null;
        }

        private readonly Dictionary<string, Destination> _destinations = new Dictionary<string, Destination>(StringComparer.Ordinal);

        /// <summary>
        /// A probed host as evidence, including hosts that have answered nothing yet: presence holds,
        /// so a probed host is a cell whatever it has said — a silent gRPC server is a server that
        /// has called us nothing yet, not an absence of any claim.
        /// </summary>
        private sealed class Host
        {
            public Host(string key) { Key = key; }
            public string Key { get; }
            public DateTimeOffset? FirstCalled { get; set; }
            public DateTimeOffset? LastCalled { get; set; }
            public DateTimeOffset? LastAnswered { get; set; }
            public DateTimeOffset? FirstReceived { get; set; }
            public HashSet<string> Referrers { get; } = new HashSet<string>(StringComparer.Ordinal);
            public bool Addressed { get; set; }
            public HashSet<string> Peers { get; } = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// This is true for a host that has been called but never marked as called at an
            /// address.
            /// </summary>
            public bool NameOnly => LastCalled != null && !Addressed;

            public bool IsEmpty => FirstCalled == null && LastCalled == null && LastAnswered == null && FirstReceived == null && Referrers.Count == 0 && Peers.Count == 0;
        }

        private readonly Dictionary<string, Host> _hosts = new Dictionary<string, Host>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTimeOffset> _activity = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        private readonly Dictionary<(string, string), DateTimeOffset> _reached = new Dictionary<(string, string), DateTimeOffset>();
        private DateTimeOffset? _latestSeen;

        public InMemoryEvidence() : this(maxLandingPeersPerHost: 64, InferenceOptions.DefaultObservationWindow, EvidenceCaps.Default) { }

        public InMemoryEvidence(InferenceOptions options)
            : this(
                (options ?? throw new ArgumentNullException(nameof(options))).MaxLandingPeersPerHost,
                options.ObservationWindow,
                options.Caps)
        { }

        private InMemoryEvidence(int maxLandingPeersPerHost, TimeSpan observationWindow, EvidenceCaps caps)
        {
            _maxLandingPeersPerHost = maxLandingPeersPerHost;
            _observationWindow = observationWindow;
            _caps = caps;
        }

        /// <inheritdoc />
        public EvidenceRefusals Refusals => new EvidenceRefusals(_refusedHosts, _refusedLandings, _refusedDestinations, _refusedNodes, _refusedCallEdges, _refusedNames);

        /// <inheritdoc />
        public DateTimeOffset? RefusedThrough { get; private set; }

        /// <summary>
        /// Times a full landing peer set had to drop its oldest peer or turn a new one away.
        /// </summary>
        public long LandingPeersEvicted { get; private set; }

        public void LandedByAnswer(string host, DateTimeOffset at)
        {
            var l = LandingFor(host, at);
            if (l != null) l.LinkedAnswer = Max(l.LinkedAnswer, at);
        }

        public void CalledByAddress(string host, DateTimeOffset at)
        {
            var l = LandingFor(host, at);
            if (l != null) l.ByAddress = Max(l.ByAddress, at);
        }

        public void CalledWithPeer(string host, string peerServiceId, DateTimeOffset at)
        {
            Require(peerServiceId, nameof(peerServiceId));
            var l = LandingFor(host, at);
            if (l == null) return;

            var peers = l.Peers;
            if (peers.TryGetValue(peerServiceId, out var held))
            {
                if (at > held) peers[peerServiceId] = at;
                return;
            }

            // This cap applies only to peers new to this host. A renewal returned above, so a
            // renewal never evicts anything.
            if (peers.Count >= _maxLandingPeersPerHost)
            {
                // The oldest peer is the one with the earliest instant. Ties go to the ordinally
                // smallest id, so the same peer is chosen whatever order the dictionary enumerates
                // in.
                var oldest = peers.OrderBy(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).First();
                // This counts before the decision below. A newcomer that is turned away is counted
                // just like an eviction, which matches the property's "drop or turn away" wording.
                LandingPeersEvicted++;
                // A newcomer older than the oldest held peer is refused, so the set keeps its
                // newest peers. On an equal instant the ordinal order decides. For example, with
                // the oldest held at ("b", 10:00), ("a", 10:00) is refused and ("c", 10:00)
                // replaces "b".
                if (at < oldest.Value || (at == oldest.Value && string.CompareOrdinal(peerServiceId, oldest.Key) < 0)) return;
                peers.Remove(oldest.Key);
            }
            peers.Add(peerServiceId, at);
        }

        public void Published(string destination, DateTimeOffset at)
        {
            var d = DestinationFor(destination, at);
            if (d == null) return;
            d.FirstPublished = Min(d.FirstPublished, at);
            d.LastPublished = Max(d.LastPublished, at);
        }

        public void CallReceived(string host, DateTimeOffset at)
        {
            var h = HostFor(host, at);
            if (h != null) h.FirstReceived = Min(h.FirstReceived, at);
        }

        public void PublishReceived(string destination, DateTimeOffset at)
        {
            var d = DestinationFor(destination, at);
            if (d != null) d.FirstReceived = Min(d.FirstReceived, at);
        }

        public void Consumed(string destination, string consumerId, DateTimeOffset at)
        {
            var d = DestinationFor(destination, at);
            if (d == null) return;
            // Using >= lets a later call at the same instant take over the consumer. An
            // equal-instant tie therefore goes to the last writer.
            if (d.LastConsumed == null || at >= d.LastConsumed.Value)
            {
                d.LastConsumed = at;
                // A blank consumer id is stored as null, not kept as text.
                d.LastConsumer = string.IsNullOrWhiteSpace(consumerId) ? null : consumerId;
            }
        }

        public void Called(string host, string callerId, DateTimeOffset at)
        {
            var h = HostFor(host, at);
            if (h == null) return;
            h.FirstCalled = Min(h.FirstCalled, at);
            h.LastCalled = Max(h.LastCalled, at);
            // A blank caller still counts as a call. It just adds no referrer.
            if (!string.IsNullOrWhiteSpace(callerId)) AddName(h.Referrers, callerId, at);
        }

        public void Answered(string host, DateTimeOffset at)
        {
            var h = HostFor(host, at);
            if (h != null) h.LastAnswered = Max(h.LastAnswered, at);
        }

        public void DeclaredPeer(string host, string peerService)
        {
            Require(peerService, nameof(peerService));
            // Declarations carry no instant, so they do not advance the latest-seen instant. A
            // refusal here falls back to that instant or to the end of time.
            var h = HostFor(host, at: null);
            if (h != null) AddName(h.Peers, peerService, at: null);
        }

        public void CalledAtAddress(string host)
        {
            var h = HostFor(host, at: null);
            if (h != null) h.Addressed = true;
        }

        public void Active(string nodeId, DateTimeOffset at)
        {
            Require(nodeId, nameof(nodeId));
            Seen(at);
            if (_activity.TryGetValue(nodeId, out var held))
            {
                // An older or equal instant for a known node changes nothing. Only a strictly
                // newer instant replaces the held one.
                if (at > held) _activity[nodeId] = at;
                return;
            }
            // Only new nodes face the cap. A node that is already held is always renewed.
            if (_activity.Count >= _caps.MaxNodes)
            {
                _refusedNodes++;
                Refused(at);
                return;
            }
            _activity.Add(nodeId, at);
        }

        public void Reached(string callerId, string calleeId, DateTimeOffset at)
        {
            Require(callerId, nameof(callerId));
            Require(calleeId, nameof(calleeId));
            Seen(at);
            var edge = (callerId, calleeId);
            if (_reached.TryGetValue(edge, out var held))
            {
                if (at > held) _reached[edge] = at;
                return;
            }
            // Only new caller-callee pairs face the cap. The pair is directional, so (a, b) and
            // (b, a) each take a slot.
            if (_reached.Count >= _caps.MaxCallEdges)
            {
                _refusedCallEdges++;
                Refused(at);
                return;
            }
            _reached.Add(edge, at);
        }

        /// <inheritdoc />
        public void Forget(DateTimeOffset before)
        {
            // This collects hosts whose receipt clock must be retired even if the host was called
            // again after the cutoff. That happens when, since watching began, it had an answered
            // landing, or a landing peer active within the window, that is now older than the
            // cutoff.
            var dropped = new HashSet<string>(StringComparer.Ordinal);
            foreach (var l in _landings.Values)
            {
                // A landing with no matching host, or a host with no receipt instant, is never
                // added to the dropped set.
                DateTimeOffset? watchedFrom = _hosts.TryGetValue(l.Key, out var host) ? host.FirstReceived : null;
                if (watchedFrom != null && watchedFrom.Value < before &&
                    ((l.LinkedAnswer != null && l.LinkedAnswer.Value < before && l.LinkedAnswer.Value >= watchedFrom.Value) ||
                     l.Peers.Any(p => p.Value < before && p.Value >= watchedFrom.Value &&
                                      _activity.TryGetValue(p.Key, out var seen) && seen >= Instants.Minus(p.Value, _observationWindow))))
                {
                    dropped.Add(l.Key);
                }
                // These run after the test above, because the test reads the values they clear.
                if (l.LinkedAnswer != null && l.LinkedAnswer.Value < before) l.LinkedAnswer = null;
                if (l.ByAddress != null && l.ByAddress.Value < before) l.ByAddress = null;
                foreach (var stale in l.Peers.Where(p => p.Value < before).Select(p => p.Key).ToList()) l.Peers.Remove(stale);
            }
            foreach (var d in _destinations.Values)
            {
                // This is true when nothing has been published or the newest publish is older than
                // the cutoff.
                var consumedLong = !(d.LastPublished is { } p) || p < before;
                if ((d.LastConsumed is { } c && c < before) || consumedLong)
                {
                    // A destination's receipt clock is not a flat observer fact. Chain observation
                    // is the horizon while a publish is inside the retention window; otherwise the
                    // Map retiring the destination also retires the arrival that did not move it.
                    if (d.FirstReceived is { } r && r < before) d.FirstReceived = null;
                }
                // If any publish survives, the first publish is clamped up to the cutoff rather
                // than cleared. For example, with a cutoff of 10:00 and publishes at 09:00 and
                // 11:00, the result is first=10:00 and last=11:00.
                if (d.LastPublished is { } lp && lp < before) { d.FirstPublished = null; d.LastPublished = null; }
                else if (d.FirstPublished is { } fp && fp < before) d.FirstPublished = before;
                if (d.LastConsumed is { } lc && lc < before) { d.LastConsumed = null; d.LastConsumer = null; }
            }
            // This loop must follow the landings loop, because it reads the dropped set that loop
            // fills.
            foreach (var h in _hosts.Values)
            {
                // A call at or after the cutoff keeps the host's answer and receipt instants
                // alive, even when they are older.
                var called = h.LastCalled is { } c && c >= before;
                // Whatever the dropped set says, a host with no recent call loses its receipt
                // instant once that instant is older than the cutoff.
                if ((h.FirstReceived is { } r && r < before) && (!called || dropped.Contains(h.Key))) h.FirstReceived = null;
                // Names are retired together with the call range, because they are tied to calls
                // that are now expired.
                if (h.LastCalled is { } lc && lc < before) { h.FirstCalled = null; h.LastCalled = null; h.Referrers.Clear(); h.Peers.Clear(); }
                else if (h.FirstCalled is { } firstCalled && firstCalled < before) h.FirstCalled = before;
                if (h.LastAnswered is { } la && la < before && !called) h.LastAnswered = null;
            }
            // Empties are removed only after every field has been trimmed. A Host's IsEmpty does
            // not look at Addressed, so a host holding only an address mark is removed here.
            foreach (var key in _landings.Where(p => p.Value.IsEmpty).Select(p => p.Key).ToList()) _landings.Remove(key);
            foreach (var key in _destinations.Where(p => p.Value.IsEmpty).Select(p => p.Key).ToList()) _destinations.Remove(key);
            foreach (var key in _hosts.Where(p => p.Value.IsEmpty).Select(p => p.Key).ToList()) _hosts.Remove(key);
            foreach (var key in _activity.Where(p => p.Value < before).Select(p => p.Key).ToList()) _activity.Remove(key);
            foreach (var key in _reached.Where(p => p.Value < before).Select(p => p.Key).ToList()) _reached.Remove(key);
        }

        /// <inheritdoc />
        public int HoldTo(DateTimeOffset latest)
        {
            var moved = 0;
            // This returns instants at or before latest unchanged, along with null. It pulls later
            // instants back to latest and counts each one, so the return value is the number of
            // instants moved.
            DateTimeOffset? Hold(DateTimeOffset? at) { if (at == null || at.Value <= latest) return at; moved++; return latest; }

            foreach (var d in _destinations.Values)
            {
                d.FirstPublished = Hold(d.FirstPublished);
                d.LastPublished = Hold(d.LastPublished);
                d.LastConsumed = Hold(d.LastConsumed);
                d.FirstReceived = Hold(d.FirstReceived);
            }
            foreach (var h in _hosts.Values)
            {
                h.FirstCalled = Hold(h.FirstCalled);
                h.LastCalled = Hold(h.LastCalled);
                h.LastAnswered = Hold(h.LastAnswered);
                h.FirstReceived = Hold(h.FirstReceived);
            }
            foreach (var l in _landings.Values)
            {
                l.LinkedAnswer = Hold(l.LinkedAnswer);
                l.ByAddress = Hold(l.ByAddress);
                // Only entries past latest are rewritten, and each rewrite counts once. Keys are
                // listed first because a dictionary cannot be changed while it is being
                // enumerated.
                foreach (var key in l.Peers.Where(p => p.Value > latest).Select(p => p.Key).ToList()) l.Peers[key] = Hold(l.Peers[key])!.Value;
            }
            foreach (var key in _activity.Where(p => p.Value > latest).Select(p => p.Key).ToList()) _activity[key] = Hold(_activity[key])!.Value;
            foreach (var key in _reached.Where(p => p.Value > latest).Select(p => p.Key).ToList()) _reached[key] = Hold(_reached[key])!.Value;
            // The watermark and the latest-seen instant are clamped too but are not counted. A
            // future refusal therefore cannot flag snapshots for horizons it never reached.
            if (RefusedThrough is { } through && through > latest) RefusedThrough = latest;
            if (_latestSeen is { } seen && seen > latest) _latestSeen = latest;
            return moved;
        }

        /// <summary>
        /// This enumerates in dictionary order, unsorted, unlike Snapshot. It is meant for saving
        /// state, not for presenting.
        /// </summary>
        public EvidenceSnapshot Capture()
        {
            return new EvidenceSnapshot(
                _destinations.Values.Select(d => new DestinationEvidence(d.Key, d.FirstPublished, d.LastPublished, d.LastConsumed, d.LastConsumer, d.FirstReceived)),
                _hosts.Values.Select(h => new HostEvidence(h.Key, h.FirstCalled, h.LastCalled, h.LastAnswered, h.Referrers, h.Peers, h.NameOnly, h.FirstReceived)),
                _activity.Select(p => new NodeActivity(p.Key, p.Value)),
                _reached.Select(p => new ReachedEdge(p.Key.Item1, p.Key.Item2, p.Value)),
                _landings.Values.Select(l => l.ToEvidence()));
        }

        public static InMemoryEvidence Rehydrate(EvidenceSnapshot snapshot) => Rehydrate(snapshot, new InferenceOptions(null, 50, UnmeasuredCompleteness.TreatAsComplete, 5, 2, null, 3, null, 64, null));

        public static InMemoryEvidence Rehydrate(EvidenceSnapshot snapshot, InferenceOptions options)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // Replaying writes through the public writers, so the supplied options' caps and
            // windows apply again. A snapshot bigger than these caps is refused in part and
            // counted.
            var evidence = new InMemoryEvidence(options);
            snapshot.ReplayInto(evidence);
            return evidence;
        }

        public IEvidenceView Snapshot(DateTimeOffset asOf, DateTimeOffset evidenceHorizon, GridSignals signals = null)
        {
            // Entries are sorted ordinally so that two snapshots of the same state list
            // destinations and hosts in the same order.
            var destinations = _destinations.Values
                .OrderBy(d => d.Key, StringComparer.Ordinal)
                .Select(d => new DestinationEvidence(d.Key, d.FirstPublished, d.LastPublished, d.LastConsumed, d.LastConsumer, d.FirstReceived))
                .ToArray();
            var hosts = _hosts.Values
                .OrderBy(h => h.Key, StringComparer.Ordinal)
                .Select(h => new HostEvidence(h.Key, h.FirstCalled, h.LastCalled, h.LastAnswered, h.Referrers, h.Peers, h.NameOnly, h.FirstReceived))
                .ToArray();
            return new View(
                asOf, evidenceHorizon,
                destinations,
                hosts,
                // Refusals are the recorder's evidence about its own losses rather than an
                // observation, so they are stamped atop whatever the caller supplied. Stamping
                // unconditionally would replace a caller's legitimate lag measurement — which may
                // be absent entirely, not zero — with the recorder's own satisfaction of it.
                //
                // "Our losses through an instant have been heard from through that instant,"
                // deliberately not "through our own latest observation": a quiet network with no
                // refusals has lost nothing through any instant, and must not read as if held back.
                RefusedThrough >= evidenceHorizon
                    ? (signals ?? GridSignals.None).WithEvidenceCapped()
                    : signals ?? GridSignals.None,
                new Dictionary<string, DateTimeOffset>(_activity, StringComparer.Ordinal),
                new Dictionary<(string, string), DateTimeOffset>(_reached),
                _landings.Values
                    .Where(l => !l.IsEmpty)
                    .ToDictionary(l => l.Key, l => l.ToEvidence(), StringComparer.Ordinal));
        }

        private Landing LandingFor(string key, DateTimeOffset at)
        {
            Require(key, nameof(key));
            Seen(at);
            if (!_landings.TryGetValue(key, out var l))
            {
                // Landings share the host cap, but they are counted in their own table and their
                // own refusal counter.
                if (_landings.Count >= _caps.MaxHosts) { _refusedLandings++; Refused(at); return null; }
                l = new Landing(key);
                _landings.Add(key, l);
            }
            return l;
        }

        private Destination DestinationFor(string key, DateTimeOffset at)
        {
            Require(key, nameof(key));
            Seen(at);
            if (!_destinations.TryGetValue(key, out var d))
            {
                if (_destinations.Count >= _caps.MaxDestinations) { _refusedDestinations++; Refused(at); return null; }
                d = new Destination(key);
                _destinations.Add(key, d);
            }
            return d;
        }

        private Host HostFor(string key, DateTimeOffset? at)
        {
            Require(key, nameof(key));
            // An instant is recorded only when the call carries one. Declarations leave the
            // latest-seen instant unchanged.
            if (at != null) Seen(at.Value);
            if (!_hosts.TryGetValue(key, out var h))
            {
                // When at is null, the refusal falls back to the latest seen instant, or to
                // MaxValue if nothing has been seen yet.
                if (_hosts.Count >= _caps.MaxHosts) { _refusedHosts++; Refused(at); return null; }
                h = new Host(key);
                _hosts.Add(key, h);
            }
            return h;
        }

        /// <summary>
        /// Advances the refusal watermark to the refused observation's instant; an observation with
        /// no instant of its own counts at the latest observation seen, or at the end of time when
        /// nothing has been seen yet.
        /// </summary>
        private void Refused(DateTimeOffset? at)
        {
            // If nothing has been seen, the fallback is MaxValue. That puts RefusedThrough at or
            // past every horizon, so every later snapshot is flagged as capped.
            var through = at ?? _latestSeen ?? DateTimeOffset.MaxValue;
            RefusedThrough = Max(RefusedThrough, through);
        }

        private void AddName(HashSet<string> names, string name, DateTimeOffset? at)
        {
            // A renewal needs no room; the per-host set is capped like the rest.
            if (names.Contains(name)) return;
            // A refused name leaves the host entry in place. Only the name is turned away and
            // counted.
            if (names.Count >= _caps.MaxNamesPerHost) { _refusedNames++; Refused(at); return; }
            names.Add(name);
        }

        private void Seen(DateTimeOffset at) { _latestSeen = Max(_latestSeen, at); }

        private static void Require(string value, string parameterName)
        {
            // Null, empty and whitespace-only keys all throw. Nothing is recorded for them and no
            // refusal is counted.
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A non-empty key is required.", parameterName);
        }

        /// <summary>
        /// Null counts as "nothing held", so the incoming instant wins. For example, Min(null,
        /// 10:00) is 10:00 and Min(09:00, 10:00) is 09:00.
        /// </summary>
        private static DateTimeOffset Min(DateTimeOffset? held, DateTimeOffset at) => held != null && held.Value < at ? held.Value : at;

        /// <summary>
        /// With an equal instant the held value is returned, which is the same instant. This makes
        /// repeated writes idempotent.
        /// </summary>
        private static DateTimeOffset Max(DateTimeOffset? held, DateTimeOffset at) => held != null && held.Value > at ? held.Value : at;

        private sealed class View : IEvidenceView, ILandingView
        {
            private readonly Dictionary<string, DateTimeOffset> _activity;
            private readonly Dictionary<(string, string), DateTimeOffset> _reached;
            private readonly Dictionary<string, HostLanding> _landings;

            public View(DateTimeOffset asOf, DateTimeOffset evidenceHorizon, IReadOnlyList<DestinationEvidence> destinations, IReadOnlyList<HostEvidence> hosts, GridSignals signals, Dictionary<string, DateTimeOffset> activity, Dictionary<(string, string), DateTimeOffset> reached, Dictionary<string, HostLanding> landings)
            {
                AsOf = asOf;
                EvidenceHorizon = evidenceHorizon;
                Destinations = destinations;
                Hosts = hosts;
                Signals = signals;
                _activity = activity;
                _reached = reached;
                _landings = landings;
            }

            public DateTimeOffset AsOf { get; }

            public DateTimeOffset EvidenceHorizon { get; }

            public IReadOnlyList<DestinationEvidence> Destinations { get; }

            public IReadOnlyList<HostEvidence> Hosts { get; }

            public GridSignals Signals { get; }

            public bool TryGetLastActivity(string nodeId, out DateTimeOffset at) => _activity.TryGetValue(nodeId, out at);

            public bool TryGetLastReached(string callerId, string calleeId, out DateTimeOffset at) => _reached.TryGetValue((callerId, calleeId), out at);

            public bool TryGetLanding(string host, out HostLanding landing) => _landings.TryGetValue(host, out landing);
        }
    }
}
