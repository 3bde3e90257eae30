namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Whether a request is still sending real traffic, so "last sample age" can be told apart from
    ///     "sampler dead".
    ///     <para>
    ///     The last sample is kept on purpose for continuity; this makes it observable whether live spans
    ///     are still arriving within <see cref="WindowMs"/>.
    ///     </para>
    /// </summary>
    public static class TelemetryActivity
    {
        public const long WindowMs = 60000;

        /// <param name="lastLiveSpanMs">0 = never seen a live span.</param>
        public static bool IsActive(long lastLiveSpanMs, long nowMs)
        {
            // The window is inclusive: exactly 60,000 ms after the last span still counts as
            // active. A value of 0 means a span has never been seen.
            return lastLiveSpanMs > 0 && nowMs - lastLiveSpanMs <= WindowMs;
        }
    }
}
