/*
 * Keeps a rolling window of recent spans for one publisher block and a shorter queue of failure
 * messages taken from failed spans, and exposes the newest span through Message for the tooltip
 * provider. AddMessage trims each queue by one before adding to it, so a queue stays at its limit
 * once full.
 */
using Scenes.Grid.Scripts;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;
using IF.Unity.Threading.Reactive;
using UnityEngine;
using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine.Pool;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    [RequireComponent(typeof(PublisherFacilityToolTipProvider))]
    public class PublisherBlockRichControl : MonoBehaviour
    {
        [HideInInspector]
        public GenericFacilityControl Parent;

        /// <summary>
        /// With the default of 10 and ten spans already stored, the eleventh AddMessage drops the
        /// oldest span before enqueueing the new one.
        /// </summary>
        public int MaximumRecentMessageCount = 10;
        public int MaximumRecentFailureCount = 5;
        private ConcurrentQueue<Span> _messages = new ConcurrentQueue<Span>();
        private ConcurrentQueue<string> _recentFailures = new ConcurrentQueue<string>();
        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5);
        
        private string _instanceSuccessRateSnapshotName;
        private string _overallSuccessRateSnapshotName;
        private string _instanceThroughputSnapshotName;
        private string _overallThroughputSnapshotName;

        public Span Message
        {
            // Sorts the whole queue on every read: newest StartTime wins, and a tie goes to the
            // higher StatusCode, so of two spans with equal start times and codes 1 and 2, code 2
            // is returned. An empty queue yields null, which the tooltip checks for.
            get { return _messages.OrderByDescending(m => m.StartTime).ThenByDescending(m => m.StatusCode).FirstOrDefault(); }
        }

        private void Update()
        {
        }

        public void AddMessage(Span message)
        {
            // Trim Messages first
            if (_messages.Count >= MaximumRecentMessageCount)
            {
                // Only one item is removed per call, so lowering the limit at runtime shrinks the
                // queue one span at a time.
                _messages.TryDequeue(out var _);
            }

            _messages.Enqueue(message);

            // If not an error, return
            if (message.StatusCode != 2)
            {
                return;
            }

            if (_recentFailures.Count >= MaximumRecentFailureCount)
            {
                // The trim happens before the exception lookup, so a failed span without an
                // exception message still pushes out the oldest failure.
                _recentFailures.TryDequeue(out _);
            }

            var exceptionEvent = message.Events?.FirstOrDefault(e => e.Name == "exception");
            if (exceptionEvent != null && exceptionEvent.Attributes != null && exceptionEvent.Attributes.TryGetValue("exception.message", out var errorMessage))
            {
                // A present but null exception.message value is stored as "Unknown error".
                _recentFailures.Enqueue(errorMessage?.ToString() ?? "Unknown error");
            }
        }

        public void OnDestroy()
        {
            // After this, AddMessage and Message would hit null queues, so neither may be called
            // on a destroyed control.
            _messages = null;
            _recentFailures = null;
            Parent = null;
        }
    }
}
