using System;

namespace IF.APM.Inference
{
    /// <summary>
    /// The inputs a rule used to reach a verdict, kept so the verdict can be recomputed.
    /// </summary>
    public sealed class InferenceInputs
    {
        /// <summary>Creates the inputs without an expected-from time.</summary>
        public InferenceInputs(
            string ruleId,
            TimeSpan? silence,
            DateTimeOffset? lastSeen,
            DateTimeOffset? lastDemand,
            TimeSpan thresholdUsed,
            DateTimeOffset evidenceHorizon,
            DateTimeOffset? subjectFirstSeen,
            ReceiveCompleteness completeness,
            DateTimeOffset? expectedAt = null,
            string heldBy = null)
            : this(ruleId, silence, lastSeen, lastDemand, thresholdUsed, evidenceHorizon,
                subjectFirstSeen, completeness, expectedAt, heldBy, null)
        {
        }

        /// <summary>Creates the inputs.</summary>
        public InferenceInputs(
            string ruleId,
            TimeSpan? silence,
            DateTimeOffset? lastSeen,
            DateTimeOffset? lastDemand,
            TimeSpan thresholdUsed,
            DateTimeOffset evidenceHorizon,
            DateTimeOffset? subjectFirstSeen,
            ReceiveCompleteness completeness,
            DateTimeOffset? expectedAt,
            string heldBy,
            DateTimeOffset? expectedFrom)
        {
            // Only the rule id is validated. Every other input may be null or take any value.
            if (string.IsNullOrWhiteSpace(ruleId))
            {
                throw new ArgumentException("A rule id is required.", nameof(ruleId));
            }

            RuleId = ruleId;
            ExpectedFrom = expectedFrom;
            Silence = silence;
            LastSeen = lastSeen;
            LastDemand = lastDemand;
            ThresholdUsed = thresholdUsed;
            EvidenceHorizon = evidenceHorizon;
            SubjectFirstSeen = subjectFirstSeen;
            Completeness = completeness;
            ExpectedAt = expectedAt;
            HeldBy = heldBy;
        }

        /// <summary>Gets the rule version that produced the verdict.</summary>
        public string RuleId { get; }

        /// <summary>Gets how long the subject had been silent, if known.</summary>
        public TimeSpan? Silence { get; }

        /// <summary>Gets when the subject was last seen, if ever.</summary>
        public DateTimeOffset? LastSeen { get; }

        /// <summary>Gets when the subject was last in demand, if ever.</summary>
        public DateTimeOffset? LastDemand { get; }

        /// <summary>Gets the threshold the rule used.</summary>
        public TimeSpan ThresholdUsed { get; }

        /// <summary>Gets the evidence horizon the rule read up to.</summary>
        public DateTimeOffset EvidenceHorizon { get; }

        /// <summary>Gets when the subject was first seen, if ever.</summary>
        public DateTimeOffset? SubjectFirstSeen { get; }

        /// <summary>Gets how complete the received evidence was.</summary>
        public ReceiveCompleteness Completeness { get; }

        /// <summary>Gets when the subject was expected, if it was.</summary>
        public DateTimeOffset? ExpectedAt { get; }

        /// <summary>Gets the time from which the subject was expected, if any.</summary>
        public DateTimeOffset? ExpectedFrom { get; }

        /// <summary>Gets what held the subject, if anything.</summary>
        public string HeldBy { get; }
    }
}
