using System;

namespace IF.APM.Identity;

/// <summary>Thresholds for <see cref="RenameDetector"/>; every rule it applies takes one.</summary>
/// <remarks>
/// The defaults live here, next to the rules, and a host overrides them knowingly.
/// </remarks>
public sealed class RenameDetectorOptions
{
    /// <summary>How far before termination a new identity's first span may sit — the publish gap.</summary>
    public static readonly TimeSpan DefaultHandoverWindow = TimeSpan.FromMinutes(5);

    /// <summary>How long an address must show no second claim.</summary>
    public static readonly TimeSpan DefaultQuietFor = TimeSpan.FromMinutes(2);

    /// <summary>Shared fraction of the younger identity's callers — warm-up can see none yet.</summary>
    public const double DefaultCallerOverlap = 0.8;

    /// <summary>Shared fraction of its outbound dependencies — a young one hasn't exercised most.</summary>
    public const double DefaultDependencyOverlap = 0.8;

    /// <summary>
    /// Validated: a window that is not positive would make no pair admissible, and rival claims
    /// would silently judge nothing.
    /// </summary>
    public RenameDetectorOptions(
        TimeSpan? handoverWindow = null,
        TimeSpan? quietFor = null,
        double callerOverlap = DefaultCallerOverlap,
        double dependencyOverlap = DefaultDependencyOverlap,
        TimeSpan? peerLookback = null)
    {
        // Null takes the default, so the only way to get a non-positive window is to pass one
        // explicitly.
        HandoverWindow = Positive(handoverWindow ?? DefaultHandoverWindow, nameof(handoverWindow));
        QuietFor = Positive(quietFor ?? DefaultQuietFor, nameof(quietFor));
        // A fraction, for the reason the clock window must be given: zero asks nothing in common of
        // two identities — any pair "agrees" — and above one no comparison can pass.
        CallerOverlap = Fraction(callerOverlap, nameof(callerOverlap));
        DependencyOverlap = Fraction(dependencyOverlap, nameof(dependencyOverlap));
        // A null lookback stays null, meaning not set; a value given must be positive.
        PeerLookback = peerLookback is { } lookback ? Positive(lookback, nameof(peerLookback)) : null;
    }

    /// <summary>Longest material first-span-to-last-span gap the publish-and-drain shape may show.</summary>
    public TimeSpan HandoverWindow { get; }

    /// <summary>How long must pass with the address idle before it is claimed recently silent.</summary>
    public TimeSpan QuietFor { get; }

    /// <summary>Fraction of the younger identity's callers observed to call the older — warmth, for the window it was calling.</summary>
    public double CallerOverlap { get; }

    /// <summary>Fraction of the younger identity's outbound dependencies observed with the older — warmth, for the window it was calling.</summary>
    public double DependencyOverlap { get; }

    /// <summary>
    /// How far back to look for an identity's callers and its outbound dependencies, before it was
    /// last seen at the address (see <see cref="IPeerActivitySource"/>). Null when not set.
    /// </summary>
    public TimeSpan? PeerLookback { get; }

    private static TimeSpan Positive(TimeSpan value, string name)
    {
        if (value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(name, value, "It must be positive.");
        }
        return value;
    }

    private static double Fraction(double value, string name)
    {
        // Written as !(value > 0) so that NaN is rejected too.
        if (!(value > 0d) || value > 1d)
        {
            throw new ArgumentOutOfRangeException(name, value, "It must be in (0, 1].");
        }

        return value;
    }
}
