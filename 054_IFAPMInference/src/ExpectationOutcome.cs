namespace IF.APM.Inference;

using System;

/// <summary>
/// The verdict on one occurrence of one expectation, and everything its transition contract needs.
///
/// <para>
/// What an inferrer does with a verdict is deliberately not here. Placing a
/// <see cref="RelationshipState.Disappeared"/> edge needs authority determined over all of the
/// relationship's expectations (§5.5), and a check of one of them must not conclude it alone.
/// </para>
/// </summary>
public sealed class ExpectationOutcome
{
    /// <summary>
    /// Built only by the check, so the miss count and the suspension flag always come from the same
    /// decision.
    /// </summary>
    internal ExpectationOutcome(
        Expectation expectation,
        ExpectationOutcomeKind kind,
        DateTimeOffset? occurrence,
        DateTimeOffset? lastReached,
        int consecutiveMisses,
        bool suspendRequested,
        TimeSpan shift)
    {
        Expectation = expectation;
        Kind = kind;
        Occurrence = occurrence;
        // This holds the caller's fresh observation as passed in, not the later of it and the
        // persisted confirmation that the verdict actually used.
        LastReached = lastReached;
        ConsecutiveMisses = consecutiveMisses;
        SuspendRequested = suspendRequested;
        // This is zero for every kind except Shifted.
        Shift = shift;
    }

    public Expectation Expectation { get; }

    public ExpectationOutcomeKind Kind { get; }

    /// <summary>The occurrence that was due; null for a suppressed or missing check.</summary>
    public DateTimeOffset? Occurrence { get; }

    /// <summary>The observation the check was based on, for the evidence trail.</summary>
    public DateTimeOffset? LastReached { get; }

    /// <summary>
    /// This is the count after this verdict, which the caller is expected to persist in place of
    /// the expectation's own count.
    /// </summary>
    public int ConsecutiveMisses { get; }

    /// <summary>True once enough occurrences have missed that the expectation should be suspended.</summary>
    public bool SuspendRequested { get; }

    /// <summary>The daylight-saving hold observed: positive for a later call, negative for an earlier one.</summary>
    public TimeSpan Shift { get; }
}
