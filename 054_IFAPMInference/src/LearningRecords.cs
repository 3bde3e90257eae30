using System;
using System.Collections.Generic;
using IF.APM.Topology;

namespace IF.APM.Inference
{
    /// <summary>Everything inference keeps about one edge between passes — the row the store
    /// persists. <see cref="ExpectationId"/> is <c>null</c> for a record that stands for a
    /// discovery (a call that has not yet earned a period).</summary>
    public sealed class ExpectationRecord
    {
        /// <summary>
        /// Null until the edge earns a period; a discovery row has no id.
        /// </summary>
        public string? ExpectationId { get; init; }

        public string CallerId { get; init; } = "";

        public string CalleeId { get; init; } = "";

        public ExpectationStatus Status { get; init; }

        public CadenceKind? Kind { get; init; }

        public TimeSpan? Period { get; init; }

        public TimeSpan? Offset { get; init; }

        public TimeSpan? Jitter { get; init; }

        public TimeSpan ObservedMaxDeviation { get; init; }

        public DateTimeOffset? AnchorAt { get; init; }

        public int ObservedCycles { get; init; }

        public int FailedWindows { get; init; }

        public int ConsecutiveShifts { get; init; }

        public int WeekdaysObserved { get; init; }

        public DateTimeOffset? LastPassAt { get; init; }

        public int SkippedPasses { get; init; }

        public DateTimeOffset? FirstLearnedAt { get; init; }

        public DateTimeOffset? LastConfirmedAt { get; init; }

        public DateTimeOffset? RelearnedAt { get; init; }

        /// <summary>The runs, ascending, of the standing cluster — the evidence for a
        /// decision, and what a relearned edge gathers again against.</summary>
        public IReadOnlyList<LearnedRun> RecentRuns { get; init; } = Array.Empty<LearnedRun>();

        /// <summary>
        /// Set for a caller whose calls follow other activity rather than a slot of their own, per
        /// the continuous-fraction rule.
        /// </summary>
        public bool Continuous { get; init; }

        /// <summary>The callee ids of the standing callee group, ordinally sorted.</summary>
        public IReadOnlyList<string> CalleeHistory { get; init; } = Array.Empty<string>();

        public int ConsecutiveMisses { get; init; }

        public DateTimeOffset? LastMissedOccurrence { get; init; }

        public DateTimeOffset? SuspendedUntil { get; init; }

        /// <summary>A record without a cadence kind is a discovery.</summary>
        public bool IsDiscovery => Kind is null;

        /// <summary>The pass's view of this edge — a discovery has none.</summary>
        /// <param name="ingestLagAllowance">Inference's measured allowance for ingest lag.</param>
        public Expectation? ToExpectation(TimeZoneInfo timeZone, TimeSpan? ingestLagAllowance = null)
        {
            // Both kind and period must be present; a row with a kind but no period also yields no
            // expectation.
            if (Kind is { } kind && Period is { } period)
            {
                return new Expectation(
                    CallerId,
                    CalleeId,
                    kind,
                    period,
                    Offset ?? TimeSpan.Zero,
                    Jitter ?? TimeSpan.Zero,
                    ObservedCycles,
                    ConsecutiveMisses,
                    LastMissedOccurrence,
                    Status,
                    SuspendedUntil,
                    timeZone,
                    LastConfirmedAt,
                    ingestLagAllowance);
            }

            // Discoveries reach here and get no expectation.
            return null;
        }
    }

    /// <summary>One formal pass over an edge's evidence.</summary>
    public sealed class LearningPass
    {
        public string CallerId { get; init; } = "";

        public string CalleeId { get; init; } = "";

        public IReadOnlyList<DateTimeOffset> Calls { get; init; } = Array.Empty<DateTimeOffset>();

        public DateTimeOffset WindowStart { get; init; }

        public DateTimeOffset ObservedFrom { get; init; }

        public DateTimeOffset AsOf { get; init; }

        /// <summary>
        /// When set, the pass's absences may be withheld rather than counted as misses.
        /// </summary>
        public bool WatermarkStale { get; init; }

        public ReceiveCompleteness Completeness { get; init; }

        /// <summary>
        /// Occurrences and weekday logic are judged in this zone, so the same calls can align
        /// differently under another zone.
        /// </summary>
        public TimeZoneInfo TimeZone { get; init; }

        /// <summary>Inference's measured allowance for ingest lag.</summary>
        public TimeSpan IngestLagAllowance { get; init; }

        public bool Relearn { get; init; }
    }
}
