/*
 * Switches the screen between borderless full-screen window and windowed mode from a whole-number
 * slider whose positions follow the enumeration order of the mode table. On each slider change it
 * raises OnApplying and resolves the position to a mode. If that mode is already active it raises
 * OnApplied at once; otherwise it switches the screen, updates the label and then raises
 * OnApplied. Start shows the label for the mode active when the control appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;

namespace IF.Unity.UX.Scripts
{
    public class PlayerWindowModeControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Keys are the selectable modes and values the label text; the slider range and every
        /// position lookup come from this table, so adding an entry adds a slider position.
        /// </summary>
        public readonly Dictionary<FullScreenMode, string> _modes = new Dictionary<FullScreenMode, string>
        {
            { FullScreenMode.FullScreenWindow, "Full Screen" },
            { FullScreenMode.Windowed, "Windowed" }
        };

        public TMP_Text CurrentModeLabel;
        public Slider Slider;

        public UnityEvent OnApplying = new UnityEvent();
        public UnityEvent OnApplied = new UnityEvent();

        protected override void Awake()
        {
            base.Awake();

            Slider.wholeNumbers = true;
            Slider.minValue = 0;
            Slider.maxValue = _modes.Count - 1;
            Slider.value = NormalizeQuality(Screen.fullScreenMode);

            Slider.onValueChanged.Subscribe(level =>
            {
                OnApplying.Invoke();

                int currentIndex = 0;
                // Stays full-screen window when the position matches no entry.
                FullScreenMode newMode = FullScreenMode.FullScreenWindow;

                foreach (KeyValuePair<FullScreenMode, string> mode in _modes)
                {
                    if (currentIndex == Convert.ToInt32(level))
                    {
                        newMode = mode.Key;
                        break;
                    }

                    currentIndex++;
                }

                if (newMode == Screen.fullScreenMode)
                {
                    OnApplied.Invoke();
                    return;
                }

                switch (newMode)
                {
                    case FullScreenMode.Windowed:
                        // Windowed is reached by clearing the full-screen flag rather than by
                        // assigning the mode.
                        Screen.fullScreen = false;
                        break;
                    
                    default:
                        Screen.fullScreen = true;
                        Screen.fullScreenMode = newMode;
                        break;
                }

                CurrentModeLabel.text = _modes.Where(m => m.Key.Equals(newMode)).Select(m => m.Value).Single();
                OnApplied.Invoke();
            }).DisposeWith(this);
        }

        /// <summary>
        /// Returns the table position of the mode, or 0 for a mode not in the table, such as
        /// exclusive full screen, so the slider then shows the first entry.
        /// </summary>
        private int NormalizeQuality(FullScreenMode mode)
        {
            int currentIndex = 0;
            foreach (KeyValuePair<FullScreenMode, string> m in _modes)
            {
                if (mode == m.Key)
                {
                    return currentIndex;
                }

                currentIndex++;
            }

            return 0;
        }

        protected override void Start()
        {
            // A mode that is not a key here, for example exclusive full screen or maximized
            // window, shows the label of position 0, matching the slider.
            CurrentModeLabel.text = _modes.Where(m => m.Key.Equals(Screen.fullScreenMode)).Select(m => m.Value)
                                          .DefaultIfEmpty(_modes.First().Value).Single();
        }

        protected override void Update()
        {
        }
    }
}
