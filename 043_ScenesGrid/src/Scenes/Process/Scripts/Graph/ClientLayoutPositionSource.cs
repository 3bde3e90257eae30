using System;
using System.Collections.Generic;
using IF.Unity.Spatial.Scripts.Map;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// The client-local layout placement source, extracted from <c>NodeCreationManager.GetNextPosition</c>.
    ///
    /// <list type="bullet">
    ///   <item><description>With no neighbours, <c>arrivalMap.GetNextAvailablePosition(0, 0, 0)</c> — the
    ///   running map's next free spiral cell;</description></item>
    ///   <item><description>with neighbours, the first free spiral cell around their centroid;</description></item>
    ///   <item><description>either way a vertical jitter is added.</description></item>
    /// </list>
    /// Ownership flags and mask <em>values</em> are out of scope — this type only places
    /// coordinates and never invents an ownership claim.
    /// </summary>
    public sealed class ClientLayoutPositionSource : INodePositionSource
    {
        /// <summary>The vertical range (world units, either way) a new node is jittered by.</summary>
        public const float VerticalJitter = 40f;

        /// <summary>How many rings the neighbour search walks before giving up.</summary>
        public const int CentroidSearchRings = 20;

        private readonly IMapProvider _arrivalMap;
        private readonly Func<float> _centroidSpacing;
        private readonly Func<float, float, float> _jitter;

        /// <param name="arrivalMap">The running map, consulted first.</param>
        /// <param name="centroidSpacing">The scene's spiral spacing, resolved per placement.</param>
        /// <param name="jitter">Seam for the vertical jitter; <c>null</c> selects
        /// <see cref="UnityEngine.Random.Range(float,float)"/>.</param>
        public ClientLayoutPositionSource(
            IMapProvider arrivalMap,
            Func<float> centroidSpacing,
            Func<float, float, float> jitter = null)
        {
            _arrivalMap = arrivalMap ?? throw new ArgumentNullException(nameof(arrivalMap));
            _centroidSpacing = centroidSpacing ?? throw new ArgumentNullException(nameof(centroidSpacing));
            // With no jitter given, Random.Range is used, which should only be called on Unity's
            // main thread.
            _jitter = jitter ?? UnityEngine.Random.Range;
        }

        /// <summary>Client-local — never a server placement.</summary>
        public bool IsServerOwned => false;

        /// <summary>Reads <em>pre-arrival</em> occupancy through the seams.</summary>
        public bool TryGetArrivalPosition(NodeArrival arrival, out Vector3 localPosition)
        {
            // The running map, queried first.
            var next = _arrivalMap.GetNextAvailablePosition(0, 0, 0);
            // The map's next cell is always fetched and jittered, even when neighbours then
            // replace it; this uses up one jitter draw on each placement.
            next.y += _jitter(-VerticalJitter, VerticalJitter);

            // Either delegate may be null; a missing neighbour list places the node at the map's
            // next cell.
            var neighbours = arrival.NeighbourPositions?.Invoke();
            if (neighbours == null || neighbours.Count == 0)
            {
                localPosition = next;
                return true;
            }

            // Centroid of connected neighbours, jittered.
            var centroid = Vector3.zero;
            for (var c = 0; c < neighbours.Count; c++) centroid += neighbours[c];
            centroid /= neighbours.Count;

            var spacing = _centroidSpacing();
            var occupied = arrival.OccupiedPositions?.Invoke();
            // If all CentroidSearchRings rings are too close, the bare centroid is used, so nodes
            // may overlap.
            var candidate = centroid;
            foreach (var ring in SpiralMath.GenerateSpiralPositions(0, 0, 0, useYAxis: false,
                maxDistance: CentroidSearchRings))
            {
                // Spiral offsets are in cells and scaled by spacing; a zero spacing makes every
                // trial the centroid itself.
                var trial = centroid + new Vector3(ring.X, ring.Y, ring.Z) * spacing;
                if (!IsTooClose(trial, occupied, spacing)) { candidate = trial; break; }
            }

            candidate.y += _jitter(-VerticalJitter, VerticalJitter);
            localPosition = candidate;
            return true;
        }

        /// <summary>The occupancy test: candidate distance <em>squared</em> against
        /// <c>spacing * spacing * 0.5f</c>.</summary>
        private static bool IsTooClose(Vector3 candidate, IReadOnlyList<Vector3> occupied, float spacing)
        {
            if (occupied == null) return false;
            // Example: a spacing of 10 gives 50, so a trial closer than about 7.07 units counts as
            // occupied.
            var min = spacing * spacing * 0.5f;
            for (var i = 0; i < occupied.Count; i++)
            {
                if ((candidate - occupied[i]).sqrMagnitude < min) return true;
            }
            return false;
        }
    }
}
