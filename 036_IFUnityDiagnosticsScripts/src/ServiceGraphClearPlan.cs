using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// What clearing the service map decides before it touches anything: the facilities to remove,
    /// in the order asked, and how many of them a single tick may remove.
    ///
    /// The decision is plain so it is testable without a Service Map. What removing one of them
    /// <i>does</i> is Unity's concern; what was removed and what had already gone is recorded here,
    /// because the summary is read by the assistant.
    /// </summary>
    public sealed class ServiceGraphClearPlan
    {
        /// <summary>
        /// How many facilities a single tick removes unless told otherwise.
        /// </summary>
        public const int DefaultBudgetPerTick = 12;

        private readonly Queue<string> _pending;

        public ServiceGraphClearPlan(IEnumerable<string> facilityKeysWhenAsked, int budgetPerTick = DefaultBudgetPerTick)
        {
            // Blank keys are dropped and repeats are kept only once, ordinally, so Requested
            // counts distinct keys; for example "a","a","b" gives 2.
            var unique = (facilityKeysWhenAsked ?? Enumerable.Empty<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            _pending = new Queue<string>(unique);
            Requested = unique.Count;
            // A budget of zero or below is raised to 1, so every call to NextBatch makes progress
            // while keys remain.
            BudgetPerTick = Math.Max(1, budgetPerTick);
        }

        /// <summary>How many facilities the operator asked to clear.</summary>
        public int Requested { get; }

        /// <summary>How many facilities a single tick may remove.</summary>
        public int BudgetPerTick { get; }

        /// <summary>How many were destroyed.</summary>
        public int Removed { get; private set; }

        /// <summary>
        /// How many were already gone when their turn came. They are not failures.
        /// </summary>
        public int Vanished { get; private set; }

        /// <summary>True once every requested facility has been handed out in a batch.</summary>
        public bool IsComplete => _pending.Count == 0;

        /// <summary>0 to 1, for reporting progress while a clear is in progress.</summary>
        public float Progress =>
            Requested == 0 ? 1f : (float)(Removed + Vanished) / Requested;

        /// <summary>
        /// The next <see cref="BudgetPerTick"/> facility keys to remove, in the order asked.
        /// </summary>
        public IReadOnlyList<string> NextBatch()
        {
            // Once everything is dequeued the batch comes back empty rather than null.
            var batch = new List<string>(Math.Min(BudgetPerTick, _pending.Count));
            while (batch.Count < BudgetPerTick && _pending.Count > 0)
            {
                batch.Add(_pending.Dequeue());
            }

            return batch;
        }

        public void RecordRemoved()
        {
            Removed += 1;
        }

        public void RecordVanished()
        {
            Vanished += 1;
        }

        /// <summary>
        /// What is said while the queue is still draining.
        /// </summary>
        public string Scheduled()
        {
            if (Requested == 0)
            {
                return "The service map was already empty.";
            }

            var word = Requested == 1 ? "facility" : "facilities";
            return $"Clearing {Requested} {word} from the service map now. " +
                   "It empties over the next moment and then refills from live telemetry as messages arrive.";
        }

        public string Summary()
        {
            if (Requested == 0)
            {
                return "The service map was already empty.";
            }

            // The word agrees with Removed, not with Requested; for example 12 requested with 1
            // removed reads "1 facility".
            var word = Removed == 1 ? "facility" : "facilities";
            var summary = $"Cleared {Removed} {word} from the service map.";

            if (Vanished > 0)
            {
                summary += $" {Vanished} had already gone.";
            }

            return summary + " It will refill from live telemetry as messages arrive.";
        }
    }
}
