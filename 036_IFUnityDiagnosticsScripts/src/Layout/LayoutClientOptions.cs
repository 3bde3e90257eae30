#nullable enable

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// Client-local operating policy — never wire vocabulary and never copied from
    /// server configuration.
    /// </summary>
    public sealed class LayoutClientOptions
    {
        /// <summary>The dominance-payment boundary. A grid's node count reaching it, and holding for the hysteresis count, selects the launch bound.</summary>
        public int LaunchBoundNodes { get; set; } = 150;

        /// <summary>Consecutive reconciliations the retained count must hold before the bound switches either way.</summary>
        public int LaunchBoundHysteresis { get; set; } = 3;

        /// <summary>Routine cadence while launch-bounded (no re-delivery outstanding).</summary>
        public long ReconcileIntervalMs { get; set; } = 30_000;

        /// <summary>Jitter added once per cadence on the launch tier. Zero for an exact, fully predictable cadence.</summary>
        public long ReconcileJitterMs { get; set; } = 5_000;

        /// <summary>
        /// Gaps, timeouts and backoff limits are all in milliseconds.
        /// </summary>
        public long MinRequestGapMs { get; set; } = 2_000;
        public long ReplyTimeoutMs { get; set; } = 5_000;
        public long MaxBackoffMs { get; set; } = 30_000;

        /// <summary>
        /// Bound on the doubt schedule's concurrency jitter. Each pod draws within it,
        /// so the pods' requests are spread rather than one echo each.
        /// </summary>
        public long DoubtJitterMs { get; set; } = 5_000;

        /// <summary>
        /// Client-only diagnostics threshold, not wire vocabulary.
        /// </summary>
        public long StalenessBoundMs { get; set; } = 20_000;

        /// <summary>
        /// Unanswered re-deliveries before holding.
        /// </summary>
        public int HoldingAfterUnanswered { get; set; } = 2;

        /// <summary>
        /// The margin carries no unit in its name, unlike the millisecond settings around it.
        /// </summary>
        public long ReplyMargin { get; set; } = 100;

        /// <summary>Also bounds how long a discovered setting change takes to take effect.</summary>
        public long SettingPollIntervalMs { get; set; } = 60_000;

        /// <summary>
        /// Passed to the receiver as its prefetch count, so it limits how many deliveries can be
        /// unacknowledged at once.
        /// </summary>
        public const ushort Prefetch = 4;
        public const int InboxCapacity = 8;

        /// <summary>
        /// Deliveries drained per frame from the delivery buffer; the remainder
        /// stays buffered for the next frame.
        /// </summary>
        public const int DeliveriesPerFrame = 2;

        public const int MaxBodyNodes = 2_000;
        /// <summary>
        /// Equals the receiver's MaxMessageBytesCap (4,194,304, that is 4 MiB).
        /// </summary>
        public const int MaxBodyChars = 4_194_304;
        public const int MaxBodyIdLength = 256;
        public const long MaxCoordinateQuanta = 102_400_000;

        /// <summary>
        /// Bounds the initial queue-binding retry.
        /// </summary>
        public const long QueueRetryInitialMs = 2_000;
        public const long QueueRetryMaxMs = 30_000;

        /// <summary>
        /// In-process lanes. Pushing past capacity drops the oldest item rather than
        /// growing, which bounds memory while ingest is stalled.
        /// </summary>
        public const int ReplyLaneCapacity = 2;
        public const int StateLaneCapacity = 4;

        /// <summary>
        /// Fade length when a grid's topology identity changes: the replacement
        /// reads in after the outgoing topology has faded, never atop it.
        /// </summary>
        public const long TransitionMs = 800;
    }
}
