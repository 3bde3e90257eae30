namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>What the layout does in one frame, as decided by <see cref="LayoutSettlePacer.PlanFrame"/>.</summary>
    public readonly struct LayoutFramePlan
    {
        /// <summary>
        /// RunIterations: step the solver. SyncBeforeIterations: resync first. Apply: write
        /// positions this frame.
        /// </summary>
        public readonly bool RunIterations;
        public readonly bool SyncBeforeIterations;
        public readonly bool Apply;

        public LayoutFramePlan(bool runIterations, bool syncBeforeIterations, bool apply)
        {
            RunIterations = runIterations;
            SyncBeforeIterations = syncBeforeIterations;
            Apply = apply;
        }
    }
}
