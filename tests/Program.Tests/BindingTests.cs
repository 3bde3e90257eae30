/*
 * Tests the UI bindings. One-way text bindings write into a TextMeshPro label directly, or through
 * a forwarder that copies the value to each of its targets. The two-way toggle, slider, dropdown
 * and input field bindings push values into their control but raise Changed only for edits made on
 * the control itself. Each test builds its components with Make and asserts on the control's state
 * after each call.
 */
using System.Collections.Generic;
using IF.Unity.UI;
using IF.Unity.UI.Binding.Scripts;
using IF.Unity.UI.Binding.Scripts.TwoWay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests
{
    public class BindingTests : EngineTest
    {
        [Fact]
        public void OneWayTextBindingsWriteLabelsAndForwarders()
        {
            var label = Make<TextMeshProUGUI>();
            label.Bind().Next("42 spans");
            Assert.Equal("42 spans", label.text);

            var other = Make<TextMeshProUGUI>();
            var forwarder = Make<TMP_TextForwarder>();
            forwarder.Targets = new List<TMP_Text> { label, other };
            // The forwarder copies one bound value to every text in Targets, so both labels end up
            // with the same string.
            forwarder.Bind().Next("both");
            Assert.Equal("both", label.text);
            Assert.Equal("both", other.text);
        }

        [Fact]
        public void TwoWayBindingsPushWithoutEchoAndRaiseUserEdits()
        {
            var toggle = Make<Toggle>();
            var binding = new ToggleTwoWayBinding();
            binding.Bind(toggle);
            var raised = new List<bool>();
            binding.Changed += raised.Add;

            // Next is a programmatic push: the toggle changes, but Changed stays silent, so a
            // source feeding the control never hears its own value echoed back.
            binding.Next(true);
            Assert.True(toggle.isOn);
            Assert.Empty(raised);
            // A direct set on the control counts as an edit and is raised exactly once, with the
            // new value false.
            toggle.isOn = false;
            Assert.Equal(new[] { false }, raised);

            var slider = Make<Slider>();
            slider.maxValue = 10f;
            var sliderBinding = new SliderTwoWayBinding();
            sliderBinding.Bind(slider);
            var values = new List<float>();
            sliderBinding.Changed += values.Add;
            sliderBinding.Next(4f);
            // Only the 7 set on the slider is raised; the 4 pushed through Next just before it is
            // not.
            slider.value = 7f;
            Assert.Equal(new[] { 7f }, values);

            // Once disposed, the binding no longer listens, so the later toggle change adds
            // nothing and raised keeps its one entry.
            binding.Dispose();
            toggle.isOn = true;
            Assert.Single(raised);
        }

        [Fact]
        public void DropdownAndInputFieldBindingsTrackTheControl()
        {
            var dropdown = Make<TMP_Dropdown>();
            dropdown.AddOptions(new List<string> { "Low", "High" });
            var choice = new DropdownTwoWayBinding();
            choice.Bind(dropdown);
            var picked = new List<int>();
            choice.Changed += picked.Add;
            // With two options the valid indices are 0 and 1, so pushing 5 leaves the dropdown at
            // 1, the last option.
            choice.Next(5);
            Assert.Equal(1, dropdown.value);
            dropdown.value = 0;
            Assert.Equal(new[] { 0 }, picked);

            var input = Make<TMP_InputField>();
            var text = new InputFieldTwoWayBinding();
            text.Bind(input);
            var typed = new List<string>();
            text.Changed += typed.Add;
            text.Next("pushed");
            Assert.Equal("pushed", input.text);
            // Only the text set while the field is active is reported; the earlier pushed value
            // never reaches typed.
            input.ActivateInputField();
            input.text = "typed";
            input.DeactivateInputField();
            Assert.Equal(new[] { "typed" }, typed);
        }
    }
}
