using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Identity
{
    /// <summary>
    /// The ruled renames of one estate, ready to use: old identities resolve to the
    /// service now known as them, and a canonical name says who it used to be.
    /// </summary>
    /// <remarks>
    /// Callers and dependencies are keyed by node id (NodeIds.ForService); the map speaks
    /// identities and translates so both keys answer.
    /// </remarks>
    public sealed class RenameMap
    {
        public static RenameMap Empty { get; } = new RenameMap(
            new Dictionary<ServiceIdentity, ServiceIdentity>(), Array.Empty<ServiceRename>());

        private readonly Dictionary<ServiceIdentity, ServiceIdentity> _canonical;
        private readonly Dictionary<ServiceIdentity, ServiceIdentity[]> _former;

        /// <summary>
        /// _former inverts the map, and each list is sorted by canonical string so FormerNames
        /// always answers in the same order.
        /// </summary>
        private RenameMap(Dictionary<ServiceIdentity, ServiceIdentity> canonical, IReadOnlyList<ServiceRename> ignored)
        {
            _canonical = canonical;
            _former = canonical
                .GroupBy(p => p.Value, p => p.Key)
                .ToDictionary(g => g.Key, g => g.OrderBy(s => s.ToCanonicalString(), StringComparer.Ordinal).ToArray());
            Ignored = ignored;
        }

        public bool IsEmpty => _canonical.Count == 0;

        /// <summary>
        /// The ruled renames this map does not act on: those of a name ruled onto more
        /// than one new name, and those in a chain that comes back on itself.
        /// </summary>
        public IReadOnlyList<ServiceRename> Ignored { get; }

        /// <remarks>Inactive rulings are ignored; refusals live with the detector's inputs, not here.</remarks>
        public static RenameMap From(IEnumerable<ServiceRename> renames)
        {
            if (renames == null) throw new ArgumentNullException(nameof(renames));
            // Null and inactive rulings are dropped before anything else, so they are neither
            // applied nor listed as ignored.
            var applicable = renames.Where(r => r != null && r.IsActive).ToList();
            // A name ruled onto more than one new name moves nowhere; all its renames
            // are ignored.
            var ignored = new List<ServiceRename>();
            var next = new Dictionary<ServiceIdentity, ServiceIdentity>();
            foreach (var group in applicable.GroupBy(r => r.From))
            {
                var to = group.Select(r => r.To).Distinct().ToList();
                // The same ruling given twice is one target, not a conflict.
                if (to.Count == 1) next.Add(group.Key, to[0]);
                else ignored.AddRange(group);
            }
            var canonical = new Dictionary<ServiceIdentity, ServiceIdentity>();
            foreach (var from in next.Keys)
            {
                // Follow the chain to its end; a chain that comes back on itself is
                // not a rename in either direction, so its names are left out.
                var seen = new List<ServiceIdentity> { from };
                var current = next[from];
                // The walk stops at the end of the chain, or as soon as a name repeats.
                while (next.TryGetValue(current, out var onward) && !seen.Contains(current))
                {
                    seen.Add(current);
                    current = onward;
                }
                // For example, A→B and B→C map both A and B to C. A→B with B→A maps neither.
                if (!seen.Contains(current)) canonical.Add(from, current);
            }
            // Renames dropped for a cycle join those dropped for conflicting targets. Distinct
            // keeps each ruling listed once.
            ignored.AddRange(applicable.Where(r => next.ContainsKey(r.From) && !canonical.ContainsKey(r.From)));
            return new RenameMap(canonical, ignored.Distinct().ToArray());
        }

        /// <summary>
        /// The identity as this estate knows it now, instance carried over; an identity
        /// never renamed comes back unchanged.
        /// </summary>
        public ServiceIdentity Canonical(ServiceIdentity identity)
        {
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            // The lookup uses the service-level identity, so any instance of a renamed service
            // resolves. The instance is then carried onto the new name.
            if (!_canonical.TryGetValue(identity.ForService(), out var to)) return identity;
            return identity.Instance == null
                ? to
                : new ServiceIdentity(to.Service, identity.Instance, to.Namespace);
        }

        /// <summary>Node id through the map; ids that are not service ids pass through.</summary>
        public string CanonicalNodeId(string nodeId)
        {
            if (nodeId == null) throw new ArgumentNullException(nameof(nodeId));
            if (IsEmpty || !NodeIds.TryParse(nodeId, out var kind, out _, out var identity) || kind != NodeKind.Service) return nodeId;
            var to = Canonical(identity);
            // An unchanged identity returns the original string, not a rebuilt one.
            return to == identity ? nodeId : NodeIds.ForService(to);
        }

        /// <summary>Who this canonical service used to be, in a stable order; empty for a service never renamed.</summary>
        public IReadOnlyList<ServiceIdentity> FormerNames(ServiceIdentity canonical)
        {
            if (canonical == null) throw new ArgumentNullException(nameof(canonical));
            // A name that is itself a former name has no entry here and gets an empty list.
            return _former.TryGetValue(canonical.ForService(), out var olds) ? olds : Array.Empty<ServiceIdentity>();
        }
    }
}
