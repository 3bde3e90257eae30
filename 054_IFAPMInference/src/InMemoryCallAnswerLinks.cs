using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Inference
{
    /// <summary>
    /// Holds call halves and answer halves and links them by span id, with bounded memory and the age bound that
    /// keeps a span that never pairs from waiting forever.
    /// </summary>
    /// <remarks>
    /// Whichever half arrives first waits for the other; a pair is returned and removed the moment its second
    /// half arrives. Each half is bounded by the same <c>capacity</c> and evicts oldest-first.
    /// <para>
    /// The age bound runs on the newest instant seen: every span older than that instant less the bound is
    /// dropped, as its companion can no longer arrive. The clock is the observations' own rather than the wall,
    /// so a replay produces what the live pass produced.
    /// </para>
    /// </remarks>
    public sealed class InMemoryCallAnswerLinks : ICallAnswerLinks
    {
        /// <summary>
        /// The capacity each half is bounded by.
        /// </summary>
        public const int DefaultCapacity = 100000;

        /// <summary>
        /// The default age bound.
        /// </summary>
        public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Measured against the newest observed instant, not the wall clock, so replays evict
        /// exactly as the live pass did.
        /// </summary>
        private readonly TimeSpan _maxAge;

        private readonly Room<CallHalf> _calls;
        private readonly Room<AnswerHalf> _answers;

        /// <summary>
        /// Null until the first observation and again after Clear; the age cutoff cannot be
        /// computed before then.
        /// </summary>
        private DateTimeOffset? _newest;

        /// <summary>
        /// Creates the index.
        /// </summary>
        /// <param name="capacity">How many halves are kept waiting; at least one.</param>
        /// <param name="maxAge">
        /// How long a half waits before its companion can no longer arrive; null for <see cref="DefaultMaxAge"/>.
        /// </param>
        public InMemoryCallAnswerLinks(int capacity = DefaultCapacity, TimeSpan? maxAge = null)
        {
            // A zero capacity would make Set evict from an empty list, so at least one slot is
            // required.
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), capacity,
                                                      "The capacity must be at least one.");
            }

            _maxAge = maxAge ?? DefaultMaxAge;

            // A zero or negative age would put the cutoff at or after the newest instant and drop
            // halves the moment they are stored.
            if (_maxAge <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(maxAge), _maxAge, "The age must be positive.");
            }

            _calls = new Room<CallHalf>(capacity);
            _answers = new Room<AnswerHalf>(capacity);
        }

        /// <summary>
        /// The halves waiting: calls with no answer yet, and answers with no call yet.
        /// </summary>
        public (int Calls, int Answers) Waiting => (_calls.Count, _answers.Count);

        /// <inheritdoc />
        public CallAnswer ObserveCall(string traceId, CallHalf call)
        {
            if (call == null)
            {
                throw new ArgumentNullException(nameof(call));
            }

            // The clock advances and expired halves are evicted before lookup, so a companion
            // older than the bound cannot be matched even if it is still held.
            Advance(call.At);

            var key = LinkKey(traceId, call.SpanId);

            // A call with no trace id or a "no span" id can never be answered, so it is neither
            // matched nor stored.
            if (key == null)
            {
                return null;
            }

            // A waiting answer is consumed as the call arrives, so each pair is returned once and
            // leaves nothing behind.
            if (_answers.TryRemove(key, out var answer))
            {
                return new CallAnswer(call, answer);
            }

            // Stored under its own span id, which is the parent span id the answer will carry.
            _calls.Set(key, call, call.At);

            return null;
        }

        /// <inheritdoc />
        public CallAnswer ObserveAnswer(string traceId, string parentSpanId, AnswerHalf answer)
        {
            if (answer == null)
            {
                throw new ArgumentNullException(nameof(answer));
            }

            // Same order as ObserveCall: advance first, then match, so both sides evict
            // identically.
            Advance(answer.At);

            // The answer is keyed by its parent span id, which names the calling span, not by its
            // own span id.
            var key = LinkKey(traceId, parentSpanId);

            if (key == null)
            {
                return null;
            }

            if (_calls.TryRemove(key, out var call))
            {
                return new CallAnswer(call, answer);
            }

            _answers.Set(key, answer, answer.At);

            return null;
        }

        /// <summary>
        /// Empties both halves.
        /// </summary>
        public void Clear()
        {
            _calls.Clear();
            _answers.Clear();

            _newest = null;
        }

        /// <summary>
        /// Marks <paramref name="at"/> as the newest instant seen and drops what can no longer be linked.
        /// </summary>
        private void Advance(DateTimeOffset at)
        {
            // Only moves forward, so a late, out-of-order observation never pulls the cutoff back.
            if (!_newest.HasValue || at > _newest.Value)
            {
                _newest = at;
            }

            // For example, with a newest instant of 12:10 and a bound of 5 minutes, the cutoff is
            // 12:05 and anything stored before it is dropped.
            var cutoff = Instants.Minus(_newest.Value, _maxAge);

            _calls.EvictOlderThan(cutoff);
            _answers.EvictOlderThan(cutoff);
        }

        /// <summary>
        /// Trace and span are joined with a colon so the same span id under different traces stays
        /// distinct, e.g. "t1:ab".
        /// </summary>
        private static string LinkKey(string traceId, string spanId)
            => string.IsNullOrEmpty(traceId) || IsNoSpanId(spanId) ? null : traceId + ":" + spanId;

        /// <summary>
        /// Whether an id is the "no span" marker an absent parent carries: empty, or all zeros.
        /// </summary>
        private static bool IsNoSpanId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return true;
            }

            // An all-zero id is the "absent parent" marker at any length, so a root span never
            // waits for a call.
            foreach (var c in id)
            {
                if (c != '0')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// One half of the index: insertion-ordered, keyed, bounded, evicting oldest-first.
        /// </summary>
        private sealed class Room<T>
        {
            private readonly int _capacity;
            private readonly LinkedList<string> _order = new LinkedList<string>();
            private readonly Dictionary<string, (LinkedListNode<string> Node, T Value, DateTimeOffset At)> _items
                = new Dictionary<string, (LinkedListNode<string> Node, T Value, DateTimeOffset At)>(StringComparer.Ordinal);

            /// <summary>
            /// Creates a room with the given bound.
            /// </summary>
            /// <param name="capacity">The bound.</param>
            public Room(int capacity)
            {
                _capacity = capacity;
            }

            /// <summary>
            /// How many halves are waiting.
            /// </summary>
            public int Count => _items.Count;

            /// <summary>
            /// Stores a half, replacing any earlier one under the same key and evicting the oldest where the bound
            /// would otherwise be exceeded.
            /// </summary>
            /// <param name="key">The key.</param>
            /// <param name="value">The half.</param>
            /// <param name="at">When it was stored, for the age bound.</param>
            public void Set(string key, T value, DateTimeOffset at)
            {
                // A duplicate key keeps its original position and stored instant, so re-sending a
                // half cannot extend how long it waits.
                if (_items.TryGetValue(key, out var existing))
                {
                    _items[key] = (existing.Node, value, existing.At);
                    return;
                }

                // Only new keys count against the bound; when full, the oldest inserted half is
                // dropped to make room.
                if (_items.Count >= _capacity)
                {
                    _items.Remove(_order.First.Value);
                    _order.RemoveFirst();
                }

                _items[key] = (_order.AddLast(key), value, at);
            }

            /// <summary>
            /// Removes and returns the half under a key, where there is one.
            /// </summary>
            /// <param name="key">The key.</param>
            /// <param name="value">The half, when one was found.</param>
            /// <returns>Whether one was found.</returns>
            public bool TryRemove(string key, out T value)
            {
                if (!_items.TryGetValue(key, out var entry))
                {
                    value = default;

                    return false;
                }

                // The list node is removed alongside the entry so order and map stay the same
                // size.
                _order.Remove(entry.Node);
                _items.Remove(key);

                value = entry.Value;

                return true;
            }

            /// <summary>
            /// Drops what arrived before the given instant, which can no longer be reached by its companion. The
            /// halves were stored in insertion order, so the ones due to go sit at the front.
            /// </summary>
            /// <param name="cutoff">The instant before which halves are dropped.</param>
            public void EvictOlderThan(DateTimeOffset cutoff)
            {
                // This stops at the first half not yet expired. That is correct only while
                // insertion order matches age order; an out-of-order older half behind a newer one
                // waits until the front is evicted or taken.
                while (_order.First != null && _items[_order.First.Value].At < cutoff)
                {
                    _items.Remove(_order.First.Value);
                    _order.RemoveFirst();
                }
            }

            /// <summary>
            /// Drops everything held.
            /// </summary>
            public void Clear()
            {
                _order.Clear();
                _items.Clear();
            }
        }
    }
}
