using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// Inputs:
    /// - the shared <see cref="ServerLayoutTable"/> the server stream feeds;
    /// - the displayed node set, mirrored through <see cref="Track"/> and
    ///   <see cref="Untrack"/> as facilities arrive and leave.
    ///
    /// Guarantees:
    /// - main-thread reads only: positions are handed to Unity through
    ///   <see cref="TryGetArrivalPosition"/> and <see cref="TryGetPosition"/>;
    /// - per node it talks about PLACEMENTS, not positions: every tracked node is either placed or
    ///   not, and <see cref="CurrentPlacement"/> reports either one;
    /// - every placement carries the table's effective display time
    ///   (<see cref="NodePlacement.EffectiveDisplayMs"/>).
    /// </summary>
    [PublicAPI]
    public sealed class ServerLayoutPositionSource : INodePositionSource
    {
        private readonly ServerLayoutTable _table;
        private bool _trackingChanged;
        private readonly SortedSet<string> _tracked = new(StringComparer.Ordinal);
        private readonly Dictionary<string, NeutralLayoutPosition?> _reported = new(StringComparer.Ordinal);
        private readonly List<NodePlacement> _changes = new();
        /// <summary>
        /// The value starts at -1 rather than 0, so the first check reports pending changes even
        /// against a fresh table at version 0.
        /// </summary>
        private long _seenTableVersion = -1;

        public ServerLayoutPositionSource(ServerLayoutTable table)
        {
            _table = table ?? throw new ArgumentNullException(nameof(table));
        }

        public bool IsServerOwned => true;
        public ServerLayoutTable Table => _table;
        public int TrackedCount => _tracked.Count;

        // Presence in the table is an accepted position, never "is this id known".
        public bool TryGetArrivalPosition(
            [NotNull] NodeArrival arrival,
            out Vector3 localPosition
        )
        {
            if (TryGetPosition(arrival.NodeId, out NeutralLayoutPosition position))
            {
                localPosition = position.ToUnity();
                return true;
            }

            localPosition = default;
            return false;
        }

        public bool TryGetPosition([CanBeNull] string nodeId, out NeutralLayoutPosition position)
        {
            return _table.TryGet(nodeId, out position);
        }

        // The placement a node has right now, read from the table.
        public NodePlacement CurrentPlacement(string nodeId)
        {
            // The display time is read before the position. The two reads are separate locks, so a
            // Replace that runs between them can pair them from different versions.
            long displayMs = _table.EffectiveDisplayMs;
            bool placed = _table.TryGet(nodeId, out NeutralLayoutPosition position);

            // A tracked node is remembered against this answer, so the next diff starts from it.
            if (!string.IsNullOrEmpty(nodeId) && _tracked.Contains(nodeId))
            {
                // Recording the answer here stops the next TakeChanges from reporting the same
                // placement again after a release has applied it.
                _reported[nodeId] = placed ? position : (NeutralLayoutPosition?)null;
            }

            // An untracked id still gets a placement, but nothing is recorded for it.
            return new NodePlacement(nodeId, placed, placed ? position : default, displayMs);
        }

        /// <summary>
        /// Tracks a node so its placements are reported. Untracking is the opposite: the node's
        /// last reported placement is forgotten, so a later placement reads as a new node.
        /// </summary>
        public void Track(string nodeId)
        {
            // Adding an id that is already tracked does not raise the changed flag.
            if (!string.IsNullOrEmpty(nodeId) && _tracked.Add(nodeId))
            {
                _trackingChanged = true;
            }
        }

        public void Untrack(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId))
            {
                return;
            }

            // Removing an id does not raise the changed flag. A node that leaves produces no
            // placement.
            _tracked.Remove(nodeId);
            _reported.Remove(nodeId);
        }

        /// <summary>
        /// True when <see cref="TakeChanges"/> would report something: the tracked set changed,
        /// or the table's revision moved since the last time it was consumed.
        /// </summary>
        public bool HasPendingChanges => _trackingChanged || _table.Version != _seenTableVersion;

        /// <summary>
        /// The accumulated placement diff since the last call, for the main thread to apply. A
        /// tracked node that is placed reports its position whenever it differs from the last
        /// placement reported for it, and a node that is not placed reports as unplaced once.
        /// Several changes for one node between two calls coalesce into one. Every placement
        /// carries the table's single effective display time.
        /// </summary>
        public IReadOnlyList<NodePlacement> TakeChanges()
        {
            _changes.Clear();

            if (!HasPendingChanges)
            {
                return _changes;
            }

            // The version is marked as seen before the table is read, so a write during the loop
            // raises Version again and is picked up on the next call.
            _seenTableVersion = _table.Version;
            _trackingChanged = false;
            long displayMs = _table.EffectiveDisplayMs;

            // Iterated in ascending id order (the tracked set is sorted), so the order of the
            // placements within one frame does not depend on the order nodes were added in.
            var ids = new List<string>(_tracked);

            for (int i = 0; i < ids.Count; i++)
            {
                string nodeId = ids[i];
                bool placed = _table.TryGet(nodeId, out NeutralLayoutPosition position);

                if (placed)
                {
                    // A node with no recorded entry counts as changed, so a node tracked again
                    // after Untrack is reported even at its old position.
                    if (!_reported.TryGetValue(nodeId, out NeutralLayoutPosition? reported)
                        || reported != position)
                    {
                        _reported[nodeId] = position;
                        _changes.Add(new NodePlacement(nodeId, true, position, displayMs));
                    }

                    continue;
                }

                // A node with no entry is reported as unplaced once, and an explicit null entry
                // suppresses repeats. For example, tracking an id the table lacks yields one
                // unplaced placement, then none until it appears.
                if (!_reported.TryGetValue(nodeId, out NeutralLayoutPosition? previous) || previous is not null)
                {
                    _reported[nodeId] = null;
                    _changes.Add(new NodePlacement(nodeId, false, default, displayMs));
                }
            }

            return _changes;
        }
    }
}
