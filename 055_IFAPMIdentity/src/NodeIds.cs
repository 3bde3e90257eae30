using System;
using IF.APM.Identity.Keys;

namespace IF.APM.Identity;

/// <summary>
/// The graph node id contract. Two systems that emit the same lexical name without agreeing on
/// what it identifies would otherwise get merged, splitting or damaging every other member's model.
///
/// The node id of a service is the <see cref="ServiceIdentity"/> of the service it names, in its
/// canonical string form. The prefix kinds say what a node IS: a service, a dependency target
/// (see Keys.DependencyKeyResolver), or a destination.
/// </summary>
public static class NodeIds
{
    /// <summary>The prefix every service node id carries.</summary>
    public const string ServicePrefix = "service:";

    /// <summary>The prefix every dependency node id carries — a host:port or messaging destination.</summary>
    public const string DependencyPrefix = "dependency:";

    /// <summary>The prefix every destination node id carries — a message destination, the queue/topic facts of #4852.</summary>
    public const string DestinationPrefix = "destination:";

    /// <summary>The name a service carries when its spans identify none — named, not null.</summary>
    public const string UnknownService = "unknown";

    /// <summary>The node id for a service identity — <see cref="ServicePrefix"/> followed by the identity's canonical string.</summary>
    public static string ForService(ServiceIdentity identity)
    {
        // Null is refused; every other value yields "service:" followed by its canonical string.
        if (identity == null)
        {
            throw new ArgumentNullException(nameof(identity));
        }
        return ServicePrefix + identity.ToCanonicalString();
    }

    /// <summary>The id of a dependency node, from its host or messaging key.</summary>
    public static string ForDependency(string dependencyKey)
        => DependencyPrefix + Require(dependencyKey, nameof(dependencyKey));

    /// <summary>The id of a destination node, from its messaging key.</summary>
    public static string ForDestination(string messagingKey)
        => DestinationPrefix + Require(messagingKey, nameof(messagingKey));

    /// <summary>
    /// The node a span contributes to. A span naming no service still contributes: it becomes
    /// its host, or <c>service:unknown</c> (Analytics #4593), rather than going uncounted.
    /// </summary>
    public static string ForSpan(IdentityResolver resolver, SpanObservation span)
        => ForService(IdentityOf(resolver, span).ForService());

    /// <summary>
    /// The instance a span describes, for consumers that keep instance detail beside the aggregate
    /// node (the instance rollups Analytics #4829 layers onto the view) — null when the span names
    /// none.
    /// </summary>
    public static string? InstanceOf(IdentityResolver resolver, SpanObservation span)
    {
        if (resolver == null)
        {
            throw new ArgumentNullException(nameof(resolver));
        }
        if (span == null)
        {
            throw new ArgumentNullException(nameof(span));
        }

        return resolver.Describe(span)?.Instance;
    }

    /// <summary>
    /// The identity a span occupies for node purposes — its own claim where it makes one, otherwise
    /// host, otherwise <see cref="UnknownService"/>. The host fallback stays below the identity: a span
    /// with no <c>service.name</c> still names where it ran, which then becomes the node's name,
    /// keeping the counts Analytics #4593 restored.
    /// </summary>
    public static ServiceIdentity IdentityOf(IdentityResolver resolver, SpanObservation span)
    {
        if (resolver == null)
        {
            throw new ArgumentNullException(nameof(resolver));
        }
        if (span == null)
        {
            throw new ArgumentNullException(nameof(span));
        }

        // A service-less span becomes its host, or "unknown" with no host; either way it is a
        // service-grain identity, never null.
        return resolver.Describe(span) ?? new ServiceIdentity(DependencyKeyResolver.HostKey(span.Attributes) ?? UnknownService);
    }

    /// <summary>True for the node a service-less span falls into. Detection keys on this;
    /// presentation composes <c>{UnknownService} at {host}</c> for it (Analytics #4593).</summary>
    public static bool IsUnknown(string nodeId) => string.Equals(nodeId, ServicePrefix + UnknownService, StringComparison.Ordinal);

    /// <summary>
    /// Splits a node id back into its kind and key, and recovers the structured identity for a
    /// service node (null otherwise). Returns false for any id that is not one of the three
    /// shapes — the caller decides how to treat an unrecognised node.
    ///
    /// <para>
    /// For <see cref="NodeKind.Service"/> the <see cref="string.Substring(int)"/> from the end of the
    /// prefix — never <c>Replace</c>, which would strip the first prefix-looking occurrence anywhere in
    /// the string (a service whose name contains "service:" would silently become a different service).
    /// </para>
    /// </summary>
    public static bool TryParse(string? nodeId, out NodeKind kind, out string key, out ServiceIdentity? service)
    {
        kind = NodeKind.Service;
        key = string.Empty;
        service = null;

        // The out values are set first, so a false return still leaves them defined.
        if (string.IsNullOrEmpty(nodeId))
        {
            return false;
        }

        if (nodeId!.StartsWith(ServicePrefix, StringComparison.Ordinal))
        {
            key = nodeId.Substring(ServicePrefix.Length);
            // A node id the grid can draw, not merely one that looks like it (Analytics #4614).
            if (!ServiceIdentity.TryParse(key, out service))
            {
                return false;
            }
            kind = NodeKind.Service;
            return true;
        }

        if (nodeId.StartsWith(DependencyPrefix, StringComparison.Ordinal))
        {
            key = nodeId.Substring(DependencyPrefix.Length);
            kind = NodeKind.Dependency;
            // A dependency or destination id passes with any non-blank key; no further structure
            // is checked.
            return !string.IsNullOrWhiteSpace(key);
        }

        if (nodeId.StartsWith(DestinationPrefix, StringComparison.Ordinal))
        {
            key = nodeId.Substring(DestinationPrefix.Length);
            kind = NodeKind.Destination;
            return !string.IsNullOrWhiteSpace(key);
        }

        return false;
    }

    /// <summary>
    /// The node id under which a service's activity lands (Analytics #5067) — the id itself where the
    /// service was never renamed, the rename's canonical node where it was: one service lands on one node.
    /// Only the node-id path resolves renames, and <see cref="IdentityOf(IdentityResolver,SpanObservation)"/>
    /// stays at span grain either way (see <see cref="RenameMap.CanonicalNodeId"/>).
    /// </summary>
    public static string Resolve(IdentityResolver resolver, GridId grid, string nodeId)
        => (resolver ?? throw new ArgumentNullException(nameof(resolver))).Renames(grid).CanonicalNodeId(nodeId ?? throw new ArgumentNullException(nameof(nodeId)));

    private static string Require(string value, string parameterName)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }
        throw new ArgumentException("A non-empty key is required.", parameterName);
    }
}
