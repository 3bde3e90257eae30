using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// Inputs:
    /// - neutral placements streamed from the server for one record.
    ///
    /// Guarantees:
    /// - thread-safe node-id -> neutral position map with a monotonically increasing version;
    /// - <see cref="Replace" /> and <see cref="Set" /> report whether anything actually changed,
    ///   so the streaming receive loop can skip no-op updates;
    /// - <see cref="EffectiveDisplayMs"/> is the table's single reveal time.
    /// </summary>
    [PublicAPI]
    public sealed class ServerLayoutTable
    {
        private readonly object _gate = new();
        private readonly Dictionary<string, NeutralLayoutPosition> _positions = new(StringComparer.Ordinal);
        private long _version;
        private long _effectiveDisplayMs;

        public long Version
        {
            get { lock (_gate) return _version; }
        }

        public long EffectiveDisplayMs
        {
            get { lock (_gate) return _effectiveDisplayMs; }
        }

        public int Count
        {
            get { lock (_gate) return _positions.Count; }
        }

        /// <summary>
        /// Replaces the whole table with one set of positions and the single display time they
        /// are revealed behind. <paramref name="effectiveDisplayMs"/> replaces the previous
        /// effective time outright.
        /// </summary>
        /// <returns><c>true</c> when the stored positions or display time actually changed.</returns>
        public bool Replace(IEnumerable<(string NodeId, int X, int Y, int Z)> positions, long effectiveDisplayMs)
        {
            // The incoming map is built outside the lock, so enumerating the caller's sequence
            // never holds the gate. Empty ids are skipped, and for a duplicate id the last entry
            // wins.
            var incoming = new Dictionary<string, NeutralLayoutPosition>(StringComparer.Ordinal);

            // This method replaces wholesale, so a null argument still clears the table.
            if (positions is not null)
            {
                foreach ((string nodeId, int x, int y, int z) in positions)
                {
                    if (string.IsNullOrEmpty(nodeId))
                    {
                        continue;
                    }

                    incoming[nodeId] = new NeutralLayoutPosition(x, y, z);
                }
            }

            lock (_gate)
            {
                // The sizes are compared first. Because both maps are keyed on distinct ids, equal
                // sizes plus every incoming key matching is enough to prove the two maps are
                // identical.
                bool changed = incoming.Count != _positions.Count || effectiveDisplayMs != _effectiveDisplayMs;

                if (!changed)
                {
                    foreach (KeyValuePair<string, NeutralLayoutPosition> pair in incoming)
                    {
                        if (!_positions.TryGetValue(pair.Key, out NeutralLayoutPosition existing)
                            || existing != pair.Value)
                        {
                            changed = true;
                            break;
                        }
                    }
                }

                if (!changed)
                {
                    return false;
                }

                _positions.Clear();

                foreach (KeyValuePair<string, NeutralLayoutPosition> pair in incoming)
                {
                    _positions[pair.Key] = pair.Value;
                }

                _effectiveDisplayMs = effectiveDisplayMs;
                // The version rises by exactly one per effective change, however many entries
                // changed. A Replace with no changes leaves it as it is.
                _version++;
                return true;
            }
        }

        /// <summary>
        /// Updates one node. The display time is left as it is.
        /// </summary>
        public bool Set(string nodeId, NeutralLayoutPosition position)
        {
            if (string.IsNullOrEmpty(nodeId))
            {
                return false;
            }

            lock (_gate)
            {
                // Writing the same position again returns false and leaves the version unchanged,
                // so readers see no change.
                if (_positions.TryGetValue(nodeId, out NeutralLayoutPosition existing) && existing == position)
                {
                    return false;
                }

                _positions[nodeId] = position;
                _version++;
                return true;
            }
        }

        /// <summary>
        /// Forgets a node the record no longer shows. Without this a node that vanishes stays
        /// where it was, because the record never names it again.
        /// </summary>
        public bool Remove(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId))
            {
                return false;
            }

            lock (_gate)
            {
                // Removing an id that is not present does not bump the version.
                if (!_positions.Remove(nodeId))
                {
                    return false;
                }

                _version++;
                return true;
            }
        }

        public bool TryGet(string nodeId, out NeutralLayoutPosition position)
        {
            if (string.IsNullOrEmpty(nodeId))
            {
                position = default;
                return false;
            }

            lock (_gate)
            {
                return _positions.TryGetValue(nodeId, out position);
            }
        }
    }
}
