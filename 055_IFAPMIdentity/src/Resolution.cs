using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Identity
{
    /// <summary>
    /// The outcome of asking who one peer is: resolved to one service, ambiguous
    /// between several, or unresolved.
    /// </summary>
    public sealed class Resolution
    {
        /// <summary>
        /// One shared empty list serves every outcome without candidates, so no outcome allocates
        /// its own.
        /// </summary>
        private static readonly IReadOnlyList<ServiceIdentity> NoCandidates = new ServiceIdentity[0];

        private Resolution(ResolutionKind kind, ResolutionBasis basis,
            ServiceIdentity identity, IReadOnlyList<ServiceIdentity> candidates, PeerKey peerKey)
        {
            Kind = kind;
            Basis = basis;
            Identity = identity;
            Candidates = candidates;
            PeerKey = peerKey;
        }

        /// <summary>What was decided.</summary>
        public ResolutionKind Kind { get; }

        /// <summary>
        /// Which rule produced the identity. <c>None</c> when it was not decided.
        /// </summary>
        public ResolutionBasis Basis { get; }

        /// <summary>
        /// The service, when resolved: both its identifiers and, where a mapping
        /// supplies them, its kind and family.
        /// </summary>
        public ServiceIdentity Identity { get; }

        /// <summary>
        /// Every service the name has been seen to mean, when it is ambiguous:
        /// there is more than one answer, and none of them wins. Otherwise empty.
        /// </summary>
        public IReadOnlyList<ServiceIdentity> Candidates { get; }

        /// <summary>
        /// The peer the outcome is for. Always present when ambiguous or
        /// unresolved; may be absent when resolved.
        /// </summary>
        public PeerKey PeerKey { get; }

        /// <summary>
        /// Resolved to a service.
        /// The basis names the rule which decided, and must be one a resolution
        /// can actually have.
        /// </summary>
        public static Resolution Resolved(ServiceIdentity identity, ResolutionBasis basis, PeerKey peerKey = null)
        {
            // A resolved outcome always carries an identity and a real basis, so readers can use
            // Identity without a null check once Kind is Resolved.
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            if (basis == ResolutionBasis.None) throw new ArgumentException(
                "A resolved outcome must name the rule that resolved it.", nameof(basis));

            return new Resolution(ResolutionKind.Resolved, basis, identity, NoCandidates, peerKey);
        }

        /// <summary>
        /// More than one service, and so no answer.
        /// Two or more distinct identities are required: one candidate is a
        /// resolution, not an ambiguity.
        /// </summary>
        public static Resolution Ambiguous(IEnumerable<ServiceIdentity> candidates, PeerKey peerKey)
        {
            if (candidates == null) throw new ArgumentNullException(nameof(candidates));
            if (peerKey == null) throw new ArgumentNullException(nameof(peerKey));

            // The null check throws inside the query, so it only fires when ToArray enumerates.
            // Duplicates collapse by the identity's own equality, and sorting by canonical string
            // gives the same order whatever order the caller passed, e.g. {B, A, B} becomes [A,
            // B].
            var distinct = candidates
                .Select(c => c ?? throw new ArgumentException("Candidates cannot contain null.", nameof(candidates)))
                .Distinct()
                .OrderBy(c => c.ToCanonicalString(), StringComparer.Ordinal)
                .ToArray();

            // The count is taken after duplicates are removed, so two copies of one identity are
            // refused here rather than reported as ambiguous.
            if (distinct.Length < 2) throw new ArgumentException(
                "An ambiguous outcome needs at least two distinct candidates.", nameof(candidates));

            // An ambiguous outcome always reports LearnedAlias as its basis and never has an
            // identity; only the candidates describe it.
            return new Resolution(ResolutionKind.Ambiguous, ResolutionBasis.LearnedAlias, null, distinct, peerKey);
        }

        /// <summary>
        /// No identity could be decided for the peer.
        /// </summary>
        public static Resolution Unresolved(PeerKey peerKey)
        {
            if (peerKey == null) throw new ArgumentNullException(nameof(peerKey));
            // Unresolved is the only kind whose basis is None.
            return new Resolution(ResolutionKind.Unresolved, ResolutionBasis.None, null, NoCandidates, peerKey);
        }

        public override string ToString()
        {
            // Any kind other than Resolved or Ambiguous prints as Unresolved with its peer.
            switch (Kind)
            {
                case ResolutionKind.Resolved:
                    return $"Resolved({Identity})";
                case ResolutionKind.Ambiguous:
                    return $"Ambiguous({string.Join(", ", Candidates)})";
                default:
                    return $"Unresolved({PeerKey})";
            }
        }
    }
}
