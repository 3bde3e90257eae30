using System;

namespace IF.APM.Inference
{
    /// <summary>A maximal burst of calls: consecutive calls no more than the run gap apart.
    /// One broadcast is one run — ten reconciliation workers reading one message share it
    /// and must not become ten triggering edges.</summary>
    public sealed class LearnedRun
    {
        public LearnedRun(DateTimeOffset start, DateTimeOffset end)
        {
            // Equal start and end is allowed: a run of one call has zero length.
            if (end < start)
            {
                throw new ArgumentException("A run cannot end before it starts.", nameof(end));
            }

            Start = start;
            End = end;
        }

        public DateTimeOffset Start { get; }

        public DateTimeOffset End { get; }

        /// <summary>
        /// Zero for a single-call run; never negative, given the constructor check.
        /// </summary>
        public TimeSpan Length => End - Start;
    }
}
