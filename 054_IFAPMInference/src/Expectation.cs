namespace IF.APM.Inference;

using System;

/// <summary>
/// One expected cadence of a single caller to a single callee.
///
/// <para>
/// Whether anything failed to appear <b>cannot be run</b>: it is a question over a time span, and a span has
/// no result at all until it has closed. So an expectation here is a fact — a caller, a callee, a period, an
/// offset — and the verdict is computed from it, against data that is already in the stores, at whatever
/// moment the check runs. See the strategy note: do not materialize the answer.
/// </para>
/// <para>
/// The two cadence kinds cannot be mixed up, because a wall-clock period carries a time zone and an
/// interval period carries none: <see cref="Kind"/> decides which of them is meaningful.
/// </para>
/// </summary>
public sealed class Expectation
{
    /// <summary>
    /// Only these two lengths are accepted for a wall-clock cadence, and the weekly slot search in
    /// the check compares against the same seven days.
    /// </summary>
    private static readonly TimeSpan Day = TimeSpan.FromDays(1);
    private static readonly TimeSpan Week = TimeSpan.FromDays(7);

    public Expectation(
        string callerId,
        string calleeId,
        CadenceKind kind,
        TimeSpan period,
        TimeSpan offset,
        TimeSpan jitter,
        int observedCycles,
        int consecutiveMisses,
        DateTimeOffset? lastMissedOccurrence,
        ExpectationStatus status,
        DateTimeOffset? suspendedUntil,
        TimeZoneInfo timeZone,
        DateTimeOffset? lastConfirmed,
        TimeSpan? ingestLagAllowance = null)
    {
        CallerId = Require(callerId, nameof(callerId));
        CalleeId = Require(calleeId, nameof(calleeId));

        // The ids are compared ordinally, so two ids that differ only by case count as different
        // nodes.
        if (string.Equals(CallerId, CalleeId, StringComparison.Ordinal))
        {
            throw new ArgumentException("A caller does not expect to call itself.", nameof(calleeId));
        }

        if (period <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(period), period, "The period must be positive.");
        }

        // Other lengths are refused because the occurrence is found by stepping back from a
        // calendar date, or from the Monday of its week, which only fits a period of a day or a
        // week.
        if (kind == CadenceKind.WallClock && period != Day && period != Week)
        {
            throw new ArgumentOutOfRangeException(nameof(period), period, "A wall-clock cadence is daily or weekly.");
        }

        // The offset must fall in the range zero up to, but not including, the period. For a
        // weekly cadence, an offset of two days and three hours means Wednesday at 03:00, counted
        // from Monday.
        if (offset < TimeSpan.Zero || offset >= period)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), offset, "The offset must lie within one period.");
        }

        // An interval cadence is measured from the last call, not from a fixed slot, so any offset
        // other than zero is refused.
        if (kind == CadenceKind.Interval && offset != TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), offset, "An interval cadence has no offset.");
        }

        if (jitter < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(jitter), jitter, "The jitter cannot be negative.");
        }

        if (observedCycles < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(observedCycles));
        }

        if (consecutiveMisses < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(consecutiveMisses));
        }

        // An absent allowance becomes zero, so that the grace is the jitter alone.
        var allowance = ingestLagAllowance ?? TimeSpan.Zero;
        if (allowance < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ingestLagAllowance), allowance, "The allowance cannot be negative.");
        }

        Kind = kind;
        Period = period;
        Offset = offset;
        Jitter = jitter;
        ObservedCycles = observedCycles;
        ConsecutiveMisses = consecutiveMisses;
        LastMissedOccurrence = lastMissedOccurrence;
        Status = status;
        SuspendedUntil = suspendedUntil;
        // A null zone is stored as given. The check reads it as UTC and, in that case alone,
        // applies the daylight-saving hold.
        TimeZone = timeZone;
        LastConfirmed = lastConfirmed;
        IngestLagAllowance = allowance;
    }

    /// <summary>The node the expectation is about. Identity, not presence.</summary>
    public string CallerId { get; }

    /// <summary>Where arrival is observed: its lag is what shifts the expectation.</summary>
    public string CalleeId { get; }

    public CadenceKind Kind { get; }

    public TimeSpan Period { get; }

    /// <summary>
    /// Offset of the occurrence within <see cref="Period"/>: which hour the job runs at, which day of the week.
    /// Zero for an interval cadence, which has no occurrence of its own.
    /// </summary>
    public TimeSpan Offset { get; }

    /// <summary>Acceptable drift between consecutive occurrences. Exceeding the period is not drift.</summary>
    public TimeSpan Jitter { get; }

    /// <summary>Occurrences confirmed in good standing. Evidence, not metadata.</summary>
    public int ObservedCycles { get; }

    /// <summary>Missed occurrences since the last hit or shift.</summary>
    public int ConsecutiveMisses { get; }

    /// <summary>The occurrence that was last reported missed, if any.</summary>
    public DateTimeOffset? LastMissedOccurrence { get; }

    public ExpectationStatus Status { get; }

    public DateTimeOffset? SuspendedUntil { get; }

    public TimeZoneInfo TimeZone { get; }

    /// <summary>Latest observed call. Persisted so a store rebuild does not restart the clock.</summary>
    public DateTimeOffset? LastConfirmed { get; }

    /// <summary>
    /// How far the caller's ingest may lag the callee's processing: the grace of section 4f, per edge.
    /// </summary>
    public TimeSpan IngestLagAllowance { get; }

    /// <summary>Jitter plus ingest-lag allowance: the whole grace before a late call becomes a miss.</summary>
    public TimeSpan Grace => Jitter + IngestLagAllowance;

    /// <summary>
    /// Whitespace-only ids are refused along with null and empty ones.
    /// </summary>
    private static string Require(string value, string parameterName) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A node id is required.", parameterName) : value;
}
