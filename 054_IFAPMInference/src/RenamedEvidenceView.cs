using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;

namespace IF.APM.Inference
{
    /// <summary>
    /// Reads a merged service's contact across the generation in which it was
    /// called by a name that generation no longer used.
    /// </summary>
    /// <remarks>
    /// Evidence recorded under a service's former names is read under its current one,
    /// so a renamed service keeps the history it had before the rename.
    /// </remarks>
    internal sealed class RenamedEvidenceView : IEvidenceView, ILandingView
    {
        private readonly IEvidenceView _inner;
        private readonly RenameMap _renames;

        public RenamedEvidenceView(IEvidenceView inner, RenameMap renames)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _renames = renames ?? throw new ArgumentNullException(nameof(renames));

            // A consumer's old name is rewritten to the current one, but the destination key
            // itself is left as recorded.
            Destinations = inner.Destinations
                .Select(d => d.LastConsumer == null
                    ? d
                    : new DestinationEvidence(
                        d.Key,
                        d.FirstPublished,
                        d.LastPublished,
                        d.LastConsumed,
                        Canonical(d.LastConsumer),
                        d.FirstReceived))
                .ToArray();

            // A caller is a peer of a host, so its old name moves with the service; the
            // declared peers stay as the workload wrote them, like the key.
            Hosts = inner.Hosts
                .Select(h => new HostEvidence(
                    h.Host,
                    h.FirstCalled,
                    h.LastCalled,
                    h.LastAnswered,
                    h.Referrers.Select(Canonical),
                    h.DeclaredPeers,
                    h.NameOnly,
                    h.FirstReceived))
                .ToArray();

            // Tail-sampled subjects are node ids too; keep the originals alongside
            // the converted ones so either name is still recognized.
            var signals = inner.Signals;
            // Tail-sampled and stale subjects are kept under both the original and the canonical
            // name, so a lookup by either name still matches. A subject whose name does not change
            // appears twice.
            Signals = new GridSignals(
                signals.Completeness,
                signals.VolumeDrop,
                signals.FalseAlarmBudgetExceeded,
                signals.TailSampledSubjects.Concat(signals.TailSampledSubjects.Select(Canonical)),
                signals.WatermarkStale,
                signals.StaleSubjects.Concat(signals.StaleSubjects.Select(Canonical)));
        }

        public DateTimeOffset AsOf => _inner.AsOf;

        public DateTimeOffset EvidenceHorizon => _inner.EvidenceHorizon;

        public IReadOnlyList<DestinationEvidence> Destinations { get; }

        public IReadOnlyList<HostEvidence> Hosts { get; }

        public GridSignals Signals { get; }

        /// <summary>
        /// Looks the node up under each of its names and keeps the latest instant found. Returns
        /// false only when no name has any activity.
        /// </summary>
        public bool TryGetLastActivity(string nodeId, out DateTimeOffset at)
        {
            // Either name may be the one the inner view has it under.
            var found = false;
            at = default;

            foreach (var name in Names(nodeId))
            {
                if (!_inner.TryGetLastActivity(name, out var candidate))
                {
                    continue;
                }

                // The first hit is always taken, whatever its value; after that only a later
                // instant replaces it.
                if (!found || candidate > at)
                {
                    at = candidate;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Tries every pairing of caller name and callee name, so an edge recorded before either
        /// side was renamed is still found. With two names each, that is four lookups.
        /// </summary>
        public bool TryGetLastReached(string callerId, string calleeId, out DateTimeOffset at)
        {
            var found = false;
            at = default;

            // Materialized once, because the inner loop runs it again for every caller name.
            var calleeNames = Names(calleeId).ToArray();
            foreach (var caller in Names(callerId))
            {
                foreach (var callee in calleeNames)
                {
                    if (!_inner.TryGetLastReached(caller, callee, out var candidate))
                    {
                        continue;
                    }

                    if (!found || candidate > at)
                    {
                        at = candidate;
                        found = true;
                    }
                }
            }

            return found;
        }

        // Landings are exact rows - host names have no rename convention - so the
        // view passes them through unchanged when the wrapped source keeps them.
        public bool TryGetLanding(string host, out HostLanding landing)
        {
            // A wrapped source that keeps no landings yields no landing, not an error.
            if (_inner is ILandingView landings)
            {
                return landings.TryGetLanding(host, out landing);
            }

            landing = null;
            return false;
        }

        private string Canonical(string nodeId) => _renames.CanonicalNodeId(nodeId);

        /// <summary>
        /// Only service node ids are expanded. Any id that does not parse, and any id of another
        /// kind, is returned alone.
        /// </summary>
        private IEnumerable<string> Names(string nodeId)
        {
            if (!NodeIds.TryParse(nodeId, out var kind, out _, out var service) || kind != NodeKind.Service)
            {
                return new[] { nodeId };
            }

            // The canonical name comes first. Former names take the canonical instance when it has
            // one, so an instance-level id maps to the same instance under each old name.
            var canonical = _renames.Canonical(service);
            var names = new List<string> { NodeIds.ForService(canonical) };
            foreach (var former in _renames.FormerNames(canonical))
            {
                names.Add(NodeIds.ForService(canonical.Instance == null
                    ? former
                    : new ServiceIdentity(former.Service, canonical.Instance, former.Namespace)));
            }

            // The name asked with always stays one of the names.
            if (!names.Contains(nodeId, StringComparer.Ordinal))
            {
                names.Add(nodeId);
            }

            return names;
        }
    }
}
