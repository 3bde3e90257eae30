using IF.Unity.Engine.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Shows a progression slider's current and max values in labels.
    /// </summary>
    public class ExperienceStateControl : StrictMonoBehaviour
    {
        [Header("ExperienceBar")] [Tooltip("Slider representing the progression value.")] public Slider ExperienceBar;

        [Header("Labels")] [Tooltip("Text showing the current slider value.")] public TMP_Text CurrentValueLabel;
        [Tooltip("Text showing the slider max value.")] public TMP_Text MaxValueLabel;
        [Header("Format")] [Tooltip("Format string for labels (e.g. \"{0:0}\" or \"{0:P0}\").")]
        public string Format = "{0}";

        protected override void OnEnable()
        {
            base.OnEnable();

            if (ExperienceBar != null)
            {
                ExperienceBar.onValueChanged.AddListener(OnValueChanged);
                // The listener fires only on later changes, so the labels are filled once here.
                UpdateLabels(ExperienceBar.value, ExperienceBar.maxValue);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (ExperienceBar != null) ExperienceBar.onValueChanged.RemoveListener(OnValueChanged);
        }

        private void OnValueChanged(float value)
        {
            if (ExperienceBar != null)
            {
                // Max is read at change time, so a change to maxValue alone does not refresh the
                // labels.
                UpdateLabels(value, ExperienceBar.maxValue);
            }
        }

        private void UpdateLabels(float current, float max)
        {
            // Both labels share Format, and a malformed Format makes string.Format throw.
            if (CurrentValueLabel != null) CurrentValueLabel.text = string.Format(Format, current);
            if (MaxValueLabel != null) MaxValueLabel.text = string.Format(Format, max);
        }
    }
}
