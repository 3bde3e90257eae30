#nullable enable

using System;
using System.Collections.Generic;
using IF.APM.Layout;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// The jump bound measured from a pod's fact-offset progress.
    /// Each retained sample is the observed counter and the server's clock at
    /// the same instant; server time marks the window, and a clock that then
    /// jumps cannot widen it or empty it.
    /// </summary>
    public sealed class JumpBoundTracker
    {
        private const long HourMs = 3_600_000;
        private const long MinuteMs = 60_000;

        private readonly List<(long ServerMs, long Offset)> _samples = new List<(long, long)>();

        /// <summary>
        /// Offsets whose clock failed the expected-time corroboration.
        /// Diagnostic only: this never removes a rejected sample's neighbours.
        /// </summary>
        public long RejectedSamples { get; private set; }

        /// <summary>
        /// Example: serverUtcMillis 10,000, expected 9,000, allowance 500 gives a distance of
        /// 1,000, which is over the allowance, so the sample is rejected.
        /// </summary>
        public bool Observe(long serverUtcMillis, long podFactOffset, long expectedServerNowMs, long allowanceMs)
        {
            // An offset has no signature, so confidence comes from another signal:
            // the server's own clock.
            if (Math.Abs((double)serverUtcMillis - (double)expectedServerNowMs) > allowanceMs)
            {
                RejectedSamples++;
                return false;
            }

            Observe(serverUtcMillis, podFactOffset);
            return true;
        }

        public void Observe(long serverUtcMillis, long podFactOffset)
        {
            // A negative offset is dropped without being counted as rejected.
            if (podFactOffset < 0) return;

            // Samples must advance in server time.
            if (_samples.Count > 0 && serverUtcMillis <= _samples[_samples.Count - 1].ServerMs) return;

            _samples.Add((serverUtcMillis, podFactOffset));

            // One sample before the hour keeps its delta whole rather than clipping it down
            // to a span shorter than the label calls it.
            long floor = serverUtcMillis - HourMs;
            while (_samples.Count > 2 && _samples[1].ServerMs < floor) _samples.RemoveAt(0);
        }

        /// <summary>0 until two samples exist: no span has been measured yet.</summary>
        public long PeakFactsPerMinute
        {
            get
            {
                long peak = 0;
                for (int i = 1; i < _samples.Count; i++)
                {
                    long facts = _samples[i].Offset - _samples[i - 1].Offset;
                    long span = _samples[i].ServerMs - _samples[i - 1].ServerMs;

                    // No credit without progress or without elapsed time. A rate measured
                    // over less than a minute would scale upward without bound, so such an
                    // interval counts its facts as they are.
                    if (facts <= 0 || span <= 0) continue;

                    // Example: 90 facts over 30,000 ms count as 90, not 180; 90 facts over 120,000
                    // ms scale to ceil(45) = 45.
                    long rate = span <= MinuteMs
                        ? facts
                        : (long)Math.Ceiling(facts * (double)MinuteMs / span);

                    if (rate > peak) peak = rate;
                }
                return peak;
            }
        }

        public long JumpBound => RecordRules.JumpBound(PeakFactsPerMinute);

        public void Clear()
        {
            _samples.Clear();
        }
    }
}
