using System;

namespace IF.APM.Identity;

/// <summary>A grid's identity, as the dependency keys and the alias store see it.</summary>
/// <remarks>
/// Two spellings for one grid were the bug (Analytics #4837): the same (address, window) then resolved
/// against an empty store for one and a populated one for the other. Collapsing the spellings by
/// casing alone would leave a key a store cannot route unambiguously at best, so the grid is a Guid.
/// The type is the enforcement — a caller holding a <see cref="GridId"/> cannot hand the store a form
/// that disagrees with it.
/// </remarks>
public readonly struct GridId : IEquatable<GridId>, IComparable<GridId>
{
    public GridId(Guid value)
    {
        // Guid.Empty is kept to mean no grid, which is what default(GridId) holds, so it cannot be
        // constructed.
        if (value == Guid.Empty)
        {
            throw new ArgumentException("The empty Guid is not a grid.", nameof(value));
        }

        Value = value;
    }

    /// <summary>The grid, whatever Guid format its endpoint happened to produce.</summary>
    public Guid Value { get; }

    /// <summary>False for <c>default(GridId)</c>, which names no grid.</summary>
    public bool IsDefined => Value != Guid.Empty;

    /// <summary>Parses any Guid format; throws for anything that is not one, rather than naming no grid.</summary>
    public static GridId Parse(string text)
    {
        if (TryParse(text, out var id))
        {
            return id;
        }
        throw new FormatException($"'{text}' is not a grid id (a non-empty Guid).");
    }

    /// <summary>False for anything that is not a non-empty Guid.</summary>
    public static bool TryParse(string? text, out GridId id)
    {
        // Guid.TryParse takes the D, N, B, P and X formats, so every spelling of a grid collapses
        // to the same Value.
        if (Guid.TryParse(text, out var value) && value != Guid.Empty)
        {
            id = new GridId(value);
            return true;
        }
        id = default;
        return false;
    }

    public static explicit operator Guid(GridId id) => id.Value;

    public static explicit operator GridId(Guid value) => new GridId(value);

    public static bool operator ==(GridId left, GridId right) => left.Equals(right);

    public static bool operator !=(GridId left, GridId right) => !left.Equals(right);

    public bool Equals(GridId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is GridId id && Equals(id);

    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>
    /// Ordinal order over the "N" string, so the order matches the canonical key text rather than
    /// Guid.CompareTo's byte order.
    /// </summary>
    public int CompareTo(GridId other) => string.CompareOrdinal(ToString(), other.ToString());

    /// <summary>Hex digits without dashes/braces/parens (<c>dddddddddddddddddddddddddddddddd</c>) — the canonical key form.</summary>
    public override string ToString() => Value.ToString("N");
}
