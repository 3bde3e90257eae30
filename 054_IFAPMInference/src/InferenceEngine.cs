namespace IF.APM.Inference;

using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;
using IF.APM.Identity.Keys;
using Topology;

/// <summary>
/// Turns span observations into state transitions.
/// </summary>
/// <remarks>
/// A node becomes a phantom when what should have happened around it has not happened for longer
/// than the threshold. When the evidence cannot support that verdict the answer is
/// <see cref="IF.APM.Topology.PlatformState.Indeterminate"/>, never <see cref="IF.APM.Topology.PlatformState.Phantom"/>.
/// </remarks>
public sealed class InferenceEngine
{
    private const string NoConsumer = "no-consumer/v1";
    private const string NoServer = "no-server/v1";
    private const string NotConsuming = "not-consuming/v1";
    private const string NotAnswering = "not-answering/v1";
    private const string ExpectedCallerSilent = "expected-caller-silent/v1";

    private readonly string _gridId;
    private readonly IdentityResolver _resolver;
    private RenameMap? _renames;

    public InferenceEngine(GridId grid, IdentityResolver resolver, InferenceOptions options) : this(grid.IsDefined ? grid.ToString() : null, resolver, options, true)
    {
    }

    [Obsolete("Pass the grid as a GridId, whose string is canonical (Analytics #4837).")]
    public InferenceEngine(string gridId, IdentityResolver resolver, InferenceOptions options) : this(gridId, resolver, options, false)
    {
    }

    private InferenceEngine(string gridId, IdentityResolver resolver, InferenceOptions options, bool typed)
    {
        _gridId = string.IsNullOrWhiteSpace(gridId) ? throw new ArgumentException("A grid id is required.", nameof(gridId)) : gridId;
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        Options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>The options in force.</summary>
    public InferenceOptions Options { get; }

    /// <summary>
    /// Record what a span showed, and return the transitions it caused. Transitions are
    /// ordered by subject.
    /// </summary>
    public IReadOnlyList<StateTransition> Observe(SpanObservation span, IEvidenceWriter evidence, IStateView current)
        => Observe(span, evidence, current, links: null);

    /// <summary>
    /// Record what a span showed, joining each call to the answer attributed to it.
    /// </summary>
    public IReadOnlyList<StateTransition> Observe(SpanObservation span, IEvidenceWriter evidence, IStateView current, ICallAnswerLinks? links)
        => Observe(span, evidence, current, links, receivedAt: null);

    /// <summary>
    /// Record what a span showed. A span stamped later than its receipt plus the clock-skew
    /// allowance is filed at that bound instead; <paramref name="receivedAt"/> is taken when the
    /// batch arrived, never read from the wall here.
    /// </summary>
    public IReadOnlyList<StateTransition> Observe(SpanObservation span, IEvidenceWriter evidence, IStateView current, ICallAnswerLinks? links, DateTimeOffset? receivedAt)
    {
        if (span is null) throw new ArgumentNullException(nameof(span));
        if (evidence is null) throw new ArgumentNullException(nameof(evidence));
        if (current is null) throw new ArgumentNullException(nameof(current));
        // Unknown spans are dropped before anything is learned or recorded. They change neither
        // evidence nor state.
        if (span.Kind == ObservedSpanKind.Unknown) return Array.Empty<StateTransition>();
        // The clamp runs before Learn and before any time is read from the span. Everything below
        // sees the bounded start time.
        if (receivedAt is DateTimeOffset received)
            span = NoLaterThan(span, Instants.Plus(received, Options.ClockSkewAllowance));

        // The resolver learns from the span before node ids are derived from it, so
        // NodeIds.ForSpan can use what this span taught.
        _resolver.Learn(_gridId, span);

        var at = span.StartTime;
        var node = NodeIds.ForSpan(_resolver, span);
        // An unknown node is recorded as active under its own id, but it is never named as an
        // emitter or a consumer.
        var emitter = NodeIds.IsUnknown(node) ? null : node;
        var renames = _renames ??= ReadRenames();
        var canonicalEmitter = emitter is null ? null : renames.CanonicalNodeId(emitter);
        var resolutions = new List<StateTransition>();
        evidence.Active(node, at);
        // Landing is recorded for every non-server dependency span, before the kind switch. The
        // returned host is non-null only for client spans.
        var calleeEdge = Land(span, evidence, at);

        var linked = LearnedCalls.Of(_resolver, _gridId, span);

        switch (span.Kind)
        {
            case ObservedSpanKind.Producer:
                if (DependencyKeyResolver.ForMessaging(span.Attributes) is { } topic)
                {
                    evidence.Published(topic, at);
                    if (receivedAt is DateTimeOffset producerReceived && evidence is IReceiptWriter receipts)
                        receipts.PublishReceived(topic, producerReceived);
                    Reach(resolutions, evidence, current, linked);
                }
                break;

            case ObservedSpanKind.Consumer:
                if (DependencyKeyResolver.ForMessaging(span.Attributes) is { } consumed)
                {
                    evidence.Consumed(consumed, emitter, at);
                    // The NoConsumer belief is cleared under the consumer's canonical id, so the
                    // resolution names the renamed service.
                    Resolve(resolutions, current, SubjectIds.ForMissingConsumer(consumed), NoConsumer, PlatformState.Observed, at, canonicalEmitter);
                    if (canonicalEmitter is not null)
                        Resolve(resolutions, current, canonicalEmitter, NotConsuming, PlatformState.Observed, at, resolvedAs: null);
                    // The reader is passed under its canonical id, so its own belief is skipped by
                    // ordinal match against held subjects.
                    ReadByAnother(resolutions, current, consumed, canonicalEmitter, at);
                }
                break;

            case ObservedSpanKind.Client:
            {
                // The call is a fact about the emitter. If it resolves to a callee, that callee was
                // required.
                Reach(resolutions, evidence, current, linked);
                var called = Record(
                    resolutions: resolutions,
                    evidence: evidence,
                    current: current,
                    span,
                    named: emitter,
                    at,
                    receivedAt);
                // A call is offered for pairing only when it has a span id and something to pair:
                // a host still unanswered, or a landing host.
                if (links is not null && !string.IsNullOrEmpty(span.SpanId) && (called is not null || calleeEdge is not null))
                {
                    var paired = links.ObserveCall(span.TraceId, new CallHalf(span.SpanId, at, called, calleeEdge));
                    // answeredAlready is null here because a client span never answers its own
                    // host in this method.
                    if (paired is not null) Met(resolutions, evidence, current, paired, answeredAlready: null);
                }
                break;
            }

            case ObservedSpanKind.Server:
            {
                var answered = DependencyKeyResolver.ServerHostKey(span.SpanAttributes);
                if (answered is not null)
                    Answer(resolutions, evidence, current, answered, at);
                if (links is not null && !string.IsNullOrEmpty(span.SpanId))
                {
                    var paired = links.ObserveAnswer(span.TraceId, span.ParentSpanId, new AnswerHalf(span.SpanId, at, _resolver.Describe(span)));
                    // The host this server span already answered is passed along, so Met does not
                    // resolve it a second time.
                    if (paired is not null) Met(resolutions, evidence, current, paired, answeredAlready: answered);
                }
                break;
            }
        }

        // Resolutions are ordered ordinally by subject, so one span always yields the same
        // sequence whatever the order of the rules above.
        return resolutions.OrderBy(r => r.Subject, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Judge a set of expected links against what the store has seen.</summary>
    public IReadOnlyList<ExpectationOutcome> CheckExpectations(IEvidenceView view, IEnumerable<Expectation> expectations)
    {
        if (view is null) throw new ArgumentNullException(nameof(view));
        if (expectations is null) throw new ArgumentNullException(nameof(expectations));

        // Expectations are declared against whichever spelling a service reported the callee under
        // when someone wrote them, so they are judged through the grid's renames.
        var renames = ReadRenames();
        // An empty rename map skips the wrapper, and the view is judged as stored.
        IEvidenceView judged = renames.IsEmpty ? view : new RenamedEvidenceView(view, renames);
        return Check(judged, expectations);
    }

    private RenameMap ReadRenames()
        => GridId.TryParse(_gridId, out var typed) ? _resolver.Renames(typed) : RenameMap.Empty;

    private IReadOnlyList<ExpectationOutcome> Check(IEvidenceView view, IEnumerable<Expectation> expectations)
    {
        // Ordinal order on the stored strings, not on anything display-shaped (APM #4271).
        return expectations
            .Select(e => e ?? throw new ArgumentException("Expectations cannot contain null.", nameof(expectations)))
            .OrderBy(e => e.CallerId, StringComparer.Ordinal)
            .ThenBy(e => e.CalleeId, StringComparer.Ordinal)
            .Select(e =>
            {
                // A caller that never reached the callee gives null here. The outcome check then
                // judges on absence alone.
                DateTimeOffset? last = view.TryGetLastReached(e.CallerId, e.CalleeId, out var reached) ? reached : null;
                // The outcome is judged against the view's AsOf, not the wall clock, so the same
                // view always gives the same outcomes.
                return ExpectationCheck.Check(e, last, view.AsOf, Options);
            })
            .ToArray();
    }

    /// <summary>
    /// The static rule: everything in the view has at least the threshold of silence between
    /// publish and consume, demand and answer. The measured rule is <see cref="ExpectationCheck"/>,
    /// over the expectations the caller brings.
    /// </summary>
    public IReadOnlyList<StateTransition> Evaluate(
        IEvidenceView view,
        IStateView current,
        IEnumerable<Expectation>? expectations = null)
        => Judge(view, current, graph: null, expectations);

    /// <summary>
    /// Evaluate as <see cref="Evaluate(IEvidenceView, IStateView, IEnumerable{Expectation})"/>, with
    /// the hosts and services of a topology graph counting as answered and as the grid's own.
    /// </summary>
    [Obsolete("Call Evaluate(view, current, expectations): it judges landing from the evidence, as this graph would (PBI 3599).")]
    public IReadOnlyList<StateTransition> Evaluate(
        IEvidenceView view,
        IStateView current,
        Topology.TopologyGraph graph,
        IEnumerable<Expectation>? expectations = null)
        => Judge(view, current, graph ?? throw new ArgumentNullException(nameof(graph)), expectations);

    private IReadOnlyList<StateTransition> Judge(
        IEvidenceView view,
        IStateView current,
        Topology.TopologyGraph? graph,
        IEnumerable<Expectation>? expectations)
    {
        if (view is null) throw new ArgumentNullException(nameof(view));
        if (current is null) throw new ArgumentNullException(nameof(current));

        // The renames are re-read on every evaluation and cached for the Observe calls that
        // follow. Observe only reads them the first time.
        var renames = _renames = ReadRenames();
        if (!renames.IsEmpty) view = new RenamedEvidenceView(view, renames);

        var asOf = view.AsOf;
        var threshold = Options.Threshold;
        var candidates = new SortedDictionary<string, Candidate>(StringComparer.Ordinal);

        // 1) Destination published, no consumer.
        foreach (var dest in view.Destinations)
        {
            if (dest.LastConsumed is not null) continue;
            if (dest.FirstPublished is null) continue;
            // A destination first received at least WatchedPeriod ago counts as sampled. With no
            // WatchedPeriod set, nothing is ever sampled.
            var sampled = Options.WatchedPeriod is { } watched
                && dest.FirstReceived is { } receivedAt && asOf - receivedAt >= watched;
            // A destination received for at least the watched period is judged even inside the threshold.
            if (asOf - dest.FirstPublished.Value <= threshold && !sampled)
                continue;
            Add(candidates, new Candidate(
                SubjectIds.ForMissingConsumer(dest.Key),
                PhantomReason.NoConsumer,
                NoConsumer,
                silence: asOf - dest.FirstPublished.Value,
                lastSeen: null,
                lastDemand: dest.LastPublished,
                firstSeen: dest.FirstPublished,
                witness: new Witness(new[] { NodeIds.ForDestination(dest.Key) }, Options.WitnessCap),
                watched: sampled));
        }

        var answered = graph is null ? null : AnsweredHosts(graph);
        // A grid service counts when the evidence has seen the grid emit it, or a graph has walked it.
        HashSet<string>? gridServices = graph is null ? null : GridServiceNames(graph);
        // Landing is read from the evidence only when no graph is given. With a graph, the graph's
        // answered hosts decide instead.
        var landing = graph is null ? view as ILandingView : null;
        var windowStart = asOf - Options.ObservationWindow;
        var aliases = new Dictionary<string, string?>(StringComparer.Ordinal);
        var unreadable = new List<string>();
        var uncertain = new List<string>();

        // 2) Host called, never answered.
        foreach (var host in view.Hosts)
        {
            if (host.FirstCalled is null) continue;
            // A host known to serve is only judged when it has answered at some point.
            if (answered is not null && answered.Contains(host.Host) || landing is not null && Landed(view, landing, host.Host, windowStart, aliases))
            {
                // A known-serving host that has answered falls through to the NotAnswering test
                // below.
                if (host.LastAnswered is null) continue;
            }

            var boundary = Options.Boundary.Classify(
                host.Host,
                host.DeclaredPeers,
                name => IsGridService(view, gridServices, name),
                hostname: !host.NameOnly);
            // Hosts outside the boundary are collected for withdrawal below and never become
            // candidates.
            if (boundary == BoundarySide.Outside)
            {
                unreadable.Add(host.Host);
                continue;
            }

            // The grid was never told what this host is, and it has never answered: the call is
            // left unjudged rather than condemned here.
            if (boundary == BoundarySide.Unknown && host.LastAnswered is null)
            {
                uncertain.Add(host.Host);
                continue;
            }

            if (host.LastAnswered is not null)
            {
                // A host with an answer but no recorded call has no demand to judge.
                if (host.LastCalled is null) continue;
                var silent = asOf - host.LastAnswered.Value > threshold;
                var recentlyCalled = asOf - host.LastCalled.Value <= threshold;
                // The call must follow the last answer by more than the clock-skew allowance.
                // Otherwise two clocks a little apart could make an answered call look unanswered.
                var calledSinceAnswer = host.LastCalled.Value > Instants.Plus(host.LastAnswered.Value, Options.ClockSkewAllowance);
                if (silent && recentlyCalled && calledSinceAnswer)
                    Add(candidates, new Candidate(
                        SubjectIds.ForHost(host.Host),
                        PhantomReason.NotAnswering,
                        NotAnswering,
                        silence: asOf - host.LastAnswered.Value,
                        lastSeen: host.LastAnswered,
                        lastDemand: host.LastCalled,
                        firstSeen: null,
                        witness: new Witness(host.Referrers.Where(r => !NodeIds.IsUnknown(r)), Options.WitnessCap)));
                // A host that has answered is never judged as NoServer, whether or not it
                // qualified for NotAnswering.
                continue;
            }

            var sampled = Options.WatchedPeriod is { } sampledPeriod
                && host.FirstReceived is { } firstReceived
                && asOf - firstReceived >= sampledPeriod;
            // The NoServer test mirrors the NoConsumer test: first demand past the threshold, or
            // watched long enough.
            if (asOf - host.FirstCalled.Value <= threshold && !sampled)
                continue;
            Add(candidates, new Candidate(
                SubjectIds.ForHost(host.Host),
                PhantomReason.NoServer,
                NoServer,
                silence: asOf - host.FirstCalled.Value,
                lastSeen: null,
                lastDemand: host.LastCalled,
                firstSeen: host.FirstCalled,
                witness: new Witness(host.Referrers.Where(r => !NodeIds.IsUnknown(r)), Options.WitnessCap),
                watched: sampled));
        }

        // 3) Consumer went quiet while the destination is still being published to.
        foreach (var dest in view.Destinations)
        {
            // All three times are needed to compare consume, activity and publish. A destination
            // never consumed is left to step 1.
            if (dest.LastConsumer is null || dest.LastConsumed is null || dest.LastPublished is null) continue;
            // The consumer's most recent activity anywhere counts as a signal when it is later
            // than its last consume on this destination. A consumer alive elsewhere is not judged
            // stale from this destination alone.
            DateTimeOffset lastSignal = view.TryGetLastActivity(dest.LastConsumer, out var consumerLastActivity)
                && consumerLastActivity > dest.LastConsumed.Value
                ? consumerLastActivity
                : dest.LastConsumed.Value;
            var stale = asOf - lastSignal > threshold;
            var recentDemand = asOf - dest.LastPublished.Value <= threshold;
            // Publication has to have continued past the last consume, beyond the clock-skew allowance.
            var publishedSinceConsumed = dest.LastPublished.Value > Instants.Plus(dest.LastConsumed.Value, Options.ClockSkewAllowance);
            if (stale && recentDemand && publishedSinceConsumed)
            {
                Add(candidates, new Candidate(
                    dest.LastConsumer,
                    PhantomReason.NotConsuming,
                    NotConsuming,
                    silence: asOf - lastSignal,
                    lastSeen: lastSignal,
                    lastDemand: dest.LastPublished,
                    firstSeen: null,
                    witness: new Witness(new[] { NodeIds.ForDestination(dest.Key) }, Options.WitnessCap)));
            }
        }

        // 4) Optional layer 3: the declared link is absent and thresholded.
        if (expectations is not null)
            foreach (var outcome in Check(view, renames.IsEmpty ? expectations : MostTrusted(expectations, renames)))
            {
                if (outcome.Kind != ExpectationOutcomeKind.Missed) continue;
                var spec = outcome.Expectation;
                Add(candidates, new Candidate(
                    renames.CanonicalNodeId(spec.CallerId),
                    PhantomReason.ExpectedCallerSilent,
                    ExpectedCallerSilent,
                    silence: outcome.LastReached is { } last ? asOf - last : null,
                    lastSeen: outcome.LastReached,
                    lastDemand: null,
                    firstSeen: null,
                    witness: new Witness(new[] { renames.CanonicalNodeId(spec.CalleeId) }, Options.WitnessCap),
                    outcome: outcome));
            }

        var transitions = new List<StateTransition>();
        foreach (var candidate in candidates.Values)
        {
            // Expectation candidates are guarded by the expectation's history, and evidenced ones
            // by the evidence window.
            var guard = candidate.Outcome is null
                ? GuardEvidenced(view, candidate)
                : GuardHistorical(view, candidate, candidate.Outcome);

            // A candidate is only relabelled when it was watched and its history is too short to
            // say "never"; otherwise the rule's own reason stands. Only NeverAnswered becomes
            // SilentWatchedService; every other reason becomes SilentWatchedConsumer.
            var outgoing = !candidate.Watched || !TooYoungForNever(view, candidate) ? candidate.Reason
                // A watched candidate judged on too little history gets a watched reason of its own.
                : candidate.Reason == PhantomReason.NeverAnswered ? PhantomReason.SilentWatchedService
                : PhantomReason.SilentWatchedConsumer;
            // Any guard reason turns a would-be phantom into Indeterminate. A phantom is only
            // raised with no guard at all.
            var outgoingState = guard == null ? PlatformState.Phantom : PlatformState.Indeterminate;

            current.TryGet(candidate.Subject, out var held);
            // An unchanged state, reason and guard emits nothing, so repeated evaluations are
            // quiet while nothing moves.
            if (held?.State == outgoingState && held.PhantomReason == outgoing && held.IndeterminateReason == guard)
                continue;

            var binding = candidate.Outcome?.Expectation;
            transitions.Add(new StateTransition(
                candidate.Subject,
                held?.State,
                outgoingState,
                outgoing,
                guard,
                candidate.Outcome is null ? AbsenceClass.Neither : AbsenceClass.Expectation,
                at: asOf,
                new InferenceInputs(
                    candidate.RuleId,
                    candidate.Silence,
                    candidate.LastSeen,
                    candidate.LastDemand,
                    thresholdUsed: binding?.Grace ?? threshold,
                    view.EvidenceHorizon,
                    candidate.FirstSeen,
                    view.Signals.Completeness,
                    candidate.Outcome?.Occurrence,
                    guard == IndeterminateReason.TelemetryVolumeDropped ? view.Signals.VolumeDrop.Id : null,
                    ExpectedFrom(candidate.Outcome, asOf)),
                candidate.Witness));
        }

        // Hosts outside the boundary or of unknown standing are never judged either way (APM #4838);
        // an absence held against one of them is withdrawn.
        foreach (var (host, outside) in unreadable.Select(h => (h, true)).Concat(uncertain.Select(h => (h, false))))
        {
            var subject = SubjectIds.ForHost(host);
            // Only a held absence is withdrawn. A host already in any other state is left alone.
            if (!current.TryGet(subject, out var held) || !held.IsAbsence)
                continue;
            // A NoServer belief is withdrawn for both lists. A NotAnswering belief is withdrawn
            // only for hosts outside the boundary.
            if (!string.Equals(held.RuleId, NoServer, StringComparison.Ordinal)
                && !(outside && string.Equals(held.RuleId, NotAnswering, StringComparison.Ordinal)))
                continue;
            transitions.Add(new StateTransition(
                subject,
                held.State,
                PlatformState.Dependency,
                phantomReason: null,
                indeterminateReason: null,
                absenceClass: null,
                at: asOf,
                new InferenceInputs(
                    NoServer,
                    silence: null,
                    lastSeen: null,
                    lastDemand: null,
                    thresholdUsed: threshold,
                    view.EvidenceHorizon,
                    subjectFirstSeen: null,
                    view.Signals.Completeness,
                    expectedAt: null),
                Witness.None));
        }

        // A rename merges what the evidence names into one node, and only the canonical one is
        // judged above. An absence still held against another spelling is cleared and pointed at
        // the canonical node, so the same service does not appear twice.
        if (!renames.IsEmpty)
            foreach (var subject in current.Subjects)
            {
                var canonical = renames.CanonicalNodeId(subject);
                // A subject that is already canonical is judged by the rules above and skipped
                // here.
                if (string.Equals(canonical, subject, StringComparison.Ordinal)) continue;
                if (!current.TryGet(subject, out var held) || !held.IsAbsence || held.RuleId is null) continue;
                transitions.Add(new StateTransition(
                    subject,
                    held.State,
                    PlatformState.Observed,
                    null,
                    null,
                    null,
                    asOf <= held.Since ? Instants.Plus(held.Since, LateClearOffset) : asOf,
                    new InferenceInputs(
                        held.RuleId!,
                        null,
                        null,
                        null,
                        threshold,
                        view.EvidenceHorizon,
                        null,
                        view.Signals.Completeness,
                        null),
                    Witness.None,
                    resolvedAs: canonical));
            }

        // Ordinal ordering by subject keeps the output stable across runs with equal input.
        return transitions.OrderBy(t => t.Subject, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Given several declarations for one edge once renames are applied, judge only the one with
    /// the most signal behind it: a live one before a dead one, then more observed cycles, then
    /// the ordinally first spelling (Analytics #4838).
    /// </summary>
    private static IEnumerable<Expectation> MostTrusted(
        IEnumerable<Expectation> expectations,
        RenameMap renames)
    {
        var all = expectations
            .Select(e => e ?? throw new ArgumentException("Expectations cannot contain null.", nameof(expectations)))
            .ToArray();

        // One decision per declared edge, whether or not its names are current (APM #4422).
        var chosen = new HashSet<(string Caller, string Callee)>(all
            .GroupBy(e => (renames.CanonicalNodeId(e.CallerId), renames.CanonicalNodeId(e.CalleeId)))
            .Select(merged => merged
                .GroupBy(e => (e.CallerId, e.CalleeId))
                .OrderBy(raw => raw.Any(e => e.Status == ExpectationStatus.Active) ? 0 : 1)
                .ThenByDescending(raw => raw.Max(e => e.ObservedCycles))
                .ThenBy(raw => raw.Key.CallerId, StringComparer.Ordinal)
                .ThenBy(raw => raw.Key.CalleeId, StringComparer.Ordinal)
                .First().Key));

        // A spelling that lost in one group might also be a key in another group only if both map
        // to the same canonical pair, which grouping rules out.
        return all.Where(e => chosen.Contains((e.CallerId, e.CalleeId)));
    }

    /// <summary>
    /// When the breach began. For a periodic expectation that is one period and its grace before
    /// now; otherwise the expected occurrence less its jitter.
    /// </summary>
    private static DateTimeOffset? ExpectedFrom(ExpectationOutcome? outcome, DateTimeOffset asOf)
    {
        // Without an occurrence there is no breach start, and ExpectedFrom stays null.
        if (outcome?.Occurrence is not { } occurrence) return null;
        var spec = outcome.Expectation;
        return spec.Kind switch
        {
            CadenceKind.Interval => Instants.Minus(Instants.Minus(asOf, spec.Period), spec.Grace),
            _ => Instants.Minus(occurrence, spec.Jitter),
        };
    }

    private bool TooYoungForNever(IEvidenceView view, Candidate candidate)
        => view.AsOf - view.EvidenceHorizon < Options.MinimumEvidence
        || candidate.FirstSeen is { } seen && seen - view.EvidenceHorizon < Options.MinimumEvidence;

    /// <summary>
    /// The guard for expectation outcomes, judged against the expectation's own history.
    /// </summary>
    private IndeterminateReason? GuardHistorical(
        IEvidenceView view,
        Candidate candidate,
        ExpectationOutcome outcome)
    {
        var spec = outcome.Expectation;
        var g = view.Signals;
        // Grid-wide staleness and capping are checked before anything subject-specific, so they
        // win over every other reason.
        if (g.WatermarkStale) return IndeterminateReason.WatermarkStale;
        if (g.EvidenceCapped) return IndeterminateReason.EvidenceCapped;
        if (g.StaleSubjects.Contains(candidate.Subject)) return IndeterminateReason.SubjectWatermarkStale;
        // "Never seen" needs a learned expectation, and the period and its grace behind it.
        if (spec.Status == ExpectationStatus.Derived || spec.ObservedCycles < Options.LearningCycles)
            return IndeterminateReason.InsufficientHistory;
        // For example, a 1-hour period with 10 minutes' grace needs at least 70 minutes between
        // the horizon and AsOf.
        if (view.AsOf - view.EvidenceHorizon < spec.Period + spec.Grace)
            return IndeterminateReason.InsufficientHistory;
        if (g.VolumeDropped) return IndeterminateReason.TelemetryVolumeDropped;
        if (g.TailSampledSubjects.Contains(candidate.Subject)) return IndeterminateReason.TailSampled;
        if (Patchy(g)) return IndeterminateReason.SamplingUnknown;

        // The callee itself has been quiet since before the expected occurrence: its silence may
        // be sampling's work rather than the caller's.
        if (outcome.Occurrence is { } occurrence
            && view.TryGetLastActivity(spec.CalleeId, out var before)
            && before < occurrence - spec.Jitter)
            return IndeterminateReason.SamplingUnknown;
        if (g.FalseAlarmBudgetExceeded) return IndeterminateReason.FalseAlarmBudgetExceeded;
        return null;
    }

    private IndeterminateReason? GuardEvidenced(IEvidenceView view, Candidate candidate)
    {
        var g = view.Signals;
        if (g.WatermarkStale) return IndeterminateReason.WatermarkStale;
        if (g.EvidenceCapped) return IndeterminateReason.EvidenceCapped;

        // One subject's watermark is stale: its silence is a statement about a window that was
        // never ingested.
        if (g.StaleSubjects.Contains(candidate.Subject)) return IndeterminateReason.SubjectWatermarkStale;

        // Never-fired needs enough history to say "never", unless the candidate was watched.
        if (TooYoungForNever(view, candidate) && !candidate.Watched)
            return IndeterminateReason.InsufficientHistory;
        if (g.VolumeDropped) return IndeterminateReason.TelemetryVolumeDropped;
        if (g.TailSampledSubjects.Contains(candidate.Subject)) return IndeterminateReason.TailSampled;
        if (Patchy(g)) return IndeterminateReason.SamplingUnknown;
        if (g.FalseAlarmBudgetExceeded) return IndeterminateReason.FalseAlarmBudgetExceeded;

        return null;
    }

    private bool Patchy(GridSignals signals)
        => signals.Completeness == ReceiveCompleteness.Patchy
           || signals.Completeness == ReceiveCompleteness.Unmeasured
              && Options.UnmeasuredCompleteness == UnmeasuredCompleteness.TreatAsPatchy;

    private void Reach(
        List<StateTransition> resolutions,
        IEvidenceWriter evidence,
        IStateView current,
        LearnedCall? call)
    {
        if (call is null) return;
        var at = call.At;
        evidence.Reached(call.CallerId, call.CalleeId, at);
        var renames = _renames ?? (_renames = ReadRenames());
        var caller = renames.CanonicalNodeId(call.CallerId);
        var callee = renames.CanonicalNodeId(call.CalleeId);
        // With nothing held against the caller, there is no ExpectedCallerSilent belief to clear.
        if (!current.TryGet(caller, out var held)) return;
        // Per pairing: only a silence witnessed by this callee is answered by reaching it.
        // Witnesses are compared under their canonical spelling.
        if (!held.Witness.Ids.Any(w => string.Equals(renames.CanonicalNodeId(w), callee, StringComparison.Ordinal))) return;
        Resolve(resolutions, current, caller, ExpectedCallerSilent, PlatformState.Observed, at, resolvedAs: null);
    }

    /// <summary>
    /// A consume on a destination answers a not-consuming belief held against another consumer
    /// of that same destination.
    /// </summary>
    private void ReadByAnother(List<StateTransition> resolutions, IStateView current, string destination, string? reader, DateTimeOffset at)
    {
        // An InMemoryStateStore offers its stopped consumers directly. Any other view falls back
        // to scanning every subject.
        IReadOnlyCollection<string> observed = current is InMemoryStateStore store
            ? store.StoppedConsumers
            : current.Subjects;
        if (observed.Count == 0) return;
        var witness = NodeIds.ForDestination(destination);
        foreach (var consumer in observed)
        {
            if (string.Equals(consumer, reader, StringComparison.Ordinal)) continue;
            // Only beliefs that began at or after this consume are cleared. An older belief is not
            // answered by this consume.
            if (!current.TryGet(consumer, out var held) || at > held.Since) continue;
            if (held.RuleId != NotConsuming) continue;
            // Only a belief witnessed by this destination.
            if (!held.Witness.Ids.Contains(witness, StringComparer.Ordinal)) continue;
            Resolve(resolutions, current, consumer, NotConsuming, PlatformState.Observed, at, resolvedAs: null);
        }
    }

    private void Answer(
        List<StateTransition> resolutions,
        IEvidenceWriter evidence,
        IStateView current,
        string host,
        DateTimeOffset at)
    {
        evidence.Answered(host, at);
        // A host that answers clears both the NoServer and the NotAnswering belief, returning it
        // to Dependency.
        Resolve(resolutions, current, SubjectIds.ForHost(host), NoServer, PlatformState.Dependency, at, resolvedAs: null);
        Resolve(resolutions, current, SubjectIds.ForHost(host), NotAnswering, PlatformState.Dependency, at, resolvedAs: null);
    }

    private void Resolve(
        List<StateTransition> resolutions,
        IStateView current,
        string subject,
        string ruleId,
        PlatformState to,
        DateTimeOffset at,
        string? resolvedAs)
    {
        if (!current.TryGet(subject, out var held) || !held.IsAbsence) return;
        if (!string.Equals(held.RuleId, ruleId, StringComparison.Ordinal)) return;
        // A resolution stamped before the belief began is dropped unless it contradicts the
        // belief. For NoConsumer and NoServer any earlier sighting contradicts. A periodic
        // expectation is contradicted only from its ExpectedFrom onward. NotConsuming and
        // NotAnswering are contradicted within one threshold before Since.
        if (at < held.Since && !Contradicts(held, at)) return;
        resolutions.Add(new StateTransition(
            subject,
            held.State,
            to,
            null,
            null,
            null,
            at <= held.Since ? Instants.Plus(held.Since, LateClearOffset) : at,
            new InferenceInputs(
                ruleId,
                null,
                at,
                null,
                Options.Threshold,
                at,
                null,
                ReceiveCompleteness.Unknown,
                null,
                null),
            Witness.None,
            resolvedAs));
    }

    /// <summary>
    /// Record the client end of a call. Returns the host called when the span does not already
    /// show it answered, or null.
    /// </summary>
    private string? Record(
        List<StateTransition> resolutions,
        IEvidenceWriter evidence,
        IStateView current,
        SpanObservation span,
        string? named,
        DateTimeOffset at,
        DateTimeOffset? receivedAt)
    {
        var host = DependencyKeyResolver.HostKey(span.SpanAttributes);
        if (host is null) return null;

        // A datastore call counts as answered.
        if (DependencyKeyResolver.IsDatastore(span.SpanAttributes))
        {
            Answer(resolutions, evidence, current, host, at);
            return null;
        }

        if (DependencyKeyResolver.IsRpc(span.SpanAttributes))
        {
            var rpc = RpcVerdict(DependencyKeyResolver.RpcStatus(span.SpanAttributes));
            // No readable status: say nothing.
            if (rpc == RpcEvidence.None) return null;

            if (rpc == RpcEvidence.Answered)
            {
                Answer(resolutions, evidence, current, host, at);
                return null;
            }
        }

        // HTTP status is consulted only for non-RPC spans. RPC spans decided by the trace link
        // fall through to be recorded as calls.
        if (!DependencyKeyResolver.IsRpc(span.SpanAttributes) && IsAnswerStatus(DependencyKeyResolver.HttpStatus(span.SpanAttributes)))
        {
            Answer(resolutions, evidence, current, host, at);
            return null;
        }

        // Reaching here means no status showed an answer. The call stays open, awaiting a linked
        // answer.
        evidence.Called(host, named, at);

        if (receivedAt is not null && evidence is ICallReceiptWriter calls)
            calls.CallReceived(host, receivedAt.Value);

        if (evidence is IAddressWriter profiles && DependencyKeyResolver.HasAddress(span.SpanAttributes))
            profiles.CalledAtAddress(host);

        // A declared peer grows the boundary without asserting the peer (APM #3983).
        if (DependencyKeyResolver.DeclaredPeerService(span.Attributes) is { } peer
            && evidence is IDeclaredPeerWriter declared)
            declared.DeclaredPeer(host, peer);

        return host;
    }

    /// <summary>
    /// Keep the bound: a span whose clock runs ahead is filed at <paramref name="latest"/>, keeping
    /// its duration. The trace context is kept.
    /// </summary>
    private static SpanObservation NoLaterThan(SpanObservation span, DateTimeOffset latest)
    {
        if (span.StartTime <= latest) return span;
        return new SpanObservation(
            span.TraceId,
            span.SpanId,
            span.ParentSpanId,
            span.Kind,
            startTime: latest,
            endTime: Instants.Plus(latest, span.EndTime - span.StartTime),
            span.ResourceAttributes,
            span.SpanAttributes,
            span.Status,
            span.HasExceptionEvent ? new[] { "exception" } : null);
    }

    /// <summary>
    /// Record where a non-server dependency span landed. Returns the landing host for client
    /// spans, otherwise null.
    /// </summary>
    private static string? Land(SpanObservation span, IEvidenceWriter evidence, DateTimeOffset at)
    {
        // A server span answers; it does not land anywhere.
        if (span.Kind == ObservedSpanKind.Server) return null;

        if (DependencyKeyResolver.ForDependency(span.Attributes) is null) return null;

        // A queueing span does not land on a host.
        if (DependencyKeyResolver.ForMessaging(span.Attributes) is not null) return null;

        if (DependencyKeyResolver.HostKey(span.Attributes) is not { } host) return null;

        if (evidence is ILandingWriter landings)
        {
            if (DependencyKeyResolver.DeclaredPeerService(span.Attributes) is { } peer)
                landings.CalledWithPeer(host, NodeIds.ForService(new ServiceIdentity(peer).ForService()), at);
            else
                landings.CalledByAddress(host, at);
        }

        if (span.Kind != ObservedSpanKind.Client) return null;
        return host;
    }

    /// <summary>
    /// A call joined to its answer: the called host answered, the landing host landed, and where
    /// the answer followed the call the resolver learns who answered at that host.
    /// </summary>
    private void Met(
        List<StateTransition> resolutions,
        IEvidenceWriter evidence,
        IStateView current,
        CallAnswer pair,
        string? answeredAlready)
    {
        var call = pair.Call;
        var answer = pair.Answer;
        // The answer is stamped at the answer's time, and a host the server span already answered
        // is not answered twice.
        if (call.Host is not null && !string.Equals(call.Host, answeredAlready, StringComparison.Ordinal))
            Answer(resolutions, evidence, current, call.Host, answer.At);
        if (call.LandingHost is null) return;
        if (evidence is ILandingWriter landings)
            landings.LandedByAnswer(call.LandingHost, call.At < answer.At ? call.At : answer.At);
        // The resolver learns who answered only when the answer follows the call. An answer
        // stamped first says nothing about who was reached.
        if (answer.AnsweredAs is not null && pair.AnswerFollowsCall)
            _resolver.Learn(_gridId, call.LandingHost, answer.AnsweredAs, answer.At);
    }

    /// <summary>
    /// A host is Landed when, inside the observation window, a call to it was linked to an answer,
    /// a peer named for it has emitted, or it was called by address and the address resolves to a
    /// service that has emitted.
    /// </summary>
    private bool Landed(IEvidenceView view, ILandingView landing, string host, DateTimeOffset windowStart, Dictionary<string, string?> aliases)
    {
        if (!landing.TryGetLanding(host, out var evidence)) return false;

        if (evidence.LastLinkedAnswer is { } answered && answered >= windowStart) return true;

        foreach (var peerEvidence in evidence.Peers)
            if (peerEvidence.LastCalled >= windowStart && EmittedSince(view, peerEvidence.ServiceId, windowStart))
                return true;

        if (evidence.LastByAddress is { } direct && direct >= windowStart)
        {
            // Resolved once per host per evaluation.
            if (!aliases.TryGetValue(host, out var alias))
            {
                var resolution = _resolver.Resolve(
                    _gridId,
                    new PeerKey(PeerKeyKind.Address, host),
                    view.AsOf);
                alias = resolution.Kind == IF.APM.Identity.ResolutionKind.Resolved
                    ? NodeIds.ForService(resolution.Identity!.ForService())
                    : null;
                aliases.Add(host, alias);
            }
            if (alias is not null && EmittedSince(view, alias, windowStart))
                return true;
        }

        return false;
    }

    /// <summary>
    /// What an RPC status says about the callee: it answered, it did not say, or only the trace
    /// link can decide.
    /// </summary>
    private static RpcEvidence RpcVerdict(string? status)
    {
        switch (status)
        {
            case "OK":
            case "INVALID_ARGUMENT":
            case "NOT_FOUND":
            case "DATA_LOSS":
            case "ALREADY_EXISTS":
            case "FAILED_PRECONDITION":
            case "ABORTED":
            case "UNKNOWN":
            case "OUT_OF_RANGE":
            case "PERMISSION_DENIED":
            case "UNIMPLEMENTED":
            case "INTERNAL":
            case "RESOURCE_EXHAUSTED":
                return RpcEvidence.Answered;

            case "DEADLINE_EXCEEDED":
            case "UNAVAILABLE":
                // These statuses can come from the path rather than the callee, so only a linked
                // answer shows the host answered.
                return RpcEvidence.DecidedByTraceLink;

            default:
                return RpcEvidence.None;
        }
    }

    private static bool EmittedSince(IEvidenceView view, string serviceId, DateTimeOffset windowStart)
        => view.TryGetLastActivity(serviceId, out var activity) && activity >= windowStart;

    /// <summary>
    /// Whether a service name is the grid's own: the graph holds it, or the evidence view has a
    /// last-activity for it.
    /// </summary>
    private static bool IsGridService(IEvidenceView view, HashSet<string>? graphServices, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (graphServices is not null && graphServices.Contains(name)) return true;
        // The name is trimmed before lookup. A blank name never counts as the grid's own.
        return view.TryGetLastActivity(NodeIds.ForService(new ServiceIdentity(name.Trim())), out _);
    }

    private static HashSet<string> GridServiceNames(Topology.TopologyGraph graph)
        => new(graph.Nodes
            .Where(n => n.Kind == NodeKind.Service && n.IsObserved && n.Identity is not null)
            .Select(n => n.Identity!.Service), StringComparer.Ordinal);

    /// <summary>
    /// Hosts behind observed services only.
    /// </summary>
    private static HashSet<string> AnsweredHosts(Topology.TopologyGraph graph)
        => new(graph.Nodes
            .Where(n => n.Kind == NodeKind.Service && n.IsObserved)
            .SelectMany(n => n.Hosts), StringComparer.Ordinal);

    private static void Add(SortedDictionary<string, Candidate> candidates, Candidate candidate)
    {
        // The first candidate for a subject wins. Later rules never replace it.
        if (!candidates.ContainsKey(candidate.Subject))
            candidates.Add(candidate.Subject, candidate);
    }

    private bool Contradicts(CurrentState held, DateTimeOffset at)
    {
        switch (held.RuleId)
        {
            case NoConsumer:
            case NoServer:
                return true;

            case ExpectedCallerSilent:
                return held.ExpectedFrom is { } from && at >= from;

            case NotConsuming:
            case NotAnswering:
                // Since - at is positive when the observation predates the belief. For example,
                // with a 5-minute threshold and a belief since 12:10, an observation at 12:06
                // contradicts it and one at 12:04 does not.
                return held.Since - at <= Options.Threshold;
        }
        return false;
    }

    /// <summary>
    /// An HTTP status counts as an answer when it is in 100-599, except the gateway statuses
    /// 502, 503 and 504.
    /// </summary>
    private static bool IsAnswerStatus(int? status)
        => status is >= 100 and < 600 and not 502 and not 503 and not 504;

    private enum RpcEvidence { None, Answered, DecidedByTraceLink }

    /// <summary>
    /// Ten ticks is one microsecond. This is enough to order a late clear after its belief without
    /// moving it noticeably.
    /// </summary>
    private static readonly TimeSpan LateClearOffset = TimeSpan.FromTicks(10);

    private sealed class Candidate
    {
        public Candidate(
            string subject,
            PhantomReason reason,
            string ruleId,
            TimeSpan? silence,
            DateTimeOffset? lastSeen,
            DateTimeOffset? lastDemand,
            DateTimeOffset? firstSeen,
            Witness witness,
            ExpectationOutcome? outcome = null,
            bool watched = false)
        {
            Subject = subject;
            Reason = reason;
            RuleId = ruleId;
            Silence = silence;
            LastSeen = lastSeen;
            LastDemand = lastDemand;
            FirstSeen = firstSeen;
            Witness = witness;
            Outcome = outcome;
            Watched = watched;
        }

        public bool Watched { get; }

        public string Subject { get; }
        public PhantomReason Reason { get; }
        public string RuleId { get; }
        public TimeSpan? Silence { get; }
        public DateTimeOffset? LastSeen { get; }
        public DateTimeOffset? LastDemand { get; }
        public DateTimeOffset? FirstSeen { get; }
        public Witness Witness { get; }
        public ExpectationOutcome? Outcome { get; }
    }
}
