using System;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// Inputs:
    /// - a <see cref="ServerLayoutPositionSource"/>: a stream of reported placements and
    ///   retirements, plus the occupancy of the platform a placement is about to disturb.
    ///
    /// Guarantees:
    /// - a shown node that is occupied HOLDS its move while it is occupied, so an agent already
    ///   standing on it is never carried somewhere new under its feet;
    /// - every held node is released on the first frame it is unoccupied, re-placed from its
    ///   current target, which may no longer be where it was parked.
    /// </summary>
    public sealed class ServerLayoutPlacementPlanner
    {
        /// <summary>
        /// This matches the initial value of DelayMovingOccupiedPlatforms below.
        /// </summary>
        public const bool DelayMovingOccupiedPlatformsDefault = true;

        private readonly HashSet<string> _shown = new(StringComparer.Ordinal);
        /// <summary>
        /// This set is sorted, so held nodes are released in ascending ordinal id order on every
        /// frame.
        /// </summary>
        private readonly SortedSet<string> _held = new(StringComparer.Ordinal);
        private readonly List<string> _scratch = new();
        /// <summary>
        /// These are node ids released during the current Plan call. The set is cleared at the
        /// start of every call.
        /// </summary>
        private readonly HashSet<string> _releasedThisFrame = new(StringComparer.Ordinal);

        public ServerLayoutPlacementPlanner(ServerLayoutPositionSource source)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public bool DelayMovingOccupiedPlatforms { get; set; } = true;

        public ServerLayoutPositionSource Source { get; }

        public IReadOnlyCollection<string> Held => _held;

        /// <summary>
        /// A held node counts as work even when the source has nothing new, so it is checked again
        /// on every frame until it is released.
        /// </summary>
        public bool HasWork => _held.Count > 0 || Source.HasPendingChanges;

        public void Track(string nodeId) => Source.Track(nodeId);

        /// <summary>
        /// The node is dropped from shown and held here too. Otherwise a later Track of the same id
        /// would start out treated as shown or still held.
        /// </summary>
        public void Untrack(string nodeId)
        {
            Source.Untrack(nodeId);
            _shown.Remove(nodeId);
            _held.Remove(nodeId);
        }

        // `isOccupied` is asked about a held node every frame, so agents standing on it right now
        // keep it parked.
        //
        // Holding is deliberately strict: only a node that is SHOWN right now is ever held, while a
        // placement that creates one lands at once. Whatever target is current on release is what
        // the node gets, so a node may appear somewhere other than where it was first scheduled
        // to be.
        public void Plan(
            Func<string, bool> isOccupied,
            List<NodePlacement> apply,
            List<string> newlyHeld,
            List<string> released)
        {
            if (isOccupied is null)
            {
                throw new ArgumentNullException(nameof(isOccupied));
            }

            // All three output lists are cleared here, so the caller can reuse the same lists
            // every frame.
            apply.Clear();
            newlyHeld.Clear();
            released.Clear();
            _releasedThisFrame.Clear();

            if (_held.Count > 0)
            {
                _scratch.Clear();
                // The loop walks a copy because it removes entries from _held, and a SortedSet
                // cannot be changed while it is being enumerated.
                _scratch.AddRange(_held);
                foreach (string nodeId in _scratch)
                {
                    // Turning the delay off releases every held node on the next frame, occupied
                    // or not.
                    if (!DelayMovingOccupiedPlatforms || !isOccupied(nodeId))
                    {
                        _held.Remove(nodeId);
                        _releasedThisFrame.Add(nodeId);
                        released.Add(nodeId);
                        // The node is re-placed from the table's current answer, not from the
                        // placement that was held. A node no longer in the table is released as
                        // unplaced and gets hidden.
                        Record(apply, Source.CurrentPlacement(nodeId));
                    }
                }
            }

            if (!Source.HasPendingChanges)
            {
                return;
            }

            foreach (NodePlacement placement in Source.TakeChanges())
            {
                string id = placement.NodeId;

                // A node released THIS frame is re-placed exactly once by the release above.
                if (_releasedThisFrame.Contains(id) || _held.Contains(id))
                {
                    continue;
                }

                // Occupancy is asked only for a shown node, so a creating placement never calls
                // isOccupied.
                if (DelayMovingOccupiedPlatforms && _shown.Contains(id) && isOccupied(id))
                {
                    // Holding is strict: only a node that is SHOWN right now waits a frame. A
                    // placement that CREATES a node lands at once, occupied or not.
                    _held.Add(id);
                    newlyHeld.Add(id);
                    continue;
                }

                // Record keeps _shown in step with what has been applied, and it does so before
                // the caller applies the list.
                Record(apply, placement);
            }
        }

        private void Record(List<NodePlacement> apply, NodePlacement placement)
        {
            // An unplaced placement takes the node out of _shown, so its next placement counts as
            // a creation and is never held.
            if (placement.IsPlaced)
            {
                _shown.Add(placement.NodeId);
            }
            else
            {
                _shown.Remove(placement.NodeId);
            }

            apply.Add(placement);
        }
    }
}
