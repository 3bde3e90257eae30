using System;
using System.Linq;

namespace IF.APM.Inference
{
    /// <summary>One transition of one subject and the proof chain for it.</summary>
    public sealed class StateTransition
    {
        /// <summary>Creates a transition.</summary>
        public StateTransition(
            string subject,
            PlatformState? from,
            PlatformState to,
            PhantomReason? phantomReason,
            IndeterminateReason? indeterminateReason,
            AbsenceClass? absenceClass,
            DateTimeOffset at,
            InferenceInputs inputs,
            Witness witness,
            string resolvedAs = null)
        {
            // Only the subject and the inputs are required. A null witness becomes the empty one,
            // so Witness is never null.
            if (string.IsNullOrWhiteSpace(subject))
            {
                throw new ArgumentException("A subject is required.", nameof(subject));
            }

            Subject = subject;
            From = from;
            To = to;
            PhantomReason = phantomReason;
            IndeterminateReason = indeterminateReason;
            AbsenceClass = absenceClass;
            At = at;
            Inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
            Witness = witness ?? Witness.None;
            ResolvedAs = resolvedAs;
        }

        /// <summary>Gets the subject.</summary>
        public string Subject { get; }

        /// <summary>Gets the previous state; <c>null</c> for the subject's first transition.</summary>
        public PlatformState? From { get; }

        /// <summary>Gets the state moved to.</summary>
        public PlatformState To { get; }

        /// <summary>Gets the reason when the result is phantom; otherwise <c>null</c>.</summary>
        public PhantomReason? PhantomReason { get; }

        /// <summary>Gets the reason when the result is indeterminate; otherwise <c>null</c>.</summary>
        public IndeterminateReason? IndeterminateReason { get; }

        /// <summary>
        /// Gets the kind of absence assigned, or <c>null</c> when the transition is not a proved absence.
        /// </summary>
        public AbsenceClass? AbsenceClass { get; }

        /// <summary>Gets the evidence horizon when the verdict was given.</summary>
        public DateTimeOffset At { get; }

        /// <summary>Gets the inputs, so the verdict can be recomputed.</summary>
        public InferenceInputs Inputs { get; }

        /// <summary>
        /// Gets the few identifiers that justify the verdict: every span that showed or
        /// would have shown the edge, or the events the subject was held by, up to a fixed
        /// cap with how many were left out.
        /// </summary>
        public Witness Witness { get; }

        /// <summary>
        /// Gets, for an address reported in only by span name, what that report says it by;
        /// otherwise <c>null</c>.
        /// </summary>
        public string ResolvedAs { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Example output: "q: Observed -> Phantom(NeverConsumed)". A first transition shows
            // "-" as its previous state.
            return string.Format(
                "{0}: {1} -> {2}{3}{4}",
                Subject,
                From?.ToString() ?? "-",
                To,
                PhantomReason.HasValue ? "(" + PhantomReason + ")" : "",
                IndeterminateReason.HasValue ? "[" + IndeterminateReason + "]" : "");
        }
    }
}
