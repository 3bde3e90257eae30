namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// The rules for marking a dependency call that failed.
    /// </summary>
    public static class DependencyCallFailure
    {
        /// <summary>
        /// Fixed at false, so replayed spans never mark an edge as failed.
        /// </summary>
        public static bool ReplayedSpanCountsAsCall => false;

        /// <summary>
        /// A replayed span already has its outcome, so it does not mark the edge
        /// as failed; only a call made in this process may fail here.
        /// </summary>
        public static bool ReplayedSpanMarksEdgeError(bool spanFailed)
        {
            return ReplayedSpanCountsAsCall && spanFailed;
        }

        /// <summary>
        /// Shows a failure only while the window is in error, and never for a phantom.
        /// </summary>
        public static bool ShowsFailure(bool inErrorWindow, bool isPhantom)
        {
            // A phantom never shows a failure, even inside the error window.
            return inErrorWindow && !isPhantom;
        }
    }
}
