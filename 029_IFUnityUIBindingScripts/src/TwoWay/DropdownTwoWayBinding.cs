using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IF.Unity.UI.Binding.Scripts.TwoWay
{
    /// <summary>
    /// Two-way binding for an active TMP_Dropdown. Pushes a selected index out and raises
    /// the new index back in on user selection. The options list is pushed with
    /// <see cref="SetOptions"/>; the last pushed index is re-applied there, which covers the case
    /// where value is set before the options are populated.
    /// </summary>
    public class DropdownTwoWayBinding : TwoWayBinding<int, TMP_Dropdown>
    {
        private TMP_Dropdown _dropdown;
        private int _pushedIndex;

        public override TMP_Dropdown Target => _dropdown;

        public override void Bind(TMP_Dropdown element)
        {
            // Releases the old element before re-targeting so it no longer feeds Changed.
            Unsubscribe();
            _dropdown = element;
            if (_dropdown != null)
            {
                // onValueChanged reports the chosen index, which matches Raise(int) directly.
                _dropdown.onValueChanged.AddListener(Raise);
            }
        }

        /// <summary>
        /// Populate the dropdown's options. Suppressed from Changed -- this is a
        /// configuration write, not a user edit.
        /// </summary>
        public void SetOptions(List<string> labels)
        {
            // Ignored before Bind; options are not queued for a later element.
            if (_dropdown == null)
            {
                return;
            }

            // ClearOptions and AddOptions can change the value and fire onValueChanged, which must
            // not reach Changed.
            int index = _dropdown.options.Count > 0 ? _dropdown.value : _pushedIndex;
            WithoutEcho(() =>
            {
                _dropdown.ClearOptions();
                _dropdown.AddOptions(labels);
                _dropdown.value = index;
                _dropdown.RefreshShownValue();
            });
        }

        // Sets the displayed index and refreshes the shown value so it updates even when
        // SetOptions has not run yet (value may be set before options are populated).
        protected override void Push(int content)
        {
            if (_dropdown == null)
            {
                return;
            }

            // An index outside the options list is clamped by TMP_Dropdown rather than rejected.
            _pushedIndex = content;
            _dropdown.value = content;
            _dropdown.RefreshShownValue();
        }

        public override void Dispose()
        {
            Unsubscribe();
            base.Dispose();
        }

        /// <summary>
        /// Must run while _dropdown still points at the old element.
        /// </summary>
        private void Unsubscribe()
        {
            if (_dropdown != null)
            {
                _dropdown.onValueChanged.RemoveListener(Raise);
            }
        }
    }
}
