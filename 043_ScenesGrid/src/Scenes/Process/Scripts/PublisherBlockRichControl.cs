/*
 * Keeps a bounded window of recent spans for one publisher, plus a bounded queue of recent failure
 * texts. Message picks the newest span from the window. The tooltip provider, which is required on
 * the same object, reads Message to build its tooltips.
 */
using System.Collections.Concurrent;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.UI.Tooltip.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    [RequireComponent(typeof(PublisherFacilityToolTipProvider))]
    public class PublisherBlockRichControl : MonoBehaviour
    {
        public int MaximumRecentMessageCount = 10;
        public int MaximumRecentFailureCount = 5;
        
        private ConcurrentQueue<Span> _messages = new ConcurrentQueue<Span>();
        private ConcurrentQueue<string> _recentFailures = new ConcurrentQueue<string>();
        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5.0f);
        
        private string _instanceSuccessRateSnapshotName;
        private string _overallSuccessRateSnapshotName;
        private string _instanceThroughputSnapshotName;
        private string _overallThroughputSnapshotName;

        [HideInInspector]
        public GenericFacilityControl Parent;

        /// <summary>
        /// Sorts the whole queue on every read and returns null when it is empty. Spans with equal
        /// StartTime are ordered by higher StatusCode first.
        /// </summary>
        public Span Message => _messages
            .OrderByDescending(m => m.StartTime)
            .ThenByDescending(m => m.StatusCode)
            .FirstOrDefault();

        private void Update()
        {

        }
        
        public void AddMessage(Span message)
        {
            // The oldest span is dropped before the new one is added. With a limit of 10, the 11th
            // message evicts the first.
            if(_messages.Count >= MaximumRecentMessageCount)
            {
                _messages.TryDequeue(out _);
            }
            
            _messages.Enqueue(message);
            
            // Only spans with StatusCode 2 go on to the failure queue.
            if(message.StatusCode != 2) return;
            
            // A slot is freed here even when no exception message is found below, so the failure
            // queue can shrink.
            if(_recentFailures.Count >= MaximumRecentFailureCount)
            {
                _recentFailures.TryDequeue(out _);
            }

            var errorEvent = message.FirstExceptionEvent();
            if (errorEvent?.Attributes != null
                && errorEvent.Attributes.TryGetValue("exception.message", out var exceptionMessage))
            {
                // An attribute that is present but null is recorded as "Unknown error".
                _recentFailures.Enqueue(exceptionMessage?.ToString() ?? "Unknown error");
            }
        }

        public void OnDestroy()
        {
            _messages = null;
            _recentFailures = null;
            Parent = null;
        }
    }
}
