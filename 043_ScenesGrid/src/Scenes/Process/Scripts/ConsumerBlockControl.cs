/*
 * Drives the display of one consumer block from its current span. Each frame it refreshes the
 * highlight indicator, the stopwatch label and the activity ambiance. The consumer and consumable
 * labels are rewritten only on the frame after Message changes, through the invalidation flag set
 * by the setter. The stopwatch runs from Start and is restarted by Touch, and its elapsed time
 * measured against MaxSecondsBeforeIdle decides whether the ambiance shows.
 */
using System;
using System.Diagnostics;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ConsumerBlockControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        public GameObject ActivityAmbiance;
        public GameObject HightlightIndicator;
        public TMP_Text ConsumableTypeValue;
        public TMP_Text ConsumerTypeValue;
        public TMP_Text StopWatchValue;

        [HideInInspector]
        public GenericFacilityControl Parent;

        bool _isActive;
        bool _invalidated;
        bool _playedNewBlockSound;

        Span _message;
        readonly Stopwatch _stopWatch = new Stopwatch();

        global::Scenes.Grid.Scenes.Trace.Scripts.SpanHighlighterControl _traceHighlighterControl;

        [Range(1, 300)]
        public int MaxSecondsBeforeIdle = 5;
        public Span Message
        {
            get => _message;
            set
            {
                // Assigning the same span again does not invalidate, so the labels are not
                // rewritten.
                if (_message == value)
                    return;

                _message = value;
                _invalidated = true;
            }
        }

        protected override void Start()
        {
            // Parent and its own Parent must be set before Start, because the highlighter is read
            // here once and cached.
            _traceHighlighterControl = Parent.Parent.TraceHighlighter;
            _stopWatch.Start();
        }

        public new void Update()
        {
            // Nothing runs until Parent is assigned, so a pending invalidation waits until then.
            if (Parent == null)
                return;

            UpdateMaterial();
            UpdateHighlighting();
            UpdateStopWatchValueLabel();
            UpdateState();

            // Labels are refreshed only after Message changes, while the stopwatch label and the
            // active state update every frame.
            if (!_invalidated)
                return;


            UpdateConsumerTypeValueLabel();
            UpdateConsumableTypeValueLabel();

            _invalidated = false;
        }

        void UpdateState()
        {
            // True while less than MaxSecondsBeforeIdle has passed since Start or the last Touch:
            // with a value of 5, 3 s elapsed shows the ambiance and 6 s hides it.
            var wasIdle = _stopWatch.Elapsed < TimeSpan.FromSeconds(MaxSecondsBeforeIdle);

            // _isActive starts false, and the ambiance is switched only when the state flips, not
            // on every frame.
            if (_isActive == wasIdle)
                return;

            _isActive = wasIdle;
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
            // The span's SpanName is checked against the highlighter's keys.
            if (Message != null && _traceHighlighterControl.IsHighlighted(Message.SpanName))
            {
                HightlightIndicator.SetActive(true);
            }
            else
            {
                HightlightIndicator.SetActive(false);
            }
        }
        void UpdateConsumerTypeValueLabel()
        {
            if (Message == null)
                return;

            ConsumerTypeValue.text = GetConsumerTypeValue(Message.ServiceName);
        }

        void UpdateConsumableTypeValueLabel()
        {
            if (Message == null)
                return;

            ConsumableTypeValue.text = GetConsumableTypeValue(Message.SpanName);
        }

        void UpdateStopWatchValueLabel()
        {
            // The format is days.hours:minutes:seconds:hundredths, so 65.5 s shows as
            // 00.00:01:05:50.
            StopWatchValue.text = _stopWatch.Elapsed.ToString(@"dd\.hh\:mm\:ss\:ff");
        }

        string GetConsumableTypeValue(string originalValue)
        {
            // Null or whitespace-only names show as an empty label.
            if (string.IsNullOrWhiteSpace(originalValue))
                return string.Empty;

            return originalValue;
        }

        string GetConsumerTypeValue(string originalValue)
        {
            if (string.IsNullOrWhiteSpace(originalValue))
                return string.Empty;

            return originalValue;
        }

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
