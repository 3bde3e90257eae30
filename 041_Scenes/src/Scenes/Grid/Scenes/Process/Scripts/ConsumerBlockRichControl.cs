/*
 * Keeps a bounded window of recent spans for a consumer block and exposes the newest as Message.
 * AddMessage drops the oldest span once MaximumRecentMessageCount is reached and, for spans with
 * StatusCode 2, keeps exception messages in a separate queue bounded by MaximumRecentFailureCount.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    [RequireComponent(typeof(ConsumerBlockToolTipProvider))]
    public class ConsumerBlockRichControl : StrictMonoBehaviour
    {
        public int MaximumRecentMessageCount = 10;
        public int MaximumRecentFailureCount = 5;

        [HideInInspector]
        public GenericFacilityControl Parent;

        private ConcurrentQueue<Span> _messages = new ConcurrentQueue<Span>();
        private ConcurrentQueue<string> _recentFailures = new ConcurrentQueue<string>();

        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5);

        /// <summary>
        /// Recomputed on each read: the latest StartTime wins, ties go to the higher StatusCode,
        /// and an empty queue gives null.
        /// </summary>
        public Span Message =>
            _messages
                .OrderByDescending(m => m.StartTime)
                .ThenByDescending(m => m.StatusCode)
                .FirstOrDefault();

        public void AddMessage(Span message)
        {
            // One dequeue per add keeps the queue at the limit; with 10, the 11th add drops the
            // first span.
            if (_messages.Count >= MaximumRecentMessageCount)
            {
                _messages.TryDequeue(out var _);
            }

            _messages.Enqueue(message);

            if (message.StatusCode == 2)
            {
                if (_recentFailures.Count >= MaximumRecentFailureCount)
                {
                    _recentFailures.TryDequeue(out var _);
                }

                // Only an event named "exception" whose attributes hold "exception.message" adds a
                // failure entry; a null attribute value is stored as "Unknown error".
                var exceptionEvent = message.Events?.FirstOrDefault(e => e.Name == "exception");
                if (exceptionEvent?.Attributes?.TryGetValue("exception.message", out var value) == true)
                {
                    _recentFailures.Enqueue(value?.ToString() ?? "Unknown error");
                }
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
