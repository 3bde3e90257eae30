namespace IF.APM.Identity;

/// <summary>
/// How much of the younger identity's observed record the older identity is also in — the crew
/// overlap that turns a redeploy into a rename (Analytics #4491 condition 3).
/// </summary>
/// <remarks>
/// The unit is whatever the two caller sets are made of: the share of the identity's callers
/// that also called the other (see #4645).
/// </remarks>
public readonly struct RenameOverlap
{
    /// <summary>
    /// The counts behind the ratio — the callers the two sides agree on, out of every caller either
    /// side had (see <see cref="RenameDetectorOptions.PeerLookback"/> for how far back they reach).
    /// </summary>
    public RenameOverlap(int shared, int total)
    {
        // The counts are not checked; Ratio assumes Shared is not more than Total.
        Shared = shared;
        Total = total;
    }

    /// <summary>Callers both identities were observed with.</summary>
    public int Shared { get; }

    /// <summary>Callers either identity was observed with.</summary>
    public int Total { get; }

    /// <summary>
    /// Fraction of the union both identities share. Nothing observed is perfect overlap: when neither
    /// identity has observable callers there is no evidence of separation.
    /// </summary>
    public double Ratio => Total == 0 ? 1d : (double)Shared / Total;
}
