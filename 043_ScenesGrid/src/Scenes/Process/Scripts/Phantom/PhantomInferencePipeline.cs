using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;
using IF.APM.Inference;
using IF.APM.Topology;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Spatial.Scripts.Map;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    /// <summary>
    /// What one recomputation produced, for the caller to show.
    /// </summary>
    public partial struct PhantomScan
    {
        public IReadOnlyList<PhantomMark> Marks { get; }
        public IReadOnlyList<GraphEdge> Edges { get; }

        /// <summary>Refused spans make this false; an incomplete read is never shown as a
        /// complete graph.</summary>
        public bool IsComplete { get; }

        /// <summary>
        /// The evaluation's own resolutions for queues already marked phantom. They say the
        /// mark is no longer true, and they are the only route to a clear notice: a resolved
        /// queue leaves the graph, so a mark's absence means nothing was evaluated about it.
        /// </summary>
        public IReadOnlyList<PhantomResolution> Resolutions { get; }
    }

    /// <summary>
    /// Spans in, phantom marks out, on the caller's thread.
    /// <para>
    /// The inference runtime is transport-agnostic and owns no clock, so this owns the two
    /// things a live read needs: a clock, and the lateness that makes the windows it draws
    /// the windows it evaluated.
    /// </para>
    /// <para>
    /// Spans are reordered in a buffer before they enter the graph, and each observation is
    /// evaluated at the time it was received, so late evidence is not read as though it had
    /// just happened.
    /// </para>
    /// </summary>
    public class PhantomInferencePipeline
    {
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

        /// <summary>How far past the clock the drawn window reaches.</summary>
        public static readonly TimeSpan Slack = TimeSpan.FromSeconds(60);

        /// <summary>
        /// How long a span may arrive after a later one before it is released anyway. A span
        /// older than this surfaces as the buffer's late drops, and <see cref="IsComplete"/>
        /// names it rather than showing a read with no count.
        /// </summary>
        public static readonly TimeSpan AllowedLateness = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The default watched period.
        /// </summary>
        public static readonly TimeSpan WatchedPeriod = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The longest watched period the drawn window holds. The window keeps
        /// <see cref="WatchedWindowMargin"/> of headroom over the period, and a longer period
        /// outgrows <see cref="MaxSpans"/>.
        /// </summary>
        public static readonly TimeSpan MaxWatchedPeriod = TimeSpan.FromSeconds(95);

        /// <summary>
        /// How far past the watched period the drawn window reaches. Two gates track this
        /// rule and must move together — <see cref="WindowFor"/> (the declared default it
        /// derives from the period) and the watched-period constructor guard (the value an
        /// explicit window must clear).
        /// </summary>
        public static readonly TimeSpan WatchedWindowMargin = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How often the graph is rebuilt and the state machine evaluated. A short cadence
        /// keeps the drawn count near the configured period; the builder is bounded by
        /// <see cref="MaxSpans"/>.
        /// </summary>
        public static readonly TimeSpan BuildEvery = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The most spans the graph builder holds; released spans past it are refused and
        /// counted in <see cref="RefusedByCap"/>.
        /// </summary>
        public const int MaxSpans = 50000;

        /// <summary>
        /// How many spans may be dropped as late before the status calls the read
        /// incomplete, as a fraction of the spans the window holds.
        /// <para>
        /// The buffer releases a moment after a span is due by design, so a handful of late
        /// spans is ordinary arrival rather than a gap. A fraction of the window rather than
        /// an absolute count scales with how much the window holds.
        /// </para>
        /// </summary>
        public const double LateDropTolerance = 0.01;

        /// <summary>A span paired with when it arrived, and whether it is being re-read.</summary>
        private struct Received
        {
            public Received(SpanObservation observation, DateTimeOffset? at,
                bool isReplay, object source = null)
            {
                Source = source;
                Observation = observation;
                At = at;
                IsReplay = isReplay;
            }

            public bool IsReplay { get; }
            public object Source { get; }
            public SpanObservation Observation { get; }
            public DateTimeOffset? At { get; }
        }

        // --- submission seam: producers call on any thread, and write nothing else ---

        private readonly ConcurrentQueue<Received> _incoming = new ConcurrentQueue<Received>();

        /// <param name="watchedPeriod">
        /// The period this pipeline evaluates over — the same period the state machine's
        /// horizons scale by, so the drawn count and the read share one interpretation.
        /// </param>
        /// <param name="window">
        /// The drawn window. When both this and <paramref name="watchedPeriod"/> are given
        /// the window must exceed the period by <see cref="WatchedWindowMargin"/>: the
        /// builder's ends are snapshots, so a window that only just covers the period counts
        /// calls whose spans are already outside it.
        /// </param>
        public PhantomInferencePipeline(string gridId, IdentityResolver resolver,
            TimeSpan? window = null, TimeSpan? slack = null,
            TimeSpan? allowedLateness = null, TimeSpan? buildEvery = null,
            int maxSpans = MaxSpans, TimeSpan? watchedPeriod = null)
        {
            // Inference is scoped to one grid, so a blank id is refused before anything is built.
            if (string.IsNullOrWhiteSpace(gridId))
                throw new ArgumentException("Inference is grid-scoped.", nameof(gridId));
            if (resolver == null) throw new ArgumentNullException(nameof(resolver));
            if (maxSpans <= 0) throw new ArgumentOutOfRangeException(nameof(maxSpans));
            // Only an explicit period is checked against the cap; with no period the window falls
            // back to Window and this guard never fires.
            if (watchedPeriod.HasValue && watchedPeriod.Value > MaxWatchedPeriod)
            {
                // The drawn count is the span count behind it, and MaxSpans is what holds
                // one build.
                throw new ArgumentOutOfRangeException(nameof(watchedPeriod),
                    watchedPeriod,
                    "Above 95 s the drawn window outgrows the span cap; that needs the " +
                    "window-budget work first.");
            }

            _gridId = gridId;
            _resolver = resolver;
            // An explicit window wins over the derived one, so the margin check below exists to
            // hold an explicit window to the same rule WindowFor applies.
            _window = window ?? WindowFor(watchedPeriod);
            _slack = slack ?? Slack;
            _buildEvery = buildEvery ?? BuildEvery;
            _maxSpans = maxSpans;
            // Example: a 60 s period needs a window of at least 90 s, so an explicit 75 s window
            // throws here.
            if (watchedPeriod.HasValue && _window < watchedPeriod.Value + WatchedWindowMargin)
            {
                throw new ArgumentOutOfRangeException(nameof(window), _window,
                    "The drawn window must outlast the watched period by " +
                    $"{WatchedWindowMargin.TotalSeconds} s.");
            }
            // The buffer and the quiet-release check share this one lateness, so a tail is flushed
            // after the same interval a late span is tolerated for.
            _lateness = allowedLateness ?? AllowedLateness;
            _buffer = new SpanReorderBuffer(_lateness);
            // The engine's watched period is the drawn window, not the watched period; both the
            // evidence and the engine read this one instance.
            _options = new InferenceOptions(watchedPeriod: _window);
            _evidence = new InMemoryEvidence(_options);
            _engine = new InferenceEngine(gridId, resolver, _options);
        }

        /// <summary>
        /// The options this pipeline evaluates with — the one instance the engine, the
        /// evidence and the reader all interpret by.
        /// </summary>
        internal InferenceOptions Options => _options;

        /// <summary>
        /// The window this pipeline draws, so a caller can tell the name that describes
        /// the picture from the one that describes the period.
        /// </summary>
        internal TimeSpan DrawnWindow => _window;

        private readonly string _gridId;
        private readonly IdentityResolver _resolver;
        private readonly TimeSpan _window, _slack, _buildEvery, _lateness;
        private readonly int _maxSpans;

        /// <summary>
        /// Built once and shared by the engine, the evidence it reports into, and the reader.
        /// </summary>
        private readonly InferenceOptions _options;
        private readonly SpanReorderBuffer _buffer;
        private readonly InferenceEngine _engine;
        private readonly InMemoryEvidence _evidence;
        /// <summary>
        /// Set by the first received observation only, and used as the start of every later
        /// evidence snapshot.
        /// </summary>
        private DateTimeOffset? _watchingSince;

        /// <summary>
        /// When the last observation was received, by whatever clock this pipeline was given.
        /// <para>
        /// Once submission has stopped for the lateness allowance, the buffer is flushed:
        /// a stream can simply stop, and nothing else would ever release a held tail.
        /// </para>
        /// </summary>
        private DateTimeOffset? _lastReceipt;
        /// <summary>
        /// Guards the one-time evidence hold in Evaluate.
        /// </summary>
        private bool _held;
        private readonly InMemoryStateStore _state = new InMemoryStateStore();
        /// <summary>
        /// The answer-link store is sized to 100000 entries, twice MaxSpans.
        /// </summary>
        private readonly InMemoryCallAnswerLinks _answers = new InMemoryCallAnswerLinks(100000, null);
        private readonly List<Expectation> _expectations = new List<Expectation>();
        private GraphBuilder _graph;
        /// <summary>
        /// MinValue makes the first Pump evaluate straight away instead of waiting out the cadence.
        /// </summary>
        private DateTimeOffset _lastBuild = DateTimeOffset.MinValue;
        /// <summary>
        /// Queues, and the nodes added for a host's absence, whose phantom state has been seen on the wire, so the presentation can
        /// also learn the clear: a resolved queue is folded out of the graph, so absence
        /// from a build means nothing — the evaluation's own resolution is the only thing
        /// that says the mark is no longer true.
        /// </summary>
        private readonly HashSet<string> _markedQueues = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<PhantomResolution> _resolutions = new List<PhantomResolution>();

        // --- diagnostics, for the UI and the harness ---
        private long _admitted, _outsideWindow, _refusedByCap;

        /// <summary>
        /// Released spans the graph builder refused at its span cap.
        /// </summary>
        public long RefusedByCap => _refusedByCap;

        /// <summary>
        /// Released, but outside the builder's window, and counted rather than dropped
        /// silently.
        /// </summary>
        public long OutsideWindow => _outsideWindow;

        /// <summary>Any thread.</summary>
        public void Submit(SpanObservation observation)
        {
            // A null observation is dropped here, so the caller thread never sees one; with no
            // receipt time, Drain stamps it with that pump's now.
            if (observation != null) _incoming.Enqueue(new Received(observation, at: null, isReplay: false));
        }

        /// <summary>
        /// Any thread, same as the other overload.
        /// <para>
        /// The receipt time travels with the span rather than being read where it is
        /// observed: a span pulled from persisted history would otherwise be observed as
        /// "now", and the state machine would read old evidence as though it had just
        /// happened.
        /// </para>
        /// </summary>
        public void Submit(SpanObservation observation, DateTimeOffset receivedAt,
            bool isReplay = false, object source = null)
        {
            if (observation != null) _incoming.Enqueue(new Received(observation, receivedAt, isReplay, source));
        }

        /// <summary>Caller thread. Returns a fresh scan on cadence, otherwise null.</summary>
        public PhantomScan? Pump(DateTimeOffset now)
        {
            // Draining comes first so the quiet check and the build see every span submitted up to
            // this pump.
            Drain(now);
            ReleaseWhenQuiet(now);

            // A resolution could otherwise wait out the cadence to be handed over, and a
            // clear that long after the mark would mean the user sat in front of a phantom
            // the evaluation had already decided was gone.
            if (_resolutions.Count == 0 && now - _lastBuild < _buildEvery) return null;
            // The cadence is measured from the last build, so a pump forced early by a resolution
            // also restarts the cadence.
            _lastBuild = now;
            return Evaluate(now);
        }

        /// <summary>Caller thread, only.</summary>
        private void Drain(DateTimeOffset now)
        {
            // The graph is created on the first drain, with its window placed at that pump's
            // clock.
            EnsureGraph(now);

            while (_incoming.TryDequeue(out var item))
            {
                // The receipt instant, or now where none was given. A receipt in the
                // future (a clock ahead) is clamped to now.
                var receivedAt = item.At.HasValue && item.At.Value < now ? item.At.Value : now;

                if (_watchingSince == null) _watchingSince = receivedAt;
                // This is the clamped instant, so a clock running ahead cannot push the quiet
                // release further away.
                _lastReceipt = receivedAt;

                // The transitions the observation produced, which are what names a mark the
                // evaluation resolved.
                var transitions = _engine.Observe(item.Observation, _evidence, _state, _answers,
                    receivedAt);
                // State is applied before the resolutions are read, because NoteResolvedQueues
                // reads the state the transition leaves behind.
                _state.Apply(transitions);
                NoteResolvedQueues(transitions, item);

                // The engine sees each observation straight away, while the graph only gets it
                // once the reorder buffer lets it go, which may be a later pump.
                foreach (var flushed in _buffer.Push(item.Observation)) Offer(flushed);
            }
        }

        /// <summary>
        /// Hands on the queues whose phantom state resolved with this observation.
        /// </summary>
        private void NoteResolvedQueues(IEnumerable<StateTransition> transitions,
            Received item)
        {
            foreach (var transition in transitions)
            {
                // Only queues already reported as phantom count; a transition on any other subject
                // has no mark to clear.
                if (!_markedQueues.Contains(transition.Subject)) continue;
                // A subject whose state is missing or is still an absence has not resolved, so no
                // clear is reported for it.
                if (!_state.TryGet(transition.Subject, out var current) || current.IsAbsence)
                    continue;

                object grid = null;
                // The service.name attribute, when it is a string, travels with the resolution;
                // otherwise that field is null.
                item.Observation.ResourceAttributes?.TryGetValue(
                    "service.name", out grid);
                _resolutions.Add(new PhantomResolution(transition.Subject,
                    transition.ResolvedAs, grid as string, item.Observation.StartTime,
                    item.IsReplay, item.Source));
            }
        }

        /// <summary>
        /// Lets a buffered hold release once submission has stopped for the lateness
        /// allowance: the stream's own newest span is no guide, because when it stops there
        /// is no sign of it.
        /// </summary>
        private void ReleaseWhenQuiet(DateTimeOffset now)
        {
            // With nothing held or nothing ever received, there is nothing to release.
            if (_buffer.Pending == 0 || _lastReceipt == null) return;
            if (now - _lastReceipt.Value < _lateness) return;
            foreach (var buffered in _buffer.Flush()) Offer(buffered);
        }

        /// <summary>Places a released span in the builder's window rather than the watch's.</summary>
        private void Offer(SpanObservation observation)
        {
            // Placed against the builder's own window, not the watch's: a span a few
            // seconds ahead of the submission clock is inside the graph even though the
            // watch has not reached it.
            if (!_graph.Window.Contains(observation.StartTime))
            {
                // Counted, not added: a span outside the window never reaches the builder, so it
                // cannot use up cap space.
                _outsideWindow++;
            }
            else if (_graph.Add(observation)) { _admitted++; }
            else _refusedByCap++;
        }

        private void EnsureGraph(DateTimeOffset now)
        {
            // Created once only; every later window change goes through Slide in Evaluate.
            _graph ??= new GraphBuilder(_gridId, _resolver, WindowAt(now), _maxSpans);
        }

        /// <summary>
        /// The watched period plus <see cref="WatchedWindowMargin"/>, never shorter than
        /// <see cref="Window"/>; <see cref="Window"/> when no period is given.
        /// </summary>
        private static TimeSpan WindowFor(TimeSpan? watchedPeriod)
        {
            if (!watchedPeriod.HasValue) return Window;
            var fromPeriod = watchedPeriod.Value + WatchedWindowMargin;
            // Example: a 20 s period gives 50 s, raised to the 60 s Window floor; a 90 s period
            // gives 120 s.
            return fromPeriod > Window ? fromPeriod : Window;
        }

        // Caller thread only — reads the buffer and the graph freely.
        private PhantomScan Evaluate(DateTimeOffset now)
        {
            // The window slides before building, so spans that have aged out leave this build.
            _graph.Slide(WindowAt(now));

            // Once, at the first evaluation, not per pump.
            if (!_held)
            {
                // The hold is fixed at the first evaluation's clock plus the skew allowance and
                // never moved after that.
                _evidence.HoldTo(now + _options.ClockSkewAllowance);
                _held = true;
            }

            // One interpretation per build: the builder's own window, computed once and
            // handed to the inferred graph.
            var topology = _graph.Build(SamplingState.Unknown);

            var evidence = _evidence.Snapshot(now, _watchingSince ?? now);
            // Evaluate runs after every drained Observe, so its transitions land on state that
            // already holds this pump's observations.
            _state.Apply(_engine.Evaluate(evidence, _state, _expectations));

            var inferred = InferredGraph.Create(topology, _state);
            var marks = new List<PhantomMark>(inferred.Nodes.Count);
            foreach (var node in inferred.Nodes)
            {
                marks.Add(MarkFor(node.Id, node.Name, node.IsAdded, node.State,
                    node.PhantomReason, node.IndeterminateReason));
            }
            // Resolved queues are added after the node marks, so a queue still in the graph is
            // seen first and no clear is reported for it.
            AddResolvedQueues(marks);

            var resolutions = _resolutions.ToArray();
            // Resolutions are handed over exactly once; clearing here keeps Pump from forcing a
            // build again for the same ones.
            _resolutions.Clear();
            return new PhantomScan(marks, inferred.Edges, IsComplete(topology), resolutions);
        }

        /// <summary>
        /// A mark for one inferred node. A Phantom carries its phantom reason and no
        /// indeterminate reason; any other state carries only its indeterminate reason, so a
        /// stale phantom reason cannot light a node the evaluation has resolved.
        /// </summary>
        internal static PhantomMark MarkFor(string nodeId, string name, bool isAdded,
            PlatformState state, PhantomReason? phantomReason,
            IndeterminateReason? indeterminateReason)
        {
            // Only Phantom keeps its phantom reason; for example, an Indeterminate node with a
            // leftover phantom reason gets Reason null.
            var phantom = state == PlatformState.Phantom;
            return new PhantomMark(
                nodeId,
                name,
                isAdded,
                phantom ? phantomReason : null,
                phantom ? null : indeterminateReason);
        }

        /// <summary>
        /// Adds the queues already marked phantom but absent from this evaluation — the
        /// ones it resolved, which carry a clear rather than a mark. Without this the mark
        /// is never cleared: absence from a build is what the view prunes on, and the
        /// resolution is what tells it the absence was earned. The queue's id stands in for
        /// its name.
        /// </summary>
        private void AddResolvedQueues(List<PhantomMark> marks)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var mark in marks)
            {
                seen.Add(mark.NodeId);
                // Generated consumer keys and the nodes added for a host's absence that carry a
                // phantom reason are tracked for a later clear; both leave the graph once resolved.
                if (mark.Reason.HasValue && (mark.IsAdded || PhantomPresentation.IsConsumerKey(mark.NodeId)))
                    _markedQueues.Add(mark.NodeId);
            }

            // The set is iterated through a copy because entries are removed inside the loop.
            foreach (var queue in new List<string>(_markedQueues))
            {
                if (seen.Contains(queue)) continue;
                if (!_state.TryGet(SubjectOf(queue), out var current) || current.IsAbsence) continue;
                _markedQueues.Remove(queue);
                // Added with no reason, so this entry is the clear; the queue is removed from the
                // set so the clear is sent once.
                marks.Add(new PhantomMark(queue, queue, true, null, null));
            }
        }

        /// <summary>The state subject a tracked node stands for: a host's dependency node stands for its host.</summary>
        private static string SubjectOf(string nodeId)
            => nodeId.StartsWith(NodeIds.DependencyPrefix, StringComparison.Ordinal)
                ? SubjectIds.ForHost(nodeId.Substring(NodeIds.DependencyPrefix.Length)) : nodeId;

        /// <summary>
        /// Whether the window holds what actually happened.
        /// <para>
        /// An incomplete topology or a span refused at the cap fails the read. Late drops
        /// are tolerated up to <see cref="LateDropTolerance"/> of the spans the window
        /// holds: the buffer releases a moment after a span is due by design.
        /// </para>
        /// </summary>
        private bool IsComplete(TopologyGraph topology)
        {
            if (topology.Completeness != null && !topology.Completeness.IsComplete) return false;
            // A single refused span fails the read; no tolerance applies to the cap.
            if (_refusedByCap > 0) return false;
            // The tolerance is a fraction of what one window holds, not an absolute:
            // what is lost is proportional to what the window holds.
            int windowSpans = _graph.HeldSpans;
            // An empty window has nothing to measure drops against, so it counts as complete.
            if (windowSpans <= 0) return true;
            // Example: 20000 held spans allow up to 200 late drops; 201 marks the read incomplete.
            return _buffer.LateDropped <= windowSpans * LateDropTolerance;
        }

        /// <summary>
        /// The window ends with the clock rather than with the watch's samples: samples stop
        /// when the feed stops, and a window that stopped with them never aged away — a stale
        /// phantom then sat on the dead edge of the flight field indefinitely. The state
        /// machine evaluates relative to "now" for the same reason.
        /// </summary>
        private GraphWindow WindowAt(DateTimeOffset now)
        {
            var start = now - _window;
            var end = now + _slack;
            // Start and end are passed twice, so both window pairs the builder takes are always
            // the same.
            return new GraphWindow(start, end, start, end);
        }
    }
}
