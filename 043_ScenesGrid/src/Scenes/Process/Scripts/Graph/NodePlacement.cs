using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// One node's placement as the source reports it: placed at a neutral position, or not placed,
    /// together with the display time it is revealed behind.
    /// </summary>
    public readonly struct NodePlacement
    {
        public readonly string NodeId;
        public readonly bool IsPlaced;
        public readonly NeutralLayoutPosition Position;
        /// <summary>
        /// This is the display time of the whole table at the time the placement was read, not a
        /// time for this one node. The applier uses it as the start of a move.
        /// </summary>
        public readonly long EffectiveDisplayMs;

        public NodePlacement(string nodeId, bool isPlaced, NeutralLayoutPosition position, long effectiveDisplayMs)
        {
            NodeId = nodeId;
            IsPlaced = isPlaced;
            Position = position;
            EffectiveDisplayMs = effectiveDisplayMs;
        }

        public Vector3 LocalPosition => Position.ToUnity();
    }
}
