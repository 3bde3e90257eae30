/*
 * Visual block for a publisher span inside a facility, showing the span name, a stopwatch running
 * since the last Touch, an activity ambiance and a highlight indicator. Each frame, Update
 * refreshes the highlight and the stopwatch text. The active state and the name label are
 * recomputed only after Message has been replaced. Start reaches the span highlighter through
 * Parent and Parent's own Parent, so both must be assigned before the first frame.
 */
using System;
using System.Diagnostics;
using IF.APM.Dto.Adx.Data;
using TMPro;
using UnityEngine;
using Scenes.Grid.Scenes.Trace.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class PublisherBlockControl : MonoBehaviour
    {
        #region Private Members

        private bool _isActive;
        private bool _playedNewBlockSound;
        private readonly Stopwatch _stopWatch = new Stopwatch();
        private SpanHighlighterControl _traceHighlighterControl;

        #endregion

        #region Public Members

        [Range(1, 300)]
        public int MaxSecondsBeforeIdle = 5;

        public GameObject ActivityAmbiance;
        public GameObject HightlightIndicator;

        public TMP_Text ConsumableTypeValue;
        public TMP_Text StopWatchValue;

        #region Internal Dependencies

        [HideInInspector]
        public GenericFacilityControl Parent;

        #endregion

        #region Data Members

        /// <summary>
        /// Set when Message changes, and gates the state and label refresh in Update.
        /// </summary>
        private bool _invalidated;

        private Span _message;

        public Span Message
        {
            get => _message;
            set
            {
                // Reassigning the current message leaves the flag untouched.
                if (_message == value)
                    return;

                _message = value;

                _invalidated = true;
            }
        }

        #endregion

        #endregion

        #region Overrides of MonoBehaviour

        private void Start()
        {
            _traceHighlighterControl = Parent.Parent.TraceHighlighter.GetComponent<SpanHighlighterControl>();
            // The stopwatch starts here, so a block that was never touched reports the time since
            // Start.
            _stopWatch.Start();
        }

        private void Update()
        {
            // OnDestroy nulls Parent, and this check stops further updates once that happens.
            if (Parent == null)
                return;

            UpdateMaterial();
            UpdateHighlighting();
            UpdateStopWatchValueLabel();

            if (!_invalidated)
                return;

            UpdateState();
            UpdateConsumableTypeValueLabel();
        }

        private void UpdateState()
        {
            // The block is active while less than MaxSecondsBeforeIdle seconds have passed since
            // the last Touch, e.g. 3 s with the default 5 keeps the ambiance on.
            var isActive = _stopWatch.Elapsed < TimeSpan.FromSeconds(MaxSecondsBeforeIdle);

            // ActivityAmbiance is toggled only when the state flips.
            if (_isActive == isActive)
                return;

            _isActive = isActive;

            if (_isActive)
            {
                ActivityAmbiance.SetActive(true);
                return;
            }

            ActivityAmbiance.SetActive(false);
        }

        private void UpdateMaterial()
        {
        }

        private void UpdateHighlighting()
        {
            // Highlighting matches by span name, so every block whose span shares a highlighted
            // name lights up.
            if (Message is not null && _traceHighlighterControl.IsHighlighted(Message.SpanName))
            {
                HightlightIndicator.SetActive(true);
                return;
            }

            HightlightIndicator.SetActive(false);
        }

        private void UpdateConsumableTypeValueLabel()
        {
            if (Message is null)
                return;

            ConsumableTypeValue.text = GetConsumableTypeValue(Message.SpanName);
        }

        private void UpdateStopWatchValueLabel()
        {
            // Escaped custom TimeSpan format giving days.hours:minutes:seconds:hundredths, e.g. 1
            // min 5.25 s shows as 00.00:01:05:25.
            StopWatchValue.text = _stopWatch.Elapsed.ToString("dd\\.hh\\:mm\\:ss\\:ff");
        }

        private string GetConsumableTypeValue(string originalValue)
        {
            if (string.IsNullOrWhiteSpace(originalValue))
                return string.Empty;

            return originalValue;
        }

        #endregion
        
        public void Touch()
        {
            _stopWatch.Restart();
        }

        public void OnDestroy()
        {
            // Going through the Message setter also marks the block invalidated as the references
            // are released.
            Message = null;
            Parent = null;
            ConsumableTypeValue = null;
            StopWatchValue = null;
            _traceHighlighterControl = null;
        }


        #region Tooltip 

        public string GetSimpleToolTip()
        {
            if (Message == null)
                return string.Empty;
            
            return $"Publisher of {Message.SpanName}";
        }
        
        #endregion
    }
}
