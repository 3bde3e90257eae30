using System;
using System.Collections.Generic;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     The inputs a newly-arrived node's initial position is derived from, gathered lazily by the
    ///     caller through delegates. All positions are neutral coherent space.
    /// </summary>
    /// <param name="NodeId">The newly-added node.</param>
    /// <param name="NeighbourPositions">Positions of the nodes directly connected to the newcomer.</param>
    /// <param name="OccupiedPositions">Positions of every occupied node present in the snapshot.</param>
    public readonly struct NodeArrival
    {
        /// <summary>
        /// The position delegates are optional and run only when the caller invokes them; null
        /// means the input is not available.
        /// </summary>
        public readonly string NodeId;
        public readonly Func<IReadOnlyList<Vector3>>? NeighbourPositions;
        public readonly Func<IReadOnlyList<Vector3>>? OccupiedPositions;

        public NodeArrival(
            string nodeId,
            Func<IReadOnlyList<Vector3>>? neighbourPositions = null,
            Func<IReadOnlyList<Vector3>>? occupiedPositions = null)
        {
            NodeId = nodeId;
            NeighbourPositions = neighbourPositions;
            OccupiedPositions = occupiedPositions;
        }
    }
}
