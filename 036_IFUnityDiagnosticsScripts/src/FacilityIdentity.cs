using System;
using System.Collections.Generic;
using IF.APM.Dto.Adx.Data;
using IF.APM.Identity;
using IF.APM.Identity.Keys;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// The live identity of one Facility's service estate.
    ///
    /// <para>
    /// Identity is recognised within a time window, never globally. This owns that recognition for one
    /// Facility so the drawing does not: alias links are retained in memory for the alias window.
    /// </para>
    /// </summary>
    public sealed class FacilityIdentity
    {
        /// <summary>The window applied to a Facility's alias links when it opens its drawing.</summary>
        public static readonly TimeSpan DefaultAliasWindow = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Shared fallback node for any Resource without a usable service.name, so such spans are
        /// grouped rather than dropped.
        /// </summary>
        private static readonly ServiceIdentity UnknownIdentity =
            new ServiceIdentity("unknown", null, null);

        /// <summary>
        /// Alias links live only in this instance's memory, so each Facility recognises identity
        /// independently.
        /// </summary>
        private readonly InMemoryAliasStore _aliases = new InMemoryAliasStore();

        public FacilityIdentity(string gridId, TimeSpan? aliasWindow = null)
        {
            // A blank or whitespace grid id is rejected because resolution is scoped per grid.
            if (string.IsNullOrWhiteSpace(gridId))
            {
                throw new ArgumentException(
                    "Identity is grid-scoped, so a grid id is required.",
                    nameof(gridId));
            }

            GridId = gridId;
            // A null window falls back to thirty minutes; a caller's zero window is kept as given.
            Window = aliasWindow ?? DefaultAliasWindow;
            Resolver = new IdentityResolver(_aliases, new FixedAliasWindow(Window));
        }

        /// <summary>The grid this Facility draws: the identity ladder is scoped to exactly one.</summary>
        public string GridId { get; }

        /// <summary>The window within which a simultaneous claim shares an identity.</summary>
        public TimeSpan Window { get; }

        /// <summary>The ladder this Facility applies.</summary>
        public IdentityResolver Resolver { get; }

        /// <summary>
        /// The stable identity of the node a span belongs to.
        ///
        /// <para>
        /// Identity is described by the resolver where the span can be observed, and otherwise taken from
        /// the span's Resource (service.name and service.instance.id).
        /// </para>
        /// </summary>
        public string NodeIdFor(Span span)
        {
            if (span == null)
            {
                return null;
            }

            SpanObservation observation = SpanObservations.From(span);
            // Spans the resolver cannot observe skip it and go straight to their Resource
            // attributes.
            if (observation != null)
            {
                ServiceIdentity identity = Resolver.Describe(observation);
                // When the resolver has no description, the span's own Resource decides, possibly
                // ending at the unknown node.
                return identity == null
                    ? NodeIdForResource(span.ResourceAttributes)
                    : NodeIds.ForService(identity.ForService());
            }

            return NodeIdForResource(span.ResourceAttributes);
        }

        /// <summary>
        /// The identity a Resource (for example a client's session) is reported under, where it claims one.
        ///
        /// <para>
        /// A Resource that cannot say who it is falls to the unknown node rather than dropping.
        /// </para>
        /// </summary>
        public string NodeIdForResource(IDictionary<string, object> resourceAttributes)
        {
            ServiceIdentity identity = IdentityFromResource(resourceAttributes);
            // Never returns a node for "no identity": a missing or blank service.name maps to the
            // unknown identity.
            return NodeIds.ForService(identity == null ? UnknownIdentity : identity.ForService());
        }

        /// <summary>The identity a Resource reports for itself, where it claims one.</summary>
        public static ServiceIdentity IdentityFromResource(IDictionary<string, object> resourceAttributes)
        {
            string service = Read(resourceAttributes, "service.name");
            // An instance id alone is not enough to claim an identity; without a service name the
            // result is null.
            if (string.IsNullOrWhiteSpace(service))
            {
                return null;
            }

            return new ServiceIdentity(
                service,
                instance: Read(resourceAttributes, "service.instance.id"));
        }

        private static string Read(IDictionary<string, object> attributes, string name)
        {
            if (attributes is null)
            {
                return null;
            }

            // Missing keys and null values both read as absent.
            if (!attributes.TryGetValue(name, out object value) || value == null)
            {
                return null;
            }

            string text = value.ToString();
            // Values are stringified, so non-string attributes still count; whitespace-only text
            // reads as absent.
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        /// <summary>
        /// The service.instance.id a span's Resource was reported under, where it carried one.
        /// </summary>
        public string InstanceOf(Span span)
        {
            var identity = IdentityOf(span);
            // An empty instance string is reported as null, so callers test one case only.
            return string.IsNullOrEmpty(identity?.Instance)
                ? null
                : identity.Instance;
        }

        /// <summary>The identity a span's Resource was reported under, where it carried one.</summary>
        public ServiceIdentity IdentityOf(Span span)
        {
            SpanObservation observation = SpanObservations.From(span);
            return observation == null
                ? null
                : NodeIds.IdentityOf(Resolver, observation);
        }

        /// <summary>
        /// The node a call's work was answered by, where the resolver recognises it; otherwise the node
        /// named by the address of the call.
        /// </summary>
        public string PeerNodeIdFor(Span call, Span answeredBy = null)
        {
            // A call the resolver cannot observe is named purely by its address.
            SpanObservation observation = SpanObservations.From(call);
            if (observation == null)
            {
                return PeerAddressNodeIdFor(call);
            }

            Resolution resolution = Resolver.Resolve(
                GridId,
                observation,
                SpanObservations.From(answeredBy));

            // Any result other than Resolved, including a null resolution, falls back to the
            // address node.
            return resolution?.Kind == ResolutionKind.Resolved
                ? NodeIds.ForService(resolution.Identity)
                : PeerAddressNodeIdFor(call);
        }

        /// <summary>
        /// The identity a peer is reported under by the address of the call: its messaging destination,
        /// or else its dependency key.
        /// </summary>
        public string PeerAddressNodeIdFor(Span call)
        {
            // Returns null, not the unknown node, when a call carries no attributes or no usable
            // address.
            IDictionary<string, object> attributes = call?.Attributes;
            if (attributes is null)
            {
                return null;
            }

            // A messaging destination wins over a dependency key when a call carries both.
            string destination = DependencyKeyResolver.ForMessaging(attributes);
            if (!string.IsNullOrEmpty(destination))
            {
                return NodeIds.ForDestination(destination);
            }

            string dependency = DependencyKeyResolver.ForDependency(attributes);
            return string.IsNullOrEmpty(dependency)
                ? null
                : NodeIds.ForDependency(dependency);
        }

        /// <summary>What the call and its answering span resolve to together.</summary>
        public Resolution Resolve(Span call, Span answeredBy = null)
        {
            // Null when the call cannot be observed; a null answeredBy is passed on to the
            // resolver.
            SpanObservation observation = SpanObservations.From(call);
            return observation == null
                ? null
                : Resolver.Resolve(
                    GridId,
                    observation,
                    SpanObservations.From(answeredBy));
        }
    }
}
