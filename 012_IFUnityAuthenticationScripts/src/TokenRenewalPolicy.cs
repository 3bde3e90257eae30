/*
 * Tracks failed token renewals and schedules the next attempt with doubling delays capped at
 * MaxDelay. RecordFailure always advances ConsecutiveFailures, which drives the delay, but
 * advances CountedFailures only for non-transient failures or the first transient failure in each
 * burst window. Reaching MaxCountedFailures marks the policy suspended; this changes RenewSilently
 * and the decision flags but never blocks CanAttempt. RecordSuccess and Reset clear the failure
 * state, and the class reads no clock, so callers pass every UTC time.
 */
using System;

namespace IF.Unity.Authentication.Scripts;


/// <summary>
/// Result of RecordFailure; its default value (zero delay, both flags false) is used by outcomes
/// that carry no failure.
/// </summary>
public readonly struct TokenRenewalDecision
{
    public TokenRenewalDecision(TimeSpan delay, bool counted, bool justSuspended)
    {
        Delay = delay;
        Counted = counted;
        JustSuspended = justSuspended;
    }

    public TimeSpan Delay { get; }

    public bool Counted { get; }

    /// <summary>
    /// True only on the failure that moves CountedFailures from below MaxCountedFailures to at or
    /// above it.
    /// </summary>
    public bool JustSuspended { get; }
}

public sealed class TokenRenewalPolicy
{
    public static readonly TimeSpan DefaultBaseDelay = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan DefaultMaxDelay = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan DefaultBurstWindow = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan DefaultMinIntervalAfterSuccess = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Start of the open transient burst; null when none is open.
    /// </summary>
    private DateTime? _burstStartedUtc;

    public TokenRenewalPolicy(
        int maxCountedFailures = 3,
        TimeSpan? baseDelay = null,
        TimeSpan? maxDelay = null,
        TimeSpan? burstWindow = null)
    {
        // Not validated: zero or a negative value makes IsSuspended true before any failure.
        MaxCountedFailures = maxCountedFailures;
        BaseDelay = baseDelay ?? DefaultBaseDelay;
        MaxDelay = maxDelay ?? DefaultMaxDelay;
        BurstWindow = burstWindow ?? DefaultBurstWindow;
        // Not a constructor parameter; change it through the property after construction.
        MinIntervalAfterSuccess = DefaultMinIntervalAfterSuccess;

        if (BaseDelay <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(baseDelay));
        }

        if (MaxDelay < BaseDelay)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDelay));
        }

        if (BurstWindow <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(burstWindow));
        }
    }

    public int MaxCountedFailures { get; set; }

    public TimeSpan BaseDelay { get; }

    public TimeSpan MaxDelay { get; }

    public TimeSpan BurstWindow { get; }

    public TimeSpan MinIntervalAfterSuccess { get; set; }

    public int CountedFailures { get; private set; }

    public int ConsecutiveFailures { get; private set; }

    public DateTime? NextAttemptUtc { get; private set; }

    public bool RenewSilently(bool unattended) => unattended || IsSuspended;

    public bool IsSuspended => CountedFailures >= MaxCountedFailures;

    /// <summary>
    /// A null NextAttemptUtc means nothing is pending; the boundary instant is allowed.
    /// </summary>
    public bool CanAttempt(DateTime nowUtc) => NextAttemptUtc == null || nowUtc >= NextAttemptUtc.Value;

    /// <summary>
    /// Exponential-with-jitter-free backoff (simple, deterministic, testable),
    /// clamped to <see cref="MaxDelay"/>. Failure N -> min(base * 2^(N-1), max).
    /// </summary>
    public TimeSpan DelayAfter(int consecutiveFailures)
    {
        if (consecutiveFailures <= 0)
        {
            return TimeSpan.Zero;
        }

        long ticks = BaseDelay.Ticks;
        // Doubling stops once the cap is reached, keeping ticks below twice MaxDelay. With 10s
        // base and 5min cap, failures 1 to 6 give 10, 20, 40, 80, 160 and 320s, and the last is
        // clamped to 300s.
        for (int i = 1; i < consecutiveFailures && ticks < MaxDelay.Ticks; i++)
        {
            ticks *= 2;
        }

        return TimeSpan.FromTicks(Math.Min(ticks, MaxDelay.Ticks));
    }

    /// <summary>
    /// Records a failure and returns the decision (how long to wait, whether it
    /// counted, whether this is the call that suspended the sequence). Transient
    /// failures inside one burst window count only once. The failure sequence is
    /// never abandoned: renewal keeps going, slowly, until a success resets it.
    /// </summary>
    public TokenRenewalDecision RecordFailure(TokenFailureKind kind, DateTime nowUtc, bool alwaysCount = false)
    {
        bool wasSuspended = IsSuspended;

        bool count;
        if (kind == TokenFailureKind.Transient && !alwaysCount)
        {
            // Measured from the burst's first failure and not slid forward. With a 15min window,
            // transients at 0, 5 and 14 minutes count once; one at exactly 15 minutes counts and
            // starts a new burst.
            bool insideBurst = _burstStartedUtc != null && nowUtc - _burstStartedUtc.Value < BurstWindow;
            count = !insideBurst;

            if (!insideBurst)
            {
                _burstStartedUtc = nowUtc;
            }
        }
        else
        {
            count = true;
            // Closing the burst makes the next transient failure count.
            _burstStartedUtc = null;
        }

        // Both counters saturate instead of overflowing.
        if (count && CountedFailures < int.MaxValue)
        {
            CountedFailures++;
        }

        if (ConsecutiveFailures < int.MaxValue)
        {
            ConsecutiveFailures++;
        }

        // Uncounted transient failures still lengthen the wait.
        TimeSpan delay = DelayAfter(ConsecutiveFailures);
        NextAttemptUtc = nowUtc + delay;

        // wasSuspended was read before counting, so only the crossing call reports JustSuspended.
        return new TokenRenewalDecision(delay, count, !wasSuspended && IsSuspended);
    }

    public void RecordSuccess()
    {
        // Leaves NextAttemptUtc null, so an attempt is allowed at once.
        Reset();
    }

    public void RecordSuccess(DateTime nowUtc)
    {
        Reset();

        // Fixed loop cadence: never tighter than the configured minimum after a
        // success, otherwise the interval-driven loop would spin back-to-back.
        if (MinIntervalAfterSuccess > TimeSpan.Zero)
        {
            NextAttemptUtc = nowUtc + MinIntervalAfterSuccess;
        }
    }

    public void Reset()
    {
        CountedFailures = 0;
        ConsecutiveFailures = 0;
        NextAttemptUtc = null;
        _burstStartedUtc = null;
    }
}
