using System;
using IF.APM.Identity;
using IF.APM.Identity.Keys;

namespace IF.APM.Inference
{
    /// <summary>One remote call a service makes, as learning sees it: the two node ids, and
    /// when the call was made. No timings, parameters, bodies or headers — the rule Cadence
    /// already holds: a pattern is the pattern, detail only ever answers "why is it late".</summary>
    public sealed class LearnedCall
    {
        public LearnedCall(string callerId, string calleeId, DateTimeOffset at)
        {
            // Blank ids are rejected here so every stored edge names both ends.
            CallerId = string.IsNullOrWhiteSpace(callerId) ? throw new ArgumentException("A caller id is required.", nameof(callerId)) : callerId;
            CalleeId = string.IsNullOrWhiteSpace(calleeId) ? throw new ArgumentException("A callee id is required.", nameof(calleeId)) : calleeId;
            At = at;
        }

        public string CallerId { get; }
        public string CalleeId { get; }
        public DateTimeOffset At { get; }
    }

    /// <summary>Filtering one node's stored spans down to learning's input the way the live
    /// observer files them, so the learned edge is interchangeable with a live edge.</summary>
    public static class LearnedCalls
    {
        /// <summary>The learnable call a span makes, or <c>null</c> for a span that says
        /// nothing: a call that resolved to no syntactic node, or a destination that names
        /// nothing once every fallback is exhausted.</summary>
        public static LearnedCall? Of(IdentityResolver resolver, GridId grid, SpanObservation span)
        {
            if (resolver is null)
            {
                throw new ArgumentNullException(nameof(resolver));
            }
            if (span is null)
            {
                throw new ArgumentNullException(nameof(span));
            }
            if (!grid.IsDefined)
            {
                throw new ArgumentException("A grid id is required (default(GridId) names no grid).", nameof(grid));
            }

            // The string overload takes the canonical GridId form, so both entry points share one
            // keyspace.
            return Of(resolver, grid.ToString(), span);
        }

        /// <summary>The same, over a span that already carries its keyspace — the grid key
        /// must be the <c>GridId.ToString()</c> canonical form, the one keyspace.</summary>
        internal static LearnedCall? Of(IdentityResolver resolver, string gridKey, SpanObservation span)
        {
            // Only client and producer spans describe an outgoing call; server and consumer spans
            // are the callee's side and would file the link backwards.
            if (span.Kind is not (ObservedSpanKind.Client or ObservedSpanKind.Producer))
            {
                return null;
            }

            var callerId = NodeIds.ForSpan(resolver, span);
            // A caller that resolves to no syntactic node would create an edge from nowhere, so
            // the span teaches nothing.
            if (NodeIds.IsUnknown(callerId))
            {
                return null;
            }

            // A producer's callee is the messaging destination itself; a client's callee goes
            // through identity resolution so it matches the live observer's filing.
            var calleeId = span.Kind == ObservedSpanKind.Producer ? DestinationOf(span) : CalleeOf(resolver, gridKey, span);
            // A call to itself is no link between nodes, so a self-edge is dropped along with an
            // unresolved callee.
            if (calleeId is null || string.Equals(callerId, calleeId, StringComparison.Ordinal))
            {
                return null;
            }

            // The span's start time is the call's instant; duration is deliberately not carried.
            return new LearnedCall(callerId, calleeId, span.StartTime);
        }

        private static string? DestinationOf(SpanObservation span)
        {
            var destination = DependencyKeyResolver.ForMessaging(span.Attributes);
            return destination is null ? null : NodeIds.ForDestination(destination);
        }

        private static string? CalleeOf(IdentityResolver resolver, string gridKey, SpanObservation span)
        {
            var resolution = resolver.Resolve(gridKey, span);
            if (resolution is null)
            {
                return null;
            }

            // The same callee the live observer would file this client span under.
            if (resolution.Kind == ResolutionKind.PeerIdentity)
            {
                // A peer resolved to a known identity is filed under that service's node, ahead of
                // any destination or dependency key.
                return NodeIds.ForService(resolution.Identity!.ForService());
            }
            // Fallback order: a destination peer key first, then a dependency key from the
            // attributes, else nothing learnable.
            return resolution.PeerKey.Kind == PeerKeyKind.Destination
                ? NodeIds.ForDestination(resolution.PeerKey.Value!)
                : DependencyKeyResolver.ForDependency(span.Attributes) is { } dependencyKey
                    ? NodeIds.ForDependency(dependencyKey)
                    : null;
        }
    }
}
