using System;

namespace IF.APM.Inference
{
    /// <summary>
    /// The publisher-side and consumer-side facts the reconnaissance read about one destination.
    /// </summary>
    public sealed class DestinationEvidence
    {
        /// <summary>
        /// Creates the destination's evidence.
        /// </summary>
        /// <param name="key">The destination's span name, exactly as reported.</param>
        /// <param name="firstPublished">When the destination was first published to, null where unknown.</param>
        /// <param name="lastPublished">When the destination last carried a publication, null where unknown.</param>
        /// <param name="lastConsumed">The latest span end any consumer reported, null where none did.</param>
        /// <param name="lastConsumer">The consumer with the latest span end reported, null where none did.</param>
        /// <param name="firstReceived">When the destination was first received from, null where unknown.</param>
        public DestinationEvidence(string key,
                                   DateTimeOffset? firstPublished,
                                   DateTimeOffset? lastPublished,
                                   DateTimeOffset? lastConsumed,
                                   string lastConsumer,
                                   DateTimeOffset? firstReceived = null)
        {
            // Only the key is validated. Every timestamp and the consumer name may be null, and
            // nothing checks first against last.
            Key = string.IsNullOrWhiteSpace(key)
                      ? throw new ArgumentException("A key is required.", nameof(key))
                      : key;

            FirstPublished = firstPublished;
            LastPublished = lastPublished;
            LastConsumed = lastConsumed;
            // LastConsumer is kept as given, and may be blank even when LastConsumed is set.
            LastConsumer = lastConsumer;
            FirstReceived = firstReceived;
        }

        /// <summary>
        /// When the destination was first received from, where known.
        /// </summary>
        public DateTimeOffset? FirstReceived { get; }

        /// <summary>
        /// The destination's span name, exactly as reported.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// When the destination was first published to, where known.
        /// </summary>
        public DateTimeOffset? FirstPublished { get; }

        /// <summary>
        /// When the destination last carried a publication, where known.
        /// </summary>
        public DateTimeOffset? LastPublished { get; }

        /// <summary>
        /// The latest span end any consumer reported, null where none did.
        /// </summary>
        public DateTimeOffset? LastConsumed { get; }

        /// <summary>
        /// The consumer with the latest span end reported, null where none did.
        /// </summary>
        public string LastConsumer { get; }
    }
}
