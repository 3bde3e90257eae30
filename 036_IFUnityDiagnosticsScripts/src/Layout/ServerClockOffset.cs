#nullable enable

using System;
using System.Collections.Generic;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// Median of recent served-clock samples versus local UTC; display timing
    /// only. The device clock is never written.
    /// </summary>
    public sealed class ServerClockOffset
    {
        /// <summary>Samples kept.</summary>
        public const int Window = 5;

        /// <summary>
        /// What a deliberately wrong clock looks like. A clock more than this away is not
        /// "this device's clock is off" — it is someone else's clock, and it can claim
        /// records far into the local future.
        /// </summary>
        public const long AbsurdOffsetMs = 86_400_000;

        /// <summary>
        /// A candidate inside this band of the current estimate is plausible honest
        /// drift, not a blocked restart.
        /// </summary>
        public const long NearBandMs = 600_000;

        /// <summary>Candidates from outside <see cref="NearBandMs"/> that must agree with one another to count.</summary>
        public const int AgreeingSamples = 3;

        /// <summary>
        /// How much spread between the corroborating samples is still read as one
        /// clock being right, as opposed to several being involved. Measurement
        /// jitter, not the size of the error being corrected.
        /// </summary>
        public const long AgreeMs = 2_000;

        /// <summary>
        /// A ring buffer: _next is the slot to write next and _count is capped at Window.
        /// </summary>
        private readonly long[] _samples = new long[Window];
        private int _count;
        private int _next;
        private readonly List<long> _candidates = new List<long>();

        public bool HasOffset => _count > 0;

        /// <summary>
        /// Whether the estimate rests on at least <see cref="AgreeingSamples"/> samples.
        /// </summary>
        public bool IsCorroborated => _count >= AgreeingSamples;

        /// <summary>
        /// Samples a frame carried but the gate rejected (absent, absurd or not yet corroborated).
        /// </summary>
        public long IgnoredSamples { get; private set; }

        /// <summary>0 until a sample exists.</summary>
        public long OffsetMs => _count == 0 ? 0 : Compute();

        /// <summary>
        /// A change near the current estimate enters at once; one far from it does
        /// not, and a run of samples agreeing with each other does.
        /// </summary>
        /// <returns>
        /// Whether the sample was admitted.
        /// </returns>
        public bool Observe(long serverUtcMillis, long clientNowMs)
        {
            // Absent, not accurate. A frame with no served clock carries 0 here, and 0 is
            // not a statement about the time.
            if (serverUtcMillis <= 0)
            {
                // Zero or a negative value counts as absent rather than as a time.
                IgnoredSamples++;
                return false;
            }

            // Double here: a difference computed in long wraps to negative far enough out,
            // and a wrapped value passes "inside the window".
            double diff = (double)serverUtcMillis - (double)clientNowMs;

            // No amount of corroboration makes this a kept offset: it is not a clock, it
            // is a claim about where in time a record belongs.
            if (Math.Abs(diff) > AbsurdOffsetMs)
            {
                IgnoredSamples++;
                return false;
            }

            // The cast is safe from overflow because diff has already been bounded to within one
            // day.
            long offset = (long)diff;
            // With no estimate yet, current is 0, so the first sample is admitted at once only if
            // it lies within ten minutes of the local clock.
            long current = HasOffset ? OffsetMs : 0;

            // A sample near the estimate is plausibly honest, and is taken as now. This is
            // what lets a genuinely wrong device clock be corrected at all.
            if (Math.Abs(offset - current) <= NearBandMs)
            {
                Add(offset);
                _candidates.Clear();
                return true;
            }

            // Not near it: the case this gate exists for. Keep only candidates consistent
            // with the newest, then require enough of them to agree to take one of them.
            _candidates.RemoveAll(c => Math.Abs(c - offset) > AgreeMs);
            _candidates.Add(offset);

            if (_candidates.Count >= AgreeingSamples)
            {
                // The old window is discarded so that the agreeing candidates alone make the new
                // median, with no stale samples mixed in.
                _count = 0;
                _next = 0;
                foreach (var c in _candidates) Add(c);
                _candidates.Clear();
                return true;
            }

            IgnoredSamples++;
            return false;
        }

        private void Add(long offset)
        {
            _samples[_next] = offset;
            _next = (_next + 1) % Window;
            if (_count < Window) _count++;
        }

        public long ServerNowMs(long clientNowMs)
        {
            // Before any sample exists, the offset is 0 and the local time is returned unchanged.
            return clientNowMs + OffsetMs;
        }

        /// <summary>
        /// The lower-middle of the sorted samples: always a value actually observed, so
        /// one unreadable sample cannot drag the result off the real offset the way an
        /// average would.
        /// </summary>
        private long Compute()
        {
            var sorted = new long[_count];
            Array.Copy(_samples, sorted, _count);
            Array.Sort(sorted);
            // Example: for 4 samples {10,20,30,40} the index is (4-1)/2=1, giving 20; for 5
            // samples the index is 2, the true median.
            return sorted[(_count - 1) / 2];
        }

        /// <summary>
        /// Discards the estimate and the candidates gathered against it.
        /// </summary>
        public void Clear()
        {
            _count = 0;
            _next = 0;
            _candidates.Clear();
        }
    }
}
