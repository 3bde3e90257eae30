using System;
using System.Collections.Generic;
using IF.Unity.Diagnostics.Scripts.Layout;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// The per-node half of the backend layout states: the latest decoded snapshot on the client's ids, and the
    /// look actually drawn on every node.
    /// </summary>
    /// <remarks>
    /// A node the backend left out falls back to <see cref="ServerNodeLook.NoStateYet"/>, and a node no longer
    /// presented forgets its shown value, so one rebuilt under the same id starts like every fresh node.
    /// </remarks>
    public sealed class ServerNodeStates
    {
        /// <summary>
        /// Ordinal keys: node ids are compared byte for byte, with no culture or case folding.
        /// </summary>
        private readonly Dictionary<string, LayoutSubjectState> _byNode =
            new Dictionary<string, LayoutSubjectState>(StringComparer.Ordinal);

        /// <summary>
        /// The look last reported for each presented node, used to report only real changes.
        /// </summary>
        private readonly Dictionary<string, ServerNodeLook> _shown =
            new Dictionary<string, ServerNodeLook>(StringComparer.Ordinal);

        /// <summary>
        /// Reused between calls to collect stale keys, since _shown cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<string> _scratch = new List<string>();

        /// <summary>When the snapshot the current opinions came from was true. Null before any.</summary>
        public long? AsOfMs { get; private set; }

        /// <summary>
        /// Adopts the stream's latest opinions on the client's ids. Returns false when there are none to adopt, in
        /// which case everything already shown stays where it was: a stream that stops speaking is a silence about
        /// the graph, not a verdict that every facility is healthy again.
        /// </summary>
        public bool Accept(LayoutStateSnapshot snapshot)
        {
            // A null snapshot or a null state list leaves the previous opinions in place.
            if (snapshot?.States == null)
            {
                return false;
            }

            // A snapshot with a state list replaces the old opinions wholesale; a node it leaves
            // out drops back to NoStateYet.
            _byNode.Clear();
            foreach (LayoutSubjectState state in snapshot.States)
            {
                // Edge states and states without a node id are skipped; for a duplicate node id
                // the later entry wins.
                if (state != null && !state.IsEdge && !string.IsNullOrEmpty(state.NodeId))
                {
                    _byNode[state.NodeId] = state;
                }
            }

            AsOfMs = snapshot.AsOfMs;
            return true;
        }

        /// <summary>The look a node is drawn with now, not what it happens to be showing.</summary>
        public ServerNodeLook LookFor(string nodeId)
        {
            // A null id or a node with no opinion maps to NoStateYet.
            return ServerNodeStateMapper.Map(nodeId != null && _byNode.TryGetValue(nodeId, out LayoutSubjectState state) ? state : null);
        }

        /// <summary>The latest opinion on a node, or null when there is none.</summary>
        public LayoutSubjectState StateOf(string nodeId)
        {
            return nodeId != null && _byNode.TryGetValue(nodeId, out LayoutSubjectState state) ? state : null;
        }

        /// <summary>
        /// Reprojects the presented facilities (deduplicated) and reports the ones whose look changed, in node-id
        /// order so every render path does the same work in the same order.
        /// </summary>
        public void TakeChanges(IEnumerable<string> facilities, List<(string NodeId, ServerNodeLook Look)> changes)
        {
            if (facilities == null)
            {
                throw new ArgumentNullException(nameof(facilities));
            }

            if (changes == null)
            {
                throw new ArgumentNullException(nameof(changes));
            }

            changes.Clear();

            // The same id listed twice is reported at most once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string facility in facilities)
            {
                if (string.IsNullOrEmpty(facility) || !seen.Add(facility))
                {
                    continue;
                }

                ServerNodeLook look = LookFor(facility);
                // A node seen for the first time is always reported, even when its look is
                // NoStateYet.
                if (!_shown.TryGetValue(facility, out ServerNodeLook previous) || !previous.Equals(look))
                {
                    _shown[facility] = look;
                    changes.Add((facility, look));
                }
            }

            // Nodes no longer presented lose their remembered look, so a node rebuilt under the
            // same id is reported again.
            _scratch.Clear();
            foreach (string shown in _shown.Keys)
            {
                if (!seen.Contains(shown))
                {
                    _scratch.Add(shown);
                }
            }

            foreach (string gone in _scratch)
            {
                _shown.Remove(gone);
            }

            // The sort happens after collection, so callers see changes in node-id order whatever
            // order the facilities came in.
            changes.Sort((a, b) => string.CompareOrdinal(a.NodeId, b.NodeId));
        }

        public void Forget(string nodeId)
        {
            // A null id is ignored rather than thrown on.
            if (nodeId != null)
            {
                _shown.Remove(nodeId);
            }
        }

        /// <summary>Drops every remembered look, so the next <see cref="TakeChanges"/> redraws the whole graph.</summary>
        public void ForgetShown()
        {
            _shown.Clear();
        }

        public void Clear()
        {
            // Unlike ForgetShown, this also drops the opinions and AsOfMs, returning to the state
            // before any snapshot.
            _byNode.Clear();
            _shown.Clear();
            AsOfMs = null;
        }
    }
}
