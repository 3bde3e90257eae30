using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IF.Unity.UI.Binding.Scripts.TwoWay
{
    /// <summary>
    /// Two-way binding for an active TMP_InputField. Pushes text out and raises the
    /// completed text back in once editing ends (onEndEdit, not onValueChanged) so the
    /// value is not echoed on every keystroke.
    /// </summary>
    public class InputFieldTwoWayBinding : TwoWayBinding<string, TMP_InputField>
    {
        private TMP_InputField _input;

        public override TMP_InputField Target => _input;

        public override void Bind(TMP_InputField element)
        {
            Unsubscribe();
            _input = element;
            if (_input != null)
            {
                // onEndEdit fires once when editing ends, so Changed gets the final text, not
                // every keystroke.
                _input.onEndEdit.AddListener(Raise);
            }
        }

        protected override void Push(string content)
        {
            if (_input != null)
            {
                // Null is written as an empty string so the field never holds null.
                _input.text = content ?? string.Empty;
            }
        }

        public override void Dispose()
        {
            Unsubscribe();
            base.Dispose();
        }

        /// <summary>
        /// Must run while _input still points at the old element.
        /// </summary>
        private void Unsubscribe()
        {
            if (_input != null)
            {
                _input.onEndEdit.RemoveListener(Raise);
            }
        }
    }
}
