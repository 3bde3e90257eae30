using System;

namespace IF.APM.Identity;

/// <summary>
/// What a destination address was learned to be: one service identity, with
/// when the grid first and last saw the two together.
/// </summary>
/// <remarks>
/// An alias is a <em>window</em>, not a ratchet — the <see cref="IAliasWindowPolicy" /> decides how long one stays
/// live. The prior floor (Analytics #4837) was one hour for every alias, so a destination that was
/// redeployed simply inherited its predecessor's document-store nodes until the trace retention
/// window happened to catch up. <see cref="LongestGap" /> is kept for a learned policy to judge the
/// address by.
/// </remarks>
public sealed class AddressAlias
{
    /// <summary>Learns from one observation, confirmed once.</summary>
    public AddressAlias(string address, ServiceIdentity service, DateTimeOffset firstConfirmed, DateTimeOffset lastConfirmed)
        : this(address, service, firstConfirmed, lastConfirmed, confirmations: 1, longestGap: TimeSpan.Zero)
    {
    }

    public AddressAlias(
        string address,
        ServiceIdentity service,
        DateTimeOffset firstConfirmed,
        DateTimeOffset lastConfirmed,
        int confirmations,
        TimeSpan longestGap)
    {
        // Validated in declaration order, so a blank address is reported before a null service.
        Address = Text.Require(address, nameof(address));
        Service = service ?? throw new ArgumentNullException(nameof(service));
        // Only service grain is stored, because instances behind one address would otherwise each
        // hold a separate alias and every resolve would come back ambiguous.
        if (service.Level != IdentityLevel.Service)
        {
            throw new ArgumentException(
                $"An address aliases a whole service; instances behind one address are not a conflict.",
                nameof(service));
        }
        // Equal times are allowed: a single confirmation has first and last the same.
        if (lastConfirmed < firstConfirmed)
        {
            throw new ArgumentException(
                "An alias cannot be last confirmed before it was first confirmed.",
                nameof(lastConfirmed));
        }
        // Zero confirmations is rejected; a learned policy compares this count against its
        // minimum, so one is the lowest meaningful value.
        if (confirmations < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(confirmations),
                confirmations,
                "An alias has at least one confirmation.");
        }
        // Zero is the gap of a one-confirmation alias; only negative gaps are refused.
        if (longestGap < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(longestGap), longestGap, "A gap cannot be negative.");
        }

        FirstConfirmed = firstConfirmed;
        LastConfirmed = lastConfirmed;
        Confirmations = confirmations;
        LongestGap = longestGap;
    }

    /// <summary>The destination address — an authority string or an IP, as the OTel conventions write it.</summary>
    public string Address { get; }

    /// <summary>The service identity the address answered as, at service grain.</summary>
    public ServiceIdentity Service { get; }

    /// <summary>When the grid first saw the address answered by this service.</summary>
    public DateTimeOffset FirstConfirmed { get; }

    /// <summary>When the grid last saw it.</summary>
    public DateTimeOffset LastConfirmed { get; }

    /// <summary>How many pairs confirmed it — evidence, kept for a learned <see cref="IAliasWindowPolicy"/> to judge by.</summary>
    public int Confirmations { get; }

    /// <summary>The longest silence between two confirmations — how the address has actually been used.</summary>
    public TimeSpan LongestGap { get; }
}
