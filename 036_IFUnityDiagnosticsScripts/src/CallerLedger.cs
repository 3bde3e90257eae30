using System;
using System.Collections.Generic;
using System.Diagnostics;
using IF.APM.Dto.Adx.Data;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// Who calls each phantom, kept from the moment the ledger is created.
    ///
    /// Running per-second counters give the call and failure rates, a queue of samples gives
    /// the response time p95, and a queue of recent failures gives the failed calls. The
    /// failed-call window never reaches back past when watching started.
    ///
    /// This is bounded by construction: the node, caller, sample and failure tables are capped
    /// and the eldest dropped. Strings are stored as given, only capped in length; the
    /// sanitiser decides what is shown and runs after this.
    /// </summary>
    public sealed class CallerLedger
    {
        /// <summary>Phantoms the ledger will track.</summary>
        public const int MaxNodes = 1000;

        /// <summary>Callers kept per node.</summary>
        public const int MaxCallersPerNode = 50;

        /// <summary>Failures kept per node.</summary>
        public const int MaxFailedPerNode = 50;

        /// <summary>Response time samples kept per caller, for the 60 second p95.</summary>
        public const int MaxSamplesPerCaller = 64;

        /// <summary>
        /// The longest a name or instance is kept at.
        /// </summary>
        public const int MaxNameLength = 256;

        /// <summary>The window the call rates and response time p95 are measured over.</summary>
        public static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(60);

        /// <summary>The window the failed calls are held for.</summary>
        public static readonly TimeSpan FailedWindow = TimeSpan.FromMinutes(15);

        /// <summary>
        /// One slot per second across the 60 second rate window; must match RateWindow or rates and
        /// p95 measure different spans.
        /// </summary>
        private const int Seconds = 60;

        private readonly object _gate = new object();
        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>(StringComparer.Ordinal);
        private readonly Func<TimeSpan> _now;

        // How far back the watch has actually reached. Nothing is recorded before the ledger
        // exists.
        private TimeSpan _watchingSince;

        public CallerLedger(Func<TimeSpan> now = null)
        {
            // The monotonic clock and never the wall clock, so a clock change does not skew
            // the readings.
            if (now == null)
            {
                // Elapsed, not ElapsedMilliseconds: the latter is truncated.
                var elapsed = Stopwatch.StartNew();
                // The closure owns the stopwatch, so readings count from ledger creation, which is
                // what _watchingSince starts at.
                now = () => elapsed.Elapsed;
            }

            _now = now;
            _watchingSince = _now();
        }

        /// <summary>Called off the daemon's threads, for every client span.</summary>
        public void Record(string nodeKey, string callerKey, string callerName, string instance,
            bool failed, TimeSpan duration, Span span)
        {
            // A span without both ends, or calling itself, is not recorded.
            if (string.IsNullOrEmpty(nodeKey) || string.IsNullOrEmpty(callerKey) || nodeKey == callerKey)
                return;

            lock (_gate)
            {
                var now = _now();

                if (!_nodes.TryGetValue(nodeKey, out var node))
                {
                    // At the node cap new nodes are ignored outright, unlike callers, where the
                    // eldest is evicted to make room.
                    if (_nodes.Count >= MaxNodes)
                        return;

                    _nodes[nodeKey] = node = new Node();
                }

                if (!node.Callers.TryGetValue(callerKey, out var caller))
                {
                    if (node.Callers.Count >= MaxCallersPerNode)
                        DropOldest(node);

                    node.Callers[callerKey] = caller = new Caller();
                }

                // Name and instance are overwritten on every call, so a row always shows what the
                // latest span said.
                caller.Name = Cap(string.IsNullOrEmpty(callerName) ? callerKey : callerName);
                caller.Instance = Cap(instance);
                caller.LastCall = now;
                caller.Count(now, failed);

                // Negative durations are floored at zero so they cannot pull the p95 below real
                // waits.
                caller.Samples.Enqueue(new Sample(now, Math.Max(0, duration.TotalMilliseconds)));
                // Trimmed by count only; samples older than the rate window are filtered at read
                // time instead.
                while (caller.Samples.Count > MaxSamplesPerCaller)
                    caller.Samples.Dequeue();

                if (!failed)
                    return;

                node.Failures.Enqueue(new Failure(now, new PhantomFailedCall(callerKey, caller.Name, span)));
                while (node.Failures.Count > MaxFailedPerNode)
                    node.Failures.Dequeue();
            }
        }

        /// <summary>
        /// The callers of a phantom, merged across its feeders, and the phantom's own recent
        /// failures.
        ///
        /// A caller seen through more than one feeder is merged into one row: its counts are
        /// added and its name and instance are taken from the feeder that saw it last.
        /// </summary>
        public PhantomCallers Read(IEnumerable<string> nodeKeys)
        {
            if (nodeKeys == null) throw new ArgumentNullException(nameof(nodeKeys));

            lock (_gate)
            {
                var now = _now();
                var merged = new Dictionary<string, Merged>(StringComparer.Ordinal);
                var failed = new List<Failure>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var dropped = 0;

                foreach (var key in nodeKeys)
                {
                    // Null and repeated keys are skipped so one feeder listed twice is not counted
                    // twice.
                    if (key == null || !seen.Add(key) || !_nodes.TryGetValue(key, out var node))
                        continue;

                    dropped += node.Dropped;

                    foreach (var pair in node.Callers)
                    {
                        if (!merged.TryGetValue(pair.Key, out var acc))
                            merged[pair.Key] = acc = new Merged();

                        acc.Add(pair.Value, now);
                    }

                    // Expiry happens only here, on read, so the failure queue of an unread node
                    // holds up to MaxFailedPerNode stale entries.
                    while (node.Failures.Count > 0 && now - node.Failures.Peek().At > FailedWindow)
                        node.Failures.Dequeue();

                    failed.AddRange(node.Failures);
                }

                var callers = new List<PhantomCaller>(merged.Count);
                foreach (var pair in merged)
                    callers.Add(pair.Value.ToCaller(pair.Key, now));

                callers.Sort(WorstFirst);
                failed.Sort((a, b) => b.At.CompareTo(a.At));

                var calls = new List<PhantomFailedCall>(failed.Count);
                foreach (var failure in failed)
                    calls.Add(failure.Call);

                // Capped at the failed window, so the view never claims to cover more than the
                // failures it can hold.
                var watched = now - _watchingSince;
                if (watched > FailedWindow)
                    watched = FailedWindow;

                // True marks that the phantom's feeders were known, even when every list comes
                // back empty.
                return new PhantomCallers(true, callers, calls, dropped, watched);
            }
        }

        /// <summary>Stops watching a collector, and forgets what was recorded for it.</summary>
        public void Forget(string nodeKey)
        {
            if (nodeKey == null)
                return;

            lock (_gate)
                _nodes.Remove(nodeKey);
        }

        /// <summary>
        /// Carries a collector's record across the daemon restarting it under a different name,
        /// and is a no-op when the name did not change.
        /// </summary>
        public void Rename(string oldKey, string newKey)
        {
            if (oldKey == null || newKey == null || oldKey == newKey)
                return;

            lock (_gate)
            {
                if (!_nodes.TryGetValue(oldKey, out var recorded))
                    return;

                _nodes.Remove(oldKey);

                if (!_nodes.TryGetValue(newKey, out var into))
                {
                    _nodes[newKey] = recorded;
                    return;
                }

                // The node already has a record under its new name, and a rename is for the same
                // collector, so the two overlap rather than one belonging elsewhere. Union them.
                into.Dropped += recorded.Dropped;

                foreach (var pair in recorded.Callers)
                {
                    // A caller already under the new name is kept and the old copy discarded, not
                    // merged; the kept one has its own counters.
                    if (into.Callers.ContainsKey(pair.Key))
                        continue;

                    if (into.Callers.Count >= MaxCallersPerNode)
                        DropOldest(into);

                    into.Callers[pair.Key] = pair.Value;
                }

                var failures = new List<Failure>(into.Failures);
                failures.AddRange(recorded.Failures);
                // Re-sorted by time so the queue stays oldest-first, which the trim below and the
                // expiry in Read depend on.
                failures.Sort((a, b) => a.At.CompareTo(b.At));

                into.Failures.Clear();
                foreach (var failure in failures)
                    into.Failures.Enqueue(failure);

                while (into.Failures.Count > MaxFailedPerNode)
                    into.Failures.Dequeue();
            }
        }

        /// <summary>
        /// Starts the failed-call window again, for when collecting is switched back on at a
        /// node this device already knew about.
        /// </summary>
        public void RestartWatch()
        {
            lock (_gate)
            {
                _watchingSince = _now();

                // Failures recorded before this moment would otherwise still show under the
                // restarted window.
                foreach (var node in _nodes.Values)
                    node.Failures.Clear();
            }
        }

        /// <summary>Forgets everything, for a new datasource.</summary>
        public void Reset()
        {
            lock (_gate)
            {
                _nodes.Clear();
                _watchingSince = _now();
            }
        }

        private static int WorstFirst(PhantomCaller a, PhantomCaller b)
        {
            int order;
            if ((order = b.FailedPerMinute.CompareTo(a.FailedPerMinute)) != 0) return order;
            // A caller with no recent samples sorts as -1, below any real p95 of zero or more.
            if ((order = (b.WaitP95Ms ?? -1).CompareTo(a.WaitP95Ms ?? -1)) != 0) return order;
            if ((order = b.CallsPerMinute.CompareTo(a.CallsPerMinute)) != 0) return order;

            // The last two are what stop the order being the dictionary's.
            if ((order = string.CompareOrdinal(a.Name, b.Name)) != 0) return order;
            return string.CompareOrdinal(a.NodeKey, b.NodeKey);
        }

        private static void DropOldest(Node node)
        {
            string eldest = null;
            // Callers whose LastCall equals TimeSpan.MaxValue are never picked; eldest then stays
            // null and nothing is dropped.
            var stalest = TimeSpan.MaxValue;

            foreach (var pair in node.Callers)
            {
                if (pair.Value.LastCall < stalest)
                {
                    eldest = pair.Key;
                    stalest = pair.Value.LastCall;
                }
            }

            if (eldest == null)
                return;

            node.Callers.Remove(eldest);
            // Counts evictions so the view can say how many callers were left out.
            node.Dropped++;
        }

        /// <summary>
        /// Caps and does no more, because the sanitiser is the one that redacts. The surrogate
        /// check keeps the cut clear of half a character.
        /// </summary>
        private static string Cap(string text)
        {
            if (text == null || text.Length <= MaxNameLength)
                return text;

            // Cutting at 256 would split a surrogate pair ending at 255; one shorter keeps the
            // pair out whole.
            var cut = char.IsHighSurrogate(text[MaxNameLength - 1]) ? MaxNameLength - 1 : MaxNameLength;
            return text.Substring(0, cut);
        }

        private sealed class Node
        {
            public int Dropped;
            public readonly Dictionary<string, Caller> Callers = new Dictionary<string, Caller>(StringComparer.Ordinal);
            public readonly Queue<Failure> Failures = new Queue<Failure>();
        }

        private sealed class Caller
        {
            /// <summary>60 seconds of completions, counted per second so passing through a second
            /// clears that second rather than waiting for it to be overwritten.</summary>
            private readonly long[] _second = new long[Seconds];
            private readonly int[] _calls = new int[Seconds];
            private readonly int[] _failed = new int[Seconds];

            public readonly Queue<Sample> Samples = new Queue<Sample>();

            public string Name;
            public string Instance;
            public TimeSpan LastCall;

            public void Count(TimeSpan now, bool failed)
            {
                var second = (long)now.TotalSeconds;
                // For example second 125 lands in slot 5, the same slot as second 65; the stamp
                // check below tells them apart.
                var slot = (int)(second % Seconds);

                // A slot stamped with an older second is stale and restarted before counting, so a
                // lap of the ring never adds to old counts.
                if (_second[slot] != second)
                {
                    _second[slot] = second;
                    _calls[slot] = 0;
                    _failed[slot] = 0;
                }

                _calls[slot]++;

                if (failed)
                    _failed[slot]++;
            }

            public void AddRecent(TimeSpan now, ref int calls, ref int failed)
            {
                // Only slots stamped within the last 60 seconds are counted.
                var second = (long)now.TotalSeconds;

                for (var i = 0; i < Seconds; i++)
                {
                    // Slots never written carry stamp 0 and so also count within the first minute;
                    // their counts are zero, so the sum is unaffected.
                    if (second - _second[i] < Seconds)
                    {
                        calls += _calls[i];
                        failed += _failed[i];
                    }
                }
            }
        }

        private sealed class Merged
        {
            private readonly List<double> _waits = new List<double>();
            private Caller _latest;
            private int _calls;
            private int _failed;

            public void Add(Caller caller, TimeSpan now)
            {
                if (_latest == null || caller.LastCall > _latest.LastCall)
                    _latest = caller;

                // Counts are summed across feeders into the same merged row.
                caller.AddRecent(now, ref _calls, ref _failed);

                foreach (var sample in caller.Samples)
                {
                    if (now - sample.At < RateWindow)
                        _waits.Add(sample.Milliseconds);
                }
            }

            public PhantomCaller ToCaller(string key, TimeSpan now)
            {
                double? p95 = null;

                if (_waits.Count > 0)
                {
                    _waits.Sort();
                    // Nearest-rank p95: with 20 waits this takes index ceil(19) - 1 = 18, the 19th
                    // smallest.
                    p95 = _waits[(int)Math.Ceiling(0.95 * _waits.Count) - 1];
                }

                // _latest is never null here, because a Merged is only built through at least one
                // Add.
                return new PhantomCaller(key, _latest.Name, _latest.Instance, _calls, _failed, p95, now - _latest.LastCall);
            }
        }

        private readonly struct Sample
        {
            public Sample(TimeSpan at, double milliseconds)
            {
                At = at;
                Milliseconds = milliseconds;
            }

            public TimeSpan At { get; }

            public double Milliseconds { get; }
        }

        private readonly struct Failure
        {
            public Failure(TimeSpan at, PhantomFailedCall call)
            {
                At = at;
                Call = call;
            }

            public TimeSpan At { get; }

            public PhantomFailedCall Call { get; }
        }
    }
}
