namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Decides how faithfully a facility plays its animation this frame.
    /// </summary>
    public sealed class FacilityEffectsPolicy
    {
        /// <summary>
        /// Distance beyond which a facility runs reduced effects.
        /// Zero keeps full effects at any distance.
        /// </summary>
        public float ReducedDistance { get; set; }

        /// <summary>
        /// A service stops counting as active after this many seconds without a span.
        /// </summary>
        public bool IsIdle(float idleSeconds, float maxSecondsBeforeIdle)
        {
            // Strictly greater, so a service exactly at the limit still counts as active.
            return idleSeconds > maxSecondsBeforeIdle;
        }

        public FacilityEffectsLevel Evaluate(
            float idleSeconds,
            float maxSecondsBeforeIdle,
            bool isInErrorState,
            float distanceToViewer)
        {
            // A facility in error keeps its effects even while idle.
            if (!isInErrorState && IsIdle(idleSeconds, maxSecondsBeforeIdle))
                return FacilityEffectsLevel.Off;

            // Distance must be in the same units as ReducedDistance; zero disables the reduction.
            if (ReducedDistance > 0f && distanceToViewer > ReducedDistance)
                return FacilityEffectsLevel.Reduced;

            return FacilityEffectsLevel.Full;
        }
    }
}
