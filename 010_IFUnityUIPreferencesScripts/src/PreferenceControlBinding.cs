/*
 * Binds one preferences row to one preference. Bind fills the label, description and badge, then
 * picks the two-way control binding that matches the descriptor's control kind. It also stores a
 * _show delegate that pushes the stored value into that control. Edits from the control go through
 * Write, which asks the accessor to validate and store the value, saves only when the edit is
 * accepted, and then calls Show so the control and value label reflect what the accessor reads
 * back. Calling Bind again, or destroying the object, disposes the earlier control bindings first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.Binding.Scripts.TwoWay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IF.Unity.UI.Preferences.Scripts
{
    /// <summary>
    /// One row of the preferences window, a prefab per control kind: the label, the description and the control,
    /// kept in step with the preference both ways. Every edit goes through the accessor's validated write and is
    /// saved; a refused edit puts the control back to the stored value.
    /// </summary>
    public class PreferenceControlBinding : MonoBehaviour
    {
        [Tooltip("The kind of preference this prefab draws.")]
        public PreferenceControlKind Kind;

        public TMP_Text Label;

        [Tooltip("Optional.")]
        public TMP_Text Description;

        [Tooltip("Optional. Shows a slider's value, in the descriptor's ValueFormat where it gives one.")]
        public TMP_Text ValueLabel;

        [Tooltip("Optional. Shown for a preference that is saved but not yet acted on.")]
        public GameObject ComingSoonBadge;

        [Header("The control for this kind")]
        public Toggle Toggle;
        public Slider Slider;
        public TMP_Dropdown Dropdown;
        public TMP_InputField InputField;

        /// <summary>
        /// Every two-way binding created by Track; Unbind disposes them so a rebound or destroyed
        /// row stops hearing its old control's events.
        /// </summary>
        private readonly List<IDisposable> _bindings = new List<IDisposable>();
        private PreferenceDescriptor _descriptor;
        private PreferencesConfiguration _configuration;
        private PreferenceValueAccessor _accessor;
        private Action _save;
        private Action _show;
        /// <summary>
        /// Dropdown entries in display order, so a dropdown index maps straight to an option value;
        /// stays empty unless the row is a dropdown.
        /// </summary>
        private IReadOnlyList<PreferenceOption> _options = Array.Empty<PreferenceOption>();

        public void Bind(PreferenceDescriptor descriptor, PreferencesConfiguration configuration, PreferenceValueAccessor accessor, Action save)
        {
            // Clears the previous binding first, so a row bound again does not keep writing
            // through the controls of its earlier binding.
            Unbind();
            _descriptor = descriptor;
            _configuration = configuration;
            _accessor = accessor;
            _save = save;

            if (Label != null) Label.text = descriptor.Label;
            if (Description != null) Description.text = descriptor.Description;
            if (ComingSoonBadge != null) ComingSoonBadge.SetActive(descriptor.ComingSoon);

            switch (descriptor.ControlKind)
            {
                // The switch reads the descriptor's ControlKind, not this prefab's Kind field; the
                // when clauses send a kind whose control field is empty to the default branch.
                case PreferenceControlKind.Toggle when Toggle != null:
                    var toggle = Track(new ToggleTwoWayBinding());
                    toggle.Bind(Toggle);
                    toggle.Changed += v => Write(v);
                    // A missing or non-bool stored value shows as off.
                    _show = () => toggle.Next(Read() is bool b && b);
                    break;
                case PreferenceControlKind.Slider when Slider != null:
                case PreferenceControlKind.Stepper when Slider != null:
                    var slider = Track(new SliderTwoWayBinding());
                    slider.Bind(Slider);
                    // Without bounds in the descriptor the range falls back to 0 to 1.
                    slider.SetRange((float)(descriptor.Minimum ?? 0), (float)(descriptor.Maximum ?? 1), descriptor.ValueType == typeof(int));
                    slider.Changed += v => Write(v);
                    // A null stored value shows as 0; the invariant culture makes a stored string
                    // such as "0.5" convert the same way under every locale.
                    _show = () => slider.Next(Convert.ToSingle(Read() ?? 0f, CultureInfo.InvariantCulture));
                    break;
                case PreferenceControlKind.Dropdown when Dropdown != null:
                    var dropdown = Track(new DropdownTwoWayBinding());
                    dropdown.Bind(Dropdown);
                    _options = descriptor.GetOptions();
                    dropdown.SetOptions(_options.Select(o => o.Label).ToList());
                    // Indices outside the option list, such as -1 for no selection, are ignored
                    // rather than written.
                    dropdown.Changed += i => { if (i >= 0 && i < _options.Count) Write(_options[i].Value); };
                    // A stored value that matches no option shows the first entry, as IndexOf
                    // returns 0.
                    _show = () => dropdown.Next(IndexOf(Read()));
                    break;
                case PreferenceControlKind.Text when InputField != null:
                    var input = Track(new InputFieldTwoWayBinding());
                    input.Bind(InputField);
                    input.Changed += v => Write(v);
                    _show = () => input.Next(Read()?.ToString());
                    break;
                default:
                    // Returning here skips both the interactivity setup and Show, and leaves _show
                    // null.
                    Debug.LogWarning($"[{nameof(PreferenceControlBinding)}] {name} has no control for '{descriptor.Key}' ({descriptor.ControlKind}).");
                    return;
            }

            // A coming-soon preference is displayed, but its controls are made non-interactive so
            // it cannot be edited.
            foreach (var control in new Selectable[] { Toggle, Slider, Dropdown, InputField })
                if (control != null) control.interactable = !descriptor.ComingSoon;
            Show();
        }

        /// <summary>
        /// Returns its argument, so creating a binding and registering it for disposal happen in
        /// one expression.
        /// </summary>
        private T Track<T>(T binding) where T : IDisposable
        {
            _bindings.Add(binding);
            return binding;
        }

        private object Read() => _accessor.Read(_descriptor, _configuration);

        private void Write(object proposed)
        {
            // On refusal the reason is logged and nothing is saved; on acceptance the save
            // callback persists the change.
            var result = _accessor.Write(_descriptor, _configuration, proposed);
            if (!result.Accepted)
                Debug.LogWarning($"[{nameof(PreferenceControlBinding)}] {result.Reason}");
            else
                _save?.Invoke();
            // A refused or clamped edit shows what is stored, not what was asked for.
            Show();
        }

        /// <summary>
        /// Pushes the stored value into the control, then formats the value label; for example, a
        /// float 0.5 with ValueFormat "F2" shows "0.50".
        /// </summary>
        private void Show()
        {
            _show?.Invoke();
            if (ValueLabel == null) return;
            var value = Read();
            // A null ValueFormat gives the type's general format; non-formattable values use
            // ToString, and null shows as an empty label.
            ValueLabel.text = value is IFormattable f ? f.ToString(_descriptor.ValueFormat, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        }

        /// <summary>
        /// Matches by Equals first, then by case-insensitive text, so a stored string "low" finds
        /// an option whose value is an enum Low; the first match wins.
        /// </summary>
        private int IndexOf(object value)
        {
            for (var i = 0; i < _options.Count; i++)
                if (Equals(_options[i].Value, value) || string.Equals(_options[i].Value?.ToString(), value?.ToString(), StringComparison.OrdinalIgnoreCase))
                    return i;
            return 0;
        }

        private void Unbind()
        {
            foreach (var binding in _bindings) binding.Dispose();
            _bindings.Clear();
            // Dropping _show stops Show from pushing values into controls that are no longer
            // bound.
            _show = null;
        }

        private void OnDestroy() => Unbind();
    }
}
