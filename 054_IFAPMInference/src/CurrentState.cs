using System;

namespace IF.APM.Inference
{
    /// <summary>
    /// The current verdict for one subject: what state it is in, since when,
    /// and why.
    /// </summary>
    public sealed class CurrentState
    {
        /// <summary>Initializes a new instance of the <see cref="CurrentState"/> class.</summary>
        public CurrentState(
            PlatformState state,
            PhantomReason? phantomReason,
            IndeterminateReason? indeterminateReason,
            string ruleId,
            DateTimeOffset since,
            Witness witness)
            : this(state, phantomReason, indeterminateReason, ruleId, since, witness, null)
        {
        }

        /// <summary>Initializes a new instance of the <see cref="CurrentState"/> class.</summary>
        public CurrentState(
            PlatformState state,
            PhantomReason? phantomReason,
            IndeterminateReason? indeterminateReason,
            string ruleId,
            DateTimeOffset since,
            Witness witness,
            DateTimeOffset? expectedFrom)
        {
            // A null witness is stored as the shared empty witness, so Witness is never null.
            ExpectedFrom = expectedFrom;
            State = state;
            PhantomReason = phantomReason;
            IndeterminateReason = indeterminateReason;
            RuleId = ruleId;
            Since = since;
            Witness = witness ?? Witness.None;
        }

        /// <summary>Gets the state.</summary>
        public PlatformState State { get; }

        /// <summary>Gets the reason when the state is phantom; otherwise <c>null</c>.</summary>
        public PhantomReason? PhantomReason { get; }

        /// <summary>Gets the reason when the state is indeterminate; otherwise <c>null</c>.</summary>
        public IndeterminateReason? IndeterminateReason { get; }

        /// <summary>Gets the rule version that produced this verdict; <c>null</c> for observed.</summary>
        public string RuleId { get; }

        /// <summary>Gets the evidence horizon at which this verdict was first reached.</summary>
        public DateTimeOffset Since { get; }

        /// <summary>
        /// Gets the few identifiers that justify the verdict: every span that showed or
        /// would have shown the edge, or the events the subject was held by, up to a fixed
        /// cap with how many were left out.
        /// </summary>
        public Witness Witness { get; }

        /// <summary>
        /// Gets the time from which the subject was expected, when the verdict rests on an
        /// expectation; otherwise <c>null</c>.
        /// </summary>
        public DateTimeOffset? ExpectedFrom { get; }

        /// <summary>
        /// Gets whether this is a verdict of absence - phantom or indeterminate - rather
        /// than an observed presence.
        /// </summary>
        public bool IsAbsence => State == PlatformState.Phantom || State == PlatformState.Indeterminate;
    }
}
