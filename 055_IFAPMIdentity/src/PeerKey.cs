using System;

namespace IF.APM.Identity;

/// <summary>
/// A span's own claim about what an operation is <em>dependent on</em> (Analytics #4841): a
/// dependency key, its kind — the facet it was found under — and the normalized value. The join
/// key an edge to a destination is drawn through, because on a sampled sibling the answering span
/// can be missing and the messaging or host evidence on the calling span is all that remains.
/// </summary>
/// <remarks>
/// Carried on <see cref="Resolution"/>, so a resolved edge keeps the key it was found through.
/// </remarks>
public sealed class PeerKey : IEquatable<PeerKey>
{
    /// <summary>The value is required — a key that names nothing cannot route anything.</summary>
    public PeerKey(PeerKeyKind kind, string value)
    {
        Kind = kind;
        // The value is required non-blank; Kind is part of equality, so "db" as a host and "db" as
        // messaging stay apart.
        Value = Text.Require(value, nameof(value));
    }

    /// <summary>The facet the value was found under — part of the key.</summary>
    public PeerKeyKind Kind { get; }

    /// <summary>The normalized key value.</summary>
    public string Value { get; }

    /// <summary>
    /// Kind and value together: "booking-listener" is a messaging destination, "db" the
    /// database operation. The same spelling under another kind is a different dependency.
    /// </summary>
    public bool Equals(PeerKey? other) =>
        other is not null && Kind == other.Kind && string.Equals(Value, other.Value, StringComparison.Ordinal);

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as PeerKey);

    /// <inheritdoc />
    public override int GetHashCode() => ((int)Kind * 397) ^ StringComparer.Ordinal.GetHashCode(Value);

    /// <inheritdoc />
    public override string ToString() => Value;
}
