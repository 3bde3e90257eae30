namespace IF.APM.Inference;

using System;

/// <summary>
/// The decision of one occurrence, in the order of the strategy's detection algorithm.
///
/// <para>
/// Status is decided first because it is trust state: nothing placed by inference about a relationship that
/// is retired, about one that is suspended, or about one that has failed so often that it must be declared
/// rather than learned (section 4c, invariants 4 and 1).
/// </para>
/// </summary>
public static class ExpectationCheck
{
    public static ExpectationOutcome Check(
        Expectation expectation, DateTimeOffset? lastReached, DateTimeOffset asOf, InferenceOptions options)
    {
        if (expectation is null)
        {
            throw new ArgumentNullException(nameof(expectation));
        }

        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        // A suspension with no end date holds until the status changes. A suspension with an end
        // date lifts once asOf reaches it, and the check then proceeds as usual.
        if (expectation.Status is ExpectationStatus.Retired or ExpectationStatus.Unlearnable
            || (expectation.Status == ExpectationStatus.Suspended
                && (expectation.SuspendedUntil is null || asOf < expectation.SuspendedUntil.Value)))
        {
            return Outcome(expectation, ExpectationOutcomeKind.Suppressed, null, lastReached, options);
        }

        // The later of the fresh observation and the persisted one is used, so a store that lost
        // its calls does not turn an old hit into a miss.
        var reached = Max(lastReached, expectation.LastConfirmed);

        return expectation.Kind == CadenceKind.Interval
            ? IntervalOutcome(expectation, reached, asOf, options, lastReached)
            : WallClockOutcome(expectation, reached, asOf, options, lastReached);
    }

    private static ExpectationOutcome IntervalOutcome(
        Expectation expectation, DateTimeOffset? reached, DateTimeOffset asOf, InferenceOptions options, DateTimeOffset? lastReached)
    {
        if (reached is null)
        {
            // Observed before, silent ever since: that is a disappearance as surely as a quiet weekend is
            // not one, and must not be mistaken for it.
            return Outcome(expectation, ExpectationOutcomeKind.Missing, null, lastReached, options);
        }

        // The deadline is the last call plus one period plus the grace. For example, with a last
        // call at 10:00, a period of 1h and a grace of 5m, a check at 11:05 is NotDue and a check
        // at 11:06 is Missed.
        var due = Instants.Plus(reached.Value, expectation.Period);

        return asOf <= Instants.Plus(due, expectation.Grace)
            ? Outcome(expectation, ExpectationOutcomeKind.NotDue, due, lastReached, options)
            : Outcome(expectation, ExpectationOutcomeKind.Missed, due, lastReached, options);
    }

    private static ExpectationOutcome WallClockOutcome(
        Expectation expectation, DateTimeOffset? reached, DateTimeOffset asOf, InferenceOptions options, DateTimeOffset? lastReached)
    {
        // A syncing-from-UTC node holds its expectation across the wall-clock shift instead of measuring a
        // shift that is not there (§5.10). A zone given explicitly is honoured; its absence means UTC.
        var hold = expectation.TimeZone is null ? options.DaylightSavingHold : TimeSpan.Zero;

        var zone = expectation.TimeZone ?? TimeZoneInfo.Utc;

        // Grace and hold are taken off asOf before the slot is chosen, so an occurrence still
        // inside its grace is not judged yet and the previous slot is judged instead.
        var occurrence = LatestOccurrence(expectation, zone, asOf - expectation.Grace - hold);

        // A call may come up to Jitter early and still count for this occurrence.
        if (reached is not null && reached.Value >= occurrence - expectation.Jitter)
        {
            // A call landing about one hold after the slot is reported as a shift, not a hit, so a
            // caller can tell the daylight-saving move apart from an ordinary on-time call. Either
            // result resets the miss count.
            return hold > TimeSpan.Zero && Near(reached.Value, occurrence + hold, expectation.Jitter)
                ? Outcome(expectation, ExpectationOutcomeKind.Shifted, occurrence, lastReached, options, shift: hold)
                : Outcome(expectation, ExpectationOutcomeKind.Hit, occurrence, lastReached, options);
        }

        // The caller started syncing from UTC earlier than its wall clock: this occurrence was held back, not
        // missed, and the true timing returns when syncing resumes from localtime.
        if (hold > TimeSpan.Zero && reached is not null && Near(reached.Value, occurrence - hold, expectation.Jitter))
        {
            return Outcome(expectation, ExpectationOutcomeKind.Shifted, occurrence, lastReached, options, shift: -hold);
        }

        return Outcome(expectation, ExpectationOutcomeKind.Missed, occurrence, lastReached, options);
    }

    /// <summary>
    /// The most recent occurrence at or before <paramref name="notAfter"/>: the current period's if it has
    /// passed, the previous period's if it has not.
    ///
    /// <para>
    /// Searching two slots rather than one is what finds a Sunday run still outstanding when a report is
    /// ordered on Monday morning — the strategy's own example (4i) — instead of calling that a miss.
    /// </para>
    /// </summary>
    private static DateTimeOffset LatestOccurrence(Expectation e, TimeZoneInfo zone, DateTimeOffset notAfter)
    {
        // The wall date is taken in the expectation's zone, so a daily slot follows local midnight
        // rather than UTC midnight.
        var local = TimeZoneInfo.ConvertTime(notAfter, zone).DateTime;

        var date = local.Date;

        if (e.Period == TimeSpan.FromDays(7))
        {
            // Weeks begin on Monday: an occurrence belongs to the week it falls in, not the one that follows.
            date = date.AddDays(-(((int)date.DayOfWeek - 1 + 7) % 7));
        }

        var occurrence = ToInstant(date + e.Offset, zone);

        // When this period's slot is still ahead, one period is stepped back, so the result is
        // never later than notAfter.
        return occurrence <= notAfter ? occurrence : ToInstant(date - e.Period + e.Offset, zone);
    }

    /// <summary>
    /// A wall-clock time as a <see cref="DateTimeOffset"/>, with the offset the zone gives that time.
    /// </summary>
    private static DateTimeOffset ToInstant(DateTime wall, TimeZoneInfo zone)
    {
        var rule = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);

        // The offset comes from the zone at that wall time. A time that is skipped or repeated at
        // a daylight-saving change gets whatever offset GetUtcOffset gives it.
        return new DateTimeOffset(rule, zone.GetUtcOffset(rule));
    }

    private static bool Near(DateTimeOffset at, DateTimeOffset target, TimeSpan jitter) =>
        at >= target - jitter && at <= target + jitter;

    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : (b is null || a.Value > b.Value) ? a : b;

    private static ExpectationOutcome Outcome(
        Expectation e, ExpectationOutcomeKind kind, DateTimeOffset? occurrence, DateTimeOffset? lastReached,
        InferenceOptions options, TimeSpan shift = default)
    {
        var misses = e.ConsecutiveMisses;

        // Counts once per occurrence, not once per check: the same miss is still there the next time the
        // inferrer comes round, and must not be recounted every cycle of it.
        if (kind == ExpectationOutcomeKind.Missed && occurrence != e.LastMissedOccurrence)
        {
            misses++;
        }

        if (kind is ExpectationOutcomeKind.Hit or ExpectationOutcomeKind.Shifted)
        {
            // NotDue, Missing and Suppressed keep the count unchanged. Only a hit or a shift
            // clears it.
            misses = 0;
        }

        return new ExpectationOutcome(
            e, kind, occurrence, lastReached, misses,
            suspendRequested: kind == ExpectationOutcomeKind.Missed && misses >= options.SuspendAfterMisses,
            shift);
    }
}
