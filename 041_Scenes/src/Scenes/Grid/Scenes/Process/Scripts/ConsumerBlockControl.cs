/*
 * Drives one consumer block's display: labels for the span name and service name of its Message, a
 * timer showing time since the last Touch, an ambiance object shown while that time is under
 * MaxSecondsBeforeIdle, and an indicator mirroring the shared SpanHighlighterControl. Setting
 * Message to a different value marks the labels dirty, and Update rewrites them only then, while
 * timer, idle state and indicator are refreshed every frame. Parent must be assigned before Start,
 * which reaches the highlighter through Parent.Parent.
 */
using System;
using System.Diagnostics;
using Scenes.Grid.Scripts;
using TMPro;
using IF.Unity.Engine.Scripts;
using IF.APM.Dto.Adx.Data;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ConsumerBlockControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Started in Start and restarted by Touch; its elapsed time is both the idle measure and
        /// the shown timer.
        /// </summary>
        private readonly Stopwatch _stopWatch = new Stopwatch();

        public GameObject ActivityAmbiance;
        public GameObject HightlightIndicator;

        public TMP_Text ConsumableTypeValue;
        public TMP_Text ConsumerTypeValue;
        public TMP_Text StopWatchValue;

        /// <summary>
        /// The block counts as idle once this many seconds pass without a Touch; with 5, the
        /// ambiance turns off 5 seconds after the last Touch.
        /// </summary>
        [Range(1, 300)]
        public int MaxSecondsBeforeIdle = 5;

        /// <summary>
        /// Starts false, so the first UpdateState while under the limit switches the ambiance on.
        /// </summary>
        private bool _isActive;
        private bool _playedNewBlockSound;

        /// <summary>
        /// Assigned from code rather than the Inspector; Update does nothing while it is null.
        /// </summary>
        [HideInInspector]
        public GenericFacilityControl Parent;

        private SpanHighlighterControl _traceHighlighterControl;

        /// <summary>
        /// Set when Message changes and cleared once the labels have been rewritten.
        /// </summary>
        private bool _invalidated;
        private Span _message;
        public Span Message
        {
            get => _message;
            set
            {
                // Assigning the current value again does not mark the labels for rewriting.
                if (_message == value)
                {
                    return;
                }
                _message = value;
                _invalidated = true;
            }
        }

        protected override void Start()
        {
            // Parent and Parent.Parent must already be set at this point.
            _traceHighlighterControl = Parent.Parent.TraceHighlighter;
            _stopWatch.Start();
        }

        protected override void Update()
        {
            if (Parent == null)
            {
                return;
            }

            UpdateMaterial();
            UpdateHighlighting();
            UpdateStopWatchValueLabel();
            UpdateState();

            // Label text depends only on Message, so it is rewritten only after a change.
            if (!_invalidated)
            {
                return;
            }


            UpdateConsumerTypeValueLabel();
            UpdateConsumableTypeValueLabel();

            _invalidated = false;
        }

        private void UpdateState()
        {
            // Checked every frame, so the ambiance turns off by itself once no message has come
            // for MaxSecondsBeforeIdle.
            var isActive = _stopWatch.Elapsed < TimeSpan.FromSeconds(MaxSecondsBeforeIdle);
            // Acts only on a transition, so SetActive is not called every frame.
            if (_isActive == isActive)
            {
                return;
            }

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

        void UpdateHighlighting()
        {
            if (Message == null)
            {
                HightlightIndicator.SetActive(false);
                return;
            }

            // Highlighting is keyed by the span name, the same value shown in ConsumableTypeValue.
            if (_traceHighlighterControl.IsHighlighted(Message.SpanName))
            {
                HightlightIndicator.SetActive(true);
                return;
            }

            HightlightIndicator.SetActive(false);
        }

        void UpdateConsumerTypeValueLabel()
        {
            if (Message == null)
            {
                return;
            }

            ConsumerTypeValue.text = GetConsumerTypeValue(Message.ServiceName);
        }

        void UpdateConsumableTypeValueLabel()
        {
            if (Message == null)
            {
                return;
            }

            ConsumableTypeValue.text = GetConsumableTypeValue(Message.SpanName);
        }

        void UpdateStopWatchValueLabel()
        {
            // Format is days.hours:minutes:seconds:hundredths; 65.42 seconds shows as
            // 00.00:01:05:42.
            StopWatchValue.text = _stopWatch.Elapsed.ToString("dd\\.hh\\:mm\\:ss\\:ff");
        }

        /// <summary>
        /// Null, empty or whitespace-only input becomes an empty string; anything else passes
        /// through unchanged.
        /// </summary>
        private string GetConsumableTypeValue(string originalValue)
        {
            if (string.IsNullOrWhiteSpace(originalValue))
            {
                return string.Empty;
            }

            return originalValue;
        }

        private string GetConsumerTypeValue(string originalValue)
        {
            if (string.IsNullOrWhiteSpace(originalValue))
            {
                return string.Empty;
            }

            return originalValue;
        }

        /// <summary>
        /// Resets the idle timer; if the block had gone idle, the next UpdateState switches the
        /// ambiance back on.
        /// </summary>
        public void Touch()
        {
            _stopWatch.Restart();
        }

        protected override void OnDestroy()
        {
            Message = null;
            Parent = null;
            ConsumableTypeValue = null;
            ConsumerTypeValue = null;
            StopWatchValue = null;
            _traceHighlighterControl = null;
        }
    }
}
