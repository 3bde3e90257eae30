using System;

namespace IF.APM.Identity;

/// <summary>
/// One window for every address, over time: <c>Live</c> → <c>Stale</c> → orphaned.
/// </summary>
public sealed class FixedAliasWindow : IAliasWindowPolicy
{
    /// <summary>
    /// A zero window would make every alias dead the instant it was confirmed, so only positive
    /// windows are accepted.
    /// </summary>
    public FixedAliasWindow(TimeSpan window)
    {
        if (window <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(window), window, "The alias window must be positive.");
        }

        Window = window;
    }

    /// <summary>The window itself.</summary>
    public TimeSpan Window { get; }

    /// <inheritdoc />
    public TimeSpan Maximum => Window;

    /// <inheritdoc />
    public TimeSpan WindowFor(string gridId, AddressAlias alias) => Window;
}

/// <summary>
/// Each address's own window: the longest gap it has been seen to serve across, times a multiple of it.
///
/// <para>
/// This is the policy the obligation in <see cref="IAliasWindowPolicy"/> makes expressible — it reads
/// the gap the detector measures and within a time floor, applied from day one rather than faked with
/// a smaller window: the resolver still decides — an address's window says how long it is <em>live</em>
/// once modelled; the detector says when the grid stops believing it does — but now the two are
/// scaled to <em>this</em> address, where one fixed stopwatch could exceed what a hub is allowed to
/// watch (and so, in the store, discard its evidence).
/// </para>
/// </summary>
public sealed class LearnedAliasWindow : IAliasWindowPolicy
{
    /// <summary>
    /// <paramref name="floor"/> is the window an address is given with too little evidence to measure
    /// its own. <paramref name="ceiling"/> is the longest any window may be — and the longest the store
    /// retains, so it is what <see cref="Maximum"/> reports and what the Platform's retention must exceed.
    /// </summary>
    public LearnedAliasWindow(TimeSpan floor, TimeSpan ceiling, double multiplier, int minimumConfirmations)
    {
        // The floor is also the lowest answer WindowFor can give, and the resolver rejects a
        // window that is not positive.
        if (floor <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(floor), floor, "The floor must be positive.");
        }
        // Equal floor and ceiling is allowed and behaves like a fixed window.
        if (ceiling < floor)
        {
            throw new ArgumentOutOfRangeException(nameof(ceiling), ceiling, "The ceiling cannot be below the floor.");
        }
        // NaN fails every comparison, so it has to be tested by name; below one, a window could
        // come out shorter than the gap that was actually observed.
        if (double.IsNaN(multiplier) || multiplier < 1d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(multiplier),
                multiplier,
                "The multiplier must be at least one.");
        }
        if (minimumConfirmations < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumConfirmations), minimumConfirmations, "At least one confirmation is needed.");
        }

        Floor = floor;
        Ceiling = ceiling;
        Multiplier = multiplier;
        MinimumConfirmations = minimumConfirmations;
    }

    /// <summary>The window given to an address not yet confirmed enough times to have one of its own.</summary>
    public TimeSpan Floor { get; }

    /// <summary>The longest any window may be — also the longest the grid retains.</summary>
    public TimeSpan Ceiling { get; }

    /// <summary>How many times longer than the observed gap an address stays live.</summary>
    public double Multiplier { get; }

    /// <summary>Confirmations needed before an address's own gap is used rather than the floor.</summary>
    public int MinimumConfirmations { get; }

    /// <inheritdoc />
    public TimeSpan Maximum => Ceiling;

    /// <inheritdoc />
    public TimeSpan WindowFor(string gridId, AddressAlias alias)
    {
        if (alias == null)
        {
            throw new ArgumentNullException(nameof(alias));
        }

        // With too little evidence the measured gap says nothing yet, so the floor applies, for
        // example three confirmations when four are required.
        if (alias.Confirmations < MinimumConfirmations)
        {
            return Floor;
        }

        // Compared against the ceiling before the cast, so the conversion back to ticks cannot overflow.
        var scaled = alias.LongestGap.Ticks * Multiplier;
        // Example: a gap of 2h with multiplier 3 gives 6h, which is clamped to a 4h ceiling; a gap
        // of 0 after enough confirmations comes out as the floor.
        if (scaled >= Ceiling.Ticks)
        {
            return Ceiling;
        }

        // The double is truncated to whole ticks, and the result always lies within [Floor,
        // Ceiling].
        return scaled <= Floor.Ticks ? Floor : TimeSpan.FromTicks((long)scaled);
    }
}
