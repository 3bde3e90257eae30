/*
 * Keeps the consumer's recent spans, and the exception messages of recent failed ones, in two
 * queues. Each queue is capped by its own inspector count. The tooltip provider reads Message from
 * here.
 */
using System.Collections.Concurrent;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    [RequireComponent(typeof(ConsumerBlockToolTipProvider))]
    public class ConsumerBlockRichControl : StrictMonoBehaviour
    {
        public int MaximumRecentMessageCount = 10;
        ConcurrentQueue<Span> _messages = new ConcurrentQueue<Span>();
        public int MaximumRecentFailureCount = 5;

        ConcurrentQueue<string> _recentFailures = new ConcurrentQueue<string>();

        readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5);

        [HideInInspector]
        public GenericFacilityControl Parent;

        public Span Message
        {
            // The spans are sorted again on every read: the newest StartTime wins, and on a tie
            // the higher StatusCode wins, so a status-2 span beats a status-1 one. The result is
            // null when the queue is empty.
            get => _messages
                .OrderByDescending(m => m.StartTime)
                .ThenByDescending(m => m.StatusCode)
                .FirstOrDefault();
        }

        public void AddMessage(Span message)
        {
            if (_messages.Count >= MaximumRecentMessageCount)
            {
                _messages.TryDequeue(out _);
            }

            _messages.Enqueue(message);

            if (message.StatusCode != 2)
                return;

            // The oldest failure is dropped when the queue is full, even if this span has no
            // exception message to add.
            if (_recentFailures.Count >= MaximumRecentFailureCount)
            {
                _recentFailures.TryDequeue(out _);
            }

            if (message.FirstExceptionEvent() is {Attributes:not null} exceptionMessageEvent &&
                exceptionMessageEvent.Attributes.TryGetValue("exception.message", out var exceptionMessage))
            {
                // A null exception.message value is stored as "Unknown error".
                _recentFailures.Enqueue(exceptionMessage?.ToString() ?? "Unknown error");
            }
        }

        protected override void OnDestroy()
        {
            _messages = null;
            _recentFailures = null;
            Parent = null;
        }
    }
}
