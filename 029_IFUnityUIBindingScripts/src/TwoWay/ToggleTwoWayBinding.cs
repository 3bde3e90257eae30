using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IF.Unity.UI.Binding.Scripts.TwoWay
{
    /// <summary>
    /// Two-way binding for an active Toggle. Pushes a state out and raises the user's
    /// toggle back in; the pushed state is suppressed from the way back (IsPushing via Push).
    /// </summary>
    public class ToggleTwoWayBinding : TwoWayBinding<bool, Toggle>
    {
        private Toggle _toggle;

        public override Toggle Target => _toggle;

        public override void Bind(Toggle element)
        {
            Unsubscribe();
            _toggle = element;
            if (_toggle != null)
            {
                _toggle.onValueChanged.AddListener(Raise);
            }
        }

        protected override void Push(bool content)
        {
            if (_toggle != null)
            {
                // Setting isOn fires onValueChanged only when the state actually changes; that
                // event is suppressed here by IsPushing.
                _toggle.isOn = content;
            }
        }

        public override void Dispose()
        {
            Unsubscribe();
            base.Dispose();
        }

        /// <summary>
        /// Must run while _toggle still points at the old element.
        /// </summary>
        private void Unsubscribe()
        {
            if (_toggle != null)
            {
                _toggle.onValueChanged.RemoveListener(Raise);
            }
        }
    }
}
