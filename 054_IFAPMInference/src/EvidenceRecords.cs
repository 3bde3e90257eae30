using System;

namespace IF.APM.Inference
{
    /// <summary>Liveness for nodes: the one place a node's last contact is kept.</summary>
    public sealed class NodeActivity
    {
        /// <summary>
        /// A blank or whitespace id is refused, so every activity line written carries a key the
        /// reader can sort and match on.
        /// </summary>
        public NodeActivity(string nodeId, DateTimeOffset lastActive)
        {
            NodeId = string.IsNullOrWhiteSpace(nodeId)
                ? throw new ArgumentException("A node id is required.", nameof(nodeId))
                : nodeId;
            LastActive = lastActive;
        }

        /// <summary>The node under its id.</summary>
        public string NodeId { get; }

        /// <summary>When the node was last active.</summary>
        public DateTimeOffset LastActive { get; }
    }

    /// <summary>A neighbour edge: the callee reached the caller.</summary>
    public sealed class ReachedEdge
    {
        /// <summary>
        /// Both ends must be non-blank: the snapshot sorts and deduplicates edges on the pair, so a
        /// blank end would leave a key the encoder writes but nothing can name.
        /// </summary>
        public ReachedEdge(string callerId, string calleeId, DateTimeOffset lastReached)
        {
            CallerId = string.IsNullOrWhiteSpace(callerId)
                ? throw new ArgumentException("A caller id is required.", nameof(callerId))
                : callerId;
            CalleeId = string.IsNullOrWhiteSpace(calleeId)
                ? throw new ArgumentException("A callee id is required.", nameof(calleeId))
                : calleeId;
            LastReached = lastReached;
        }

        /// <summary>The caller end of the edge.</summary>
        public string CallerId { get; }

        /// <summary>The callee end of the edge.</summary>
        public string CalleeId { get; }

        /// <summary>When the edge was last reached.</summary>
        public DateTimeOffset LastReached { get; }
    }
}
