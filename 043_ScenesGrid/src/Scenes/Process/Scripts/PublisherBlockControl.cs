/*
 * Drives one publisher block in the grid. Every frame it turns a highlight indicator on or off,
 * depending on whether the shared span highlighter marks the current span's name, and it writes
 * the time elapsed since the last Touch to a label. Assigning a different Span to Message sets the
 * invalidated flag. From then on, each frame also recomputes active versus idle from the stopwatch
 * and rewrites the consumable type label. Parent must be assigned before Start runs.
 */
using System;
using System.Diagnostics;
using IF.APM.Dto.Adx.Data;
using Scenes.Grid.Scenes.Trace.Scripts;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class PublisherBlockControl : MonoBehaviour
    {
        public GameObject ActivityAmbiance;
        public GameObject HightlightIndicator;
        
        public TMP_Text ConsumableTypeValue;
        public TMP_Text StopWatchValue;

        [HideInInspector]
        public GenericFacilityControl Parent;
        private SpanHighlighterControl _traceHighlighterControl;

        /// <summary>
        /// Seconds since the last Touch before the block counts as idle. With 5, elapsed 4.9 s is
        /// active and 5.0 s is idle.
        /// </summary>
        [Range(1, 300)]
        public int MaxSecondsBeforeIdle = 5;
        
        private readonly Stopwatch _stopWatch = new Stopwatch();
        private bool _isActive;
        private bool _playedNewBlockSound;
        private bool _invalidated;

        private Span _message;
        public Span Message
        {
            get => _message;
            set
            {
                // Assigning the same instance again does not invalidate, so repeated sets of one
                // span cost nothing.
                if (ReferenceEquals(_message, value)) return;
                _message = value;
                _invalidated = true;
            }
        }
        
        private void Start()
        {
            // The highlighter is reached through Parent.Parent, so a Parent left unassigned throws
            // here. The stopwatch starts at creation, so elapsed time counts from then until the
            // first Touch.
            _traceHighlighterControl = Parent.Parent.TraceHighlighter.GetComponent<SpanHighlighterControl>();
            _stopWatch.Start();
        }

        private void Update()
        {
            // Parent is null before assignment and after OnDestroy, and in both cases the whole
            // frame is skipped.
            if (Parent == null) return;
            
            UpdateMaterial();
            UpdateHighlighting();
            UpdateStopWatchValueLabel();
            
            // The active state and the type label refresh only after Message has been given a new
            // span.
            if (!_invalidated) return;
            
            UpdateState();
            UpdateConsumableTypeValueLabel();
        }

        private void UpdateState()
        {
            var isActive = _stopWatch.Elapsed < TimeSpan.FromSeconds(MaxSecondsBeforeIdle);
            // Comparing with the stored flag means SetActive is called only when the block crosses
            // the idle threshold.
            if (_isActive == isActive) return;
            _isActive = isActive;

            if (_isActive)
            {
                ActivityAmbiance.SetActive(true);
            }
            else
            {
                ActivityAmbiance.SetActive(false);
            }
        }

        private void UpdateMaterial()
        {
        }

        private void UpdateHighlighting()
        {
            // A null Message hides the indicator. Otherwise the span's name decides the
            // indicator's state.
            if (Message != null && _traceHighlighterControl.IsHighlighted(Message.SpanName))
            {
                HightlightIndicator.SetActive(true);
            }
            else
            {
                HightlightIndicator.SetActive(false);
            }
        }

        private void UpdateConsumableTypeValueLabel()
        {
            if (Message == null)
            {
                return;
            }

            ConsumableTypeValue.text = GetConsumableTypeValue(Message.SpanName);
        }

        private void UpdateStopWatchValueLabel()
        { 
            // Format is days.hours:minutes:seconds:hundredths. For example, 1 min 5.25 s shows as
            // "00.00:01:05:25".
            StopWatchValue.text = _stopWatch.Elapsed.ToString(@"dd\.hh\:mm\:ss\:ff");
        }

        private string GetConsumableTypeValue(string originalValue)
        {
            if (string.IsNullOrWhiteSpace(originalValue))
            {
                return string.Empty;
            }
            
            return originalValue;
        }
        
        /// <summary>
        /// Restarting resets both the idle timer and the label to zero.
        /// </summary>
        public void Touch()
        {
            _stopWatch.Restart();
        }

        public void OnDestroy()
        {
            // Set through the property, so this also marks the block invalidated.
            Message = null;
            Parent = null;
            ConsumableTypeValue = null;
            StopWatchValue = null;
            _traceHighlighterControl = null;
        }
        
        /// <summary>
        /// Returns an empty string when no span has been assigned.
        /// </summary>
        public string GetSimpleToolTip()
        {
            if (Message == null) return string.Empty;
            
            return "Publisher of " + Message.SpanName;
        }
    }
}
