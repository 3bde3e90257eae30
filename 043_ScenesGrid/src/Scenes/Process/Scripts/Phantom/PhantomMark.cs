using IF.APM.Inference;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    /// <summary>
    /// What the detector marks on a node, and what it names when it marks one.
    /// </summary>
    public struct PhantomMark
    {
        public PhantomMark(
            string nodeId,
            string name,
            bool isAdded,
            PhantomReason? reason,
            IndeterminateReason? notYetJudged = null)
        {
            NodeId = nodeId;
            Name = name;
            IsAdded = isAdded;
            Reason = reason;
            NotYetJudged = notYetJudged;
        }

        public string NodeId { get; }
        public string Name { get; }
        /// <summary>
        /// Set from the constructor only; a default struct has null ids and no reason.
        /// </summary>
        public bool IsAdded { get; }

        /// <summary>
        /// The reason the node is a phantom; null when it is not marked as one.
        /// </summary>
        public PhantomReason? Reason { get; }

        /// <summary>
        /// Set when the judgment is not there yet, with why it could not be made.
        /// </summary>
        public IndeterminateReason? NotYetJudged { get; }
    }
}
