/*
 * Validated directed edge between two node ids: the caller must parse as a service node, the
 * callee as any node kind other than the caller itself. Equality and hashing compare both ids
 * ordinally; CalleeKind comes from the callee id, so it never splits equal keys.
 */
using System;

namespace IF.APM.Identity;

/// <summary>A <c>caller -> callee</c> edge by node id — no weight. The single truth for "same edge" everywhere.</summary>
public sealed class EdgeKey : IEquatable<EdgeKey>
{
    public EdgeKey(string callerId, string calleeId)
    {
        // TryParse fails on ids lacking a service:, dependency: or destination: prefix, or whose
        // service key does not parse.
        if (!global::IF.APM.Identity.NodeIds.TryParse(callerId, out var callerKind, out _, out _))
        {
            throw new ArgumentException($"'{callerId}' is not a node id.", nameof(callerId));
        }
        if (callerKind != NodeKind.Service)
        {
            throw new ArgumentException("Only a service calls.", nameof(callerId));
        }
        if (!global::IF.APM.Identity.NodeIds.TryParse(calleeId, out var calleeKind, out _, out _))
        {
            throw new ArgumentException($"'{calleeId}' is not a node id.", nameof(calleeId));
        }
        // Ordinal, so ids differing only in case count as distinct nodes.
        if (string.Equals(callerId, calleeId, StringComparison.Ordinal))
        {
            throw new ArgumentException("A node does not call itself.", nameof(calleeId));
        }

        CallerId = callerId;
        CalleeId = calleeId;
        CalleeKind = calleeKind;
    }

    public string CallerId { get; }

    public string CalleeId { get; }

    public NodeKind CalleeKind { get; }

    public bool Equals(EdgeKey? other) =>
        other != null
        && string.Equals(CallerId, other.CallerId, StringComparison.Ordinal)
        && string.Equals(CalleeId, other.CalleeId, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as EdgeKey);

    /// <summary>
    /// Multiplying before the XOR makes the hash order-sensitive, so a -&gt; b and b -&gt; a rarely
    /// collide.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(CallerId) * 397 ^ StringComparer.Ordinal.GetHashCode(CalleeId);

    public override string ToString() => CallerId + " -> " + CalleeId;
}
