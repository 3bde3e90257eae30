using System;
using System.Collections.Generic;

namespace IF.APM.Inference
{
    /// <summary>One cycle, as this pass judged it.</summary>
    public sealed class CycleJudgement
    {
        internal CycleJudgement(DateTimeOffset occurrence, ExpectationOutcomeKind outcome, TimeSpan? deviation, bool withheld)
        {
            Occurrence = occurrence;
            Outcome = outcome;
            Deviation = deviation;
            Withheld = withheld;
        }

        /// <summary>The cycle's occurrence.</summary>
        public DateTimeOffset Occurrence { get; }

        public ExpectationOutcomeKind Outcome { get; }

        /// <summary>
        /// Null where no call matched the occurrence, so there is nothing to measure.
        /// </summary>
        public TimeSpan? Deviation { get; }

        /// <summary>Ingestion was lagging, so absence is not yet evidence.</summary>
        public bool Withheld { get; }
    }

    /// <summary>One edge's result for a pass — its record, and what happened this time.</summary>
    public sealed class LearningItem
    {
        /// <summary>
        /// Only this assembly builds results, so a pass's items cannot be forged by callers.
        /// </summary>
        internal LearningItem(ExpectationRecord record, bool duplicate, IReadOnlyList<LearningChange> changes, IReadOnlyList<CycleJudgement> cycles, DateTimeOffset passAsOf)
        {
            Record = record;
            // A replayed input is still reported, so the caller can skip persisting without losing
            // the record.
            Duplicate = duplicate;
            Changes = changes;
            Cycles = cycles;
            PassAsOf = passAsOf;
        }

        public ExpectationRecord Record { get; }

        /// <summary>The edge has no expectation id yet.</summary>
        public bool IsNew => Record.ExpectationId is null;

        /// <summary>The identical input was replayed — nothing new happened.</summary>
        public bool Duplicate { get; }

        public IReadOnlyList<LearningChange> Changes { get; }

        public IReadOnlyList<CycleJudgement> Cycles { get; }

        /// <summary>The pass's instant.</summary>
        public DateTimeOffset PassAsOf { get; }
    }

    /// <summary>A pass's result — what to persist, and what the pass decided.</summary>
    public sealed class LearningResult
    {
        internal LearningResult(IReadOnlyList<LearningItem> items)
        {
            Items = items;
        }

        public IReadOnlyList<LearningItem> Items { get; }
    }
}
