using System;
using IF.APM.Topology;

namespace IF.APM.Inference
{
    /// <summary>How time learns. Every period and threshold here is a setting, not a law of
    /// the product.</summary>
    public sealed class LearningOptions
    {
        /// <summary>The default whole-database learned-edge cap.</summary>
        public const int DefaultMaxLearnedEdges = 10_000;

        /// <summary>The inference rules these options build on.</summary>
        public InferenceOptions Rules { get; }

        /// <summary>The fastest call rhythm worth learning: 5 minutes by default.</summary>
        public TimeSpan MinimumPeriod { get; }

        /// <summary>The slowest call rhythm worth learning: 7 days, exactly one week.</summary>
        public TimeSpan MaximumPeriod { get; }

        /// <summary>The maximum gap between consecutive calls for them to share a run: 1 minute
        /// by default. A run stands for one triggering event, and ten workers reading one
        /// message are one such event.</summary>
        public TimeSpan RunGap { get; }

        /// <summary>Below this share of own-slot runs on any alignment, a single-call caller is
        /// continuous — the call is attached to something else happening, whatever timer
        /// seeded it. 0.25 by default.</summary>
        public double ContinuousFraction { get; }

        /// <summary>Runs before a call can become an expectation at all: 3 — two agreeing gaps.</summary>
        public int DiscoveryRuns { get; }

        /// <summary>Runs needed to mint from a cluster: 4 by default.</summary>
        public int RunsPerCluster { get; }

        /// <summary>How many runs of history an edge keeps — 64 by default. It must cover
        /// <see cref="RunsPerCluster"/>.</summary>
        public int RecentRunsCap { get; }

        /// <summary>Shifted runs before a cluster re-anchors itself — by default equal to the
        /// miss budget.</summary>
        public int ReanchorAfterShifts { get; }

        /// <summary>The whole-database learned-edge cap (default
        /// <see cref="DefaultMaxLearnedEdges"/>).</summary>
        public int MaxLearnedEdges { get; private set; } = LearningOptions.DefaultMaxLearnedEdges;

        public LearningOptions(
            InferenceOptions? rules = null,
            TimeSpan? minimumPeriod = null,
            TimeSpan? maximumPeriod = null,
            TimeSpan? runGap = null,
            double continuousFraction = 0.25,
            int discoveryRuns = 3,
            int runsPerCluster = 4,
            int recentRunsCap = 64,
            int? reanchorAfterShifts = null)
        {
            Rules = rules ?? new InferenceOptions();
            MinimumPeriod = minimumPeriod ?? TimeSpan.FromMinutes(5);
            MaximumPeriod = maximumPeriod ?? TimeSpan.FromDays(7);
            RunGap = runGap ?? TimeSpan.FromMinutes(1);
            ContinuousFraction = continuousFraction;
            DiscoveryRuns = discoveryRuns;
            RunsPerCluster = runsPerCluster;
            RecentRunsCap = recentRunsCap;
            // By default the shift budget follows the rules' miss budget, so re-anchoring and
            // suspension trip after the same count.
            ReanchorAfterShifts = reanchorAfterShifts ?? Rules.SuspendAfterMisses;

            if (MinimumPeriod <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(minimumPeriod));
            }
            if (MaximumPeriod < MinimumPeriod)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumPeriod));
            }
            // The gap must stay under half the minimum period; otherwise two calls one period
            // apart could merge into a single run. With 5-minute minimum, the gap must be under
            // 2.5 minutes.
            if (RunGap <= TimeSpan.Zero || RunGap.Ticks * 2 >= MinimumPeriod.Ticks)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(runGap),
                    RunGap,
                    "The run gap must be positive and under half the minimum period.");
            }
            // Both ends excluded: 0 would never mark continuity and 1 would always.
            if (double.IsNaN(continuousFraction) || continuousFraction <= 0d || continuousFraction >= 1d)
            {
                throw new ArgumentOutOfRangeException(nameof(continuousFraction));
            }
            // Three runs give two gaps, the least that can agree on a period.
            if (discoveryRuns < 3)
            {
                throw new ArgumentOutOfRangeException(nameof(discoveryRuns), discoveryRuns, "Two agreeing gaps need three runs.");
            }
            // Each stage needs at least the evidence of the one before: discovery ≤ cluster ≤
            // history kept.
            if (runsPerCluster < discoveryRuns)
            {
                throw new ArgumentOutOfRangeException(nameof(runsPerCluster));
            }
            if (recentRunsCap < runsPerCluster)
            {
                throw new ArgumentOutOfRangeException(nameof(recentRunsCap));
            }
            if (ReanchorAfterShifts < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(reanchorAfterShifts));
            }
        }

        /// <summary>
        /// The same options with the learned-edge cap replaced.
        /// </summary>
        public LearningOptions WithMaxLearnedEdges(int maxLearnedEdges)
        {
            if (maxLearnedEdges < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maxLearnedEdges),
                    maxLearnedEdges,
                    "A cap must be at least one.");
            }
            // Rebuilding re-runs every validation; the cap is set afterwards because the
            // constructor does not take it.
            return new LearningOptions(
                Rules,
                MinimumPeriod,
                MaximumPeriod,
                RunGap,
                ContinuousFraction,
                DiscoveryRuns,
                RunsPerCluster,
                RecentRunsCap,
                ReanchorAfterShifts)
            {
                MaxLearnedEdges = maxLearnedEdges
            };
        }

        /// <summary>Whether there is still room to learn a new edge while
        /// <paramref name="edgesHeld"/> edges are held.</summary>
        public bool MayLearnNewEdge(int edgesHeld) => edgesHeld < MaxLearnedEdges;

        /// <summary>One-tenth of the period, 1–30 minutes — wide enough to hold
        /// propagation and ingest lag, narrow enough to mean "on the cadence".</summary>
        public static TimeSpan ToleranceFor(TimeSpan period)
        {
            // Integer tick division truncates. Example: a 5-minute period gives 30 s, raised to 1
            // minute; a day gives 144 minutes, capped at 30; 2 hours gives 12 minutes.
            var tenth = TimeSpan.FromTicks(period.Ticks / 10);
            if (tenth < TimeSpan.FromMinutes(1))
            {
                return TimeSpan.FromMinutes(1);
            }
            return tenth <= TimeSpan.FromMinutes(30) ? tenth : TimeSpan.FromMinutes(30);
        }
    }
}
