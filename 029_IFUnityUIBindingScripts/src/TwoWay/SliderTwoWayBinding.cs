using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IF.Unity.UI.Binding.Scripts.TwoWay
{
    /// <summary>
    /// Two-way binding for an active UI Slider. Pushes a value out and raises the user's
    /// continuous drag back in. The range is configured via <see cref="SetRange"/>, which
    /// runs suppressed from Changed -- a configuration write, not a user edit.
    /// </summary>
    public class SliderTwoWayBinding : TwoWayBinding<float, Slider>
    {
        private Slider _slider;

        public override Slider Target => _slider;

        public override void Bind(Slider element)
        {
            Unsubscribe();
            _slider = element;
            if (_slider != null)
            {
                // onValueChanged fires on every drag step, so Changed is raised continuously while
                // the user drags.
                _slider.onValueChanged.AddListener(Raise);
            }
        }

        /// <summary>
        /// Configure the slider's range. Suppressed from Changed: setting min/max can
        /// re-evaluate the value and emit onValueChanged with no user involved.
        /// </summary>
        public void SetRange(float minimum, float maximum, bool wholeNumbers)
        {
            if (_slider == null)
            {
                return;
            }

            WithoutEcho(() =>
            {
                // Order matters: the current value is clamped to each bound as it is set, and
                // turning on wholeNumbers rounds it, each possibly firing onValueChanged.
                _slider.minValue = minimum;
                _slider.maxValue = maximum;
                _slider.wholeNumbers = wholeNumbers;
            });
        }

        protected override void Push(float content)
        {
            if (_slider != null)
            {
                // Values outside the configured range are clamped by the slider.
                _slider.value = content;
            }
        }

        public override void Dispose()
        {
            Unsubscribe();
            base.Dispose();
        }

        /// <summary>
        /// Must run while _slider still points at the old element.
        /// </summary>
        private void Unsubscribe()
        {
            if (_slider != null)
            {
                _slider.onValueChanged.RemoveListener(Raise);
            }
        }
    }
}
