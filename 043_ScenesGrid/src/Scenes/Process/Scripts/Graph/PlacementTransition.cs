namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// How far a placement transition has run: 0 before it starts, 1 once it is over or has no duration.
    /// </summary>
    public static class PlacementTransition
    {
        public static float Progress(long startMs, long nowMs, long durationMs)
        {
            // A zero or negative duration, or an end time already reached, counts as finished.
            if (durationMs <= 0 || nowMs >= startMs + durationMs)
            {
                return 1f;
            }

            // The result is linear between start and end; e.g. start 1000, now 1250, duration 1000
            // gives 0.25.
            return nowMs <= startMs ? 0f : (float)(nowMs - startMs) / durationMs;
        }
    }
}
