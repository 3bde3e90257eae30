/*
 * Binds a whole-number slider to the engine quality level in reverse order, so position 0 is the
 * highest level, and applies a change only after a short pause. Each slider move cancels any
 * pending apply coroutine and starts a new one, which raises OnApplying, waits, then sets the
 * level, updates the label and raises OnApplied.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;

namespace IF.Unity.UX.Scripts
{
    public class PlayerQualityControl : StrictMonoBehaviour
    {
        public UnityEvent OnApplying = new UnityEvent();
        public UnityEvent OnApplied = new UnityEvent();

        public TMP_Text CurrentQualityLabel;
        public Slider Slider;

        private Coroutine _qualityChangeCoroutine;

        protected override void Awake()
        {
            base.Awake();

            Slider.wholeNumbers = true;
            Slider.minValue = 0;
            Slider.maxValue = QualitySettings.names.Length - 1;
            // With 6 levels, current level 5 puts the slider at 0 and level 0 puts it at 5.
            Slider.value = NormalizeQuality(QualitySettings.GetQualityLevel());

            Slider.onValueChanged.Subscribe(level =>
            {
                if (_qualityChangeCoroutine != null)
                {
                    // Stopping the earlier coroutine restarts the wait, so rapid drags apply only
                    // the last value reached.
                    StopCoroutine(_qualityChangeCoroutine);
                    _qualityChangeCoroutine = null;
                }

                _qualityChangeCoroutine = StartCoroutine(ApplyQualityCoroutine(Convert.ToInt32(level)));
            }).DisposeWith(this);
        }

        private IEnumerator ApplyQualityCoroutine(int level)
        {
            OnApplying.Invoke();
            yield return WaitConstants.WaitOneHalfSecond;

            // The mapping is its own inverse, so it turns the slider position back into a level
            // index.
            int normalizedLevel = NormalizeQuality(level);
            if (normalizedLevel == QualitySettings.GetQualityLevel())
            {
                OnApplied.Invoke();
                yield break;
            }
            
            QualitySettings.SetQualityLevel(normalizedLevel);
            CurrentQualityLabel.text = QualitySettings.names[normalizedLevel];
            OnApplied.Invoke();

            _qualityChangeCoroutine = null;

            yield return null;
        }

        private int NormalizeQuality(int level)
        {
            // Mirrors the index around the last level: (level - (N-1)) * -1 equals N-1-level, so
            // with 6 levels 2 becomes 3.
            return (level - (QualitySettings.names.Length - 1)) * -1;
        }

        protected override void Start()
        {
            CurrentQualityLabel.text = QualitySettings.names[QualitySettings.GetQualityLevel()];
        }

        protected override void Update()
        {
        }
    }
}
