using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Inference
{
    /// <summary>
    /// Where a named authority answered: when answers for it last arrived, and the peers that called it naming
    /// it.
    /// </summary>
    /// <remarks>
    /// Peers are kept one per service id, each at its latest call, and ordered by service id.
    /// </remarks>
    public sealed class HostLanding
    {
        /// <summary>
        /// Creates a host's landing answer.
        /// </summary>
        /// <param name="host">The name the host was called by, exactly as reported.</param>
        /// <param name="lastLinkedAnswer">
        /// When the last pair-linked answer for this host arrived; null where no answer linked under this name.
        /// </param>
        /// <param name="lastByAddress">
        /// When a call last arrived on a connection bound to this host's address; null where none was recorded.
        /// </param>
        /// <param name="peers">The peers that called this host, each at its own last call.</param>
        public HostLanding(string host,
                           DateTimeOffset? lastLinkedAnswer,
                           DateTimeOffset? lastByAddress,
                           IEnumerable<LandingPeer> peers)
        {
            // The host is kept exactly as given, with no trimming or case folding, so lookups must
            // use the reported form.
            Host = string.IsNullOrWhiteSpace(host)
                       ? throw new ArgumentException("A host is required.", nameof(host))
                       : host;

            LastLinkedAnswer = lastLinkedAnswer;
            LastByAddress = lastByAddress;

            // Null peers are refused. Duplicates collapse to one per service id, keeping the
            // latest LastCalled; ties keep the first seen. The result is ordered by ordinal
            // service id, so equal inputs compare equal whatever order they arrived in.
            Peers = (peers ?? Enumerable.Empty<LandingPeer>())
                    .Select(p => p ?? throw new ArgumentException("Peers cannot contain null.", nameof(peers)))
                    .GroupBy(p => p.ServiceId, StringComparer.Ordinal)
                    .Select(g => g.OrderByDescending(p => p.LastCalled).First())
                    .OrderBy(p => p.ServiceId, StringComparer.Ordinal)
                    .ToArray();
        }

        /// <summary>
        /// The host, exactly as reported.
        /// </summary>
        public string Host { get; }

        /// <summary>
        /// When the last pair-linked answer for this host arrived, where one did.
        /// </summary>
        public DateTimeOffset? LastLinkedAnswer { get; }

        /// <summary>
        /// When a call was last bound to this host's address, where one was.
        /// </summary>
        public DateTimeOffset? LastByAddress { get; }

        /// <summary>
        /// The peers that called this host, each at its own last call.
        /// </summary>
        public IReadOnlyList<LandingPeer> Peers { get; }

        /// <summary>
        /// Whether nothing at all answered this host: no linked answer, no call by address, and no peer that
        /// called it naming it.
        /// </summary>
        public bool IsEmpty => LastLinkedAnswer == null && LastByAddress == null && Peers.Count == 0;
    }

    /// <summary>
    /// A service that was seen calling a host.
    /// </summary>
    public sealed class LandingPeer
    {
        /// <summary>
        /// Creates a landing peer.
        /// </summary>
        /// <param name="serviceId">The caller's own service identifier.</param>
        /// <param name="lastCalled">When that service last made the call.</param>
        public LandingPeer(string serviceId, DateTimeOffset lastCalled)
        {
            // A service id is required because peers are grouped by it; a blank id would merge
            // unrelated callers.
            ServiceId = string.IsNullOrWhiteSpace(serviceId)
                            ? throw new ArgumentException("A service id is required.", nameof(serviceId))
                            : serviceId;

            LastCalled = lastCalled;
        }

        /// <summary>
        /// The caller's own service identifier.
        /// </summary>
        public string ServiceId { get; }

        /// <summary>
        /// When that service last made the call.
        /// </summary>
        public DateTimeOffset LastCalled { get; }
    }
}
