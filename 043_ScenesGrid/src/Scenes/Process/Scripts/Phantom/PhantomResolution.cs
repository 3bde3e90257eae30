using System;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Engine.Scripts;
using Microsoft.Extensions.Logging;

namespace Scenes.Grid.Scenes.Process.Scripts.Phantom
{
    /// <summary>
    /// One verdict the detector landed off the captured bus: the queue it is keyed under
    /// (`QueueKey`), the node whose call resolved it (`ResolvedAs`) and the span it
    /// resolved on.
    /// </summary>
    public sealed class PhantomResolution
    {
        public PhantomResolution(
            string queueKey,
            string resolvedAs,
            string consumingService,
            DateTimeOffset spanTime,
            bool isReplay,
            object source = null)
        {
            // Kept as object; ResolveFindings reads it as a Span and passes null when it is not
            // one.
            Source = source;
            QueueKey = queueKey;
            ResolvedAs = resolvedAs;
            ConsumingService = consumingService;
            SpanTime = spanTime;
            IsReplay = isReplay;
        }

        /// The queue key the finding is keyed under.
        public string QueueKey { get; }

        /// NodeId of the service whose call resolved the queue.
        public string ResolvedAs { get; }

        /// Service name of the queue's consumer, as the bus carries it; may be null.
        public string ConsumingService { get; }

        public DateTimeOffset SpanTime { get; }
        public bool IsReplay { get; }

        /// <summary>
        /// The span the resolution came off, when there is one.
        /// </summary>
        public object Source { get; }

        /// <summary>
        /// Log values are quoted so empty or spaced names stay visible in a log line.
        /// </summary>
        public string LogQueueKey => Quoted(QueueKey);

        public string LogResolvedAs => Quoted(ResolvedAs);
        public string LogConsumingService => Quoted(ConsumingService);

        /// <summary>One info line: the queue's name, who it resolves as and where.</summary>
        public void WriteTo(ILogger logger)
        {
            logger.LogInformation(
                "[PhantomDetector] Queue finding resolved: queue {Queue}, consumer {Service} (node {Node}), span at {SpanTime:o}, replay {Replay}.",
                LogQueueKey, LogConsumingService, LogResolvedAs, SpanTime, IsReplay);
        }

        // Quotes by hand, with inner double quotes turned into single ones.
        private static string Quoted(string value)
            => value == null ? RichTextSafe.LogValue(null)
                : "\"" + RichTextSafe.LogValue(value).Replace('"', '\'') + "\"";
    }
}
