using System;
using System.Collections.Concurrent;
using IF.APM.App.Http.Api.Client;
using IF.Api.Http.Abstractions;
using IF.Unity.Engine.Scripts;
using Microsoft.Extensions.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Simple StateControl with a slider for setting states and labels including current value.
    /// (Drive the automatic presenter from the attached <see cref="DesktopConfigurationProviderControl"/>,
    /// or via the event-driven public updates.)
    /// </summary>
    public class EnergyStateControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        [Header("Configuration")] public DesktopConfigurationProviderControl ConfigurationProvider; // Optional.
        [Header("Energy Bar")] [Tooltip("Slider representing energy level (0-100).")] public Slider EnergyBar;
        [Tooltip("Image whose color reflects the energy state.")] public Image EnergyBarFill;

        [Header("Labels")] [Tooltip("Text showing the current energy state label.")] public TMP_Text StateLabel;
        [Tooltip("Text showing the current slider value.")] public TMP_Text CurrentValueLabel;

        [Tooltip("Format string for the value label (e.g. \"{0:0}\" or \"{0:P0}\").")]
        public string ValueFormat = "{0}";

        [Header("Replenishing Overlay")] [Tooltip("Panel shown when energy is replenishing. (Legacy field name 'ExhaustedPanel' retained for prefab compatibility.)")] public GameObject ExhaustedPanel;
        [Tooltip("Text for the recharging message. (Legacy field name 'ExhaustedMessage' retained for prefab compatibility.)")] public TMP_Text ExhaustedMessage;

        [Header("Colors")] [Tooltip("Color for the Optimal state. (Legacy field name 'RestedColor' retained for prefab compatibility.)")] public Color RestedColor = new(0.2f, 0.8f, 0.3f);
        [Tooltip("Color for the Conserving state.")] public Color NormalColor = new(0.9f, 0.8f, 0.2f);
        [Tooltip("Color for the Replenishing state. (Legacy field name 'ExhaustedColor' retained for prefab compatibility.)")] public Color ExhaustedColor = new(0.9f, 0.2f, 0.2f);

        [Header("Events")]
        [Tooltip("Fires when energy transitions INTO the Replenishing state. (Legacy event name 'OnExhausted' retained for prefab compatibility.)")]
        public EnergyExhaustedEvent OnExhausted = new();

        [Tooltip("Fires when energy transitions OUT of the Replenishing state.")]
        public EnergyRestoredEvent OnRestored = new();

        /// <summary>
        /// Holds the enum's zero value until the first update is applied.
        /// </summary>
        public EnergyState CurrentState { get; private set; }
        /// <summary>
        /// Starts at full, and it stays the fallback when a header omits the level.
        /// </summary>
        public int CurrentLevel { get; private set; } = 100;
        /// <summary>
        /// The Replenishing state is the Exhausted member of EnergyState.
        /// </summary>
        public bool IsReplenishing => CurrentState == EnergyState.Exhausted;
        public bool IsOptimal => CurrentState == EnergyState.Rested;

        /// <summary>
        /// Headers can arrive on a network thread, so updates are queued here and applied only on
        /// the main thread in Update. Each entry already carries its resolved state and level.
        /// </summary>
        private readonly ConcurrentQueue<(EnergyState State, int Level)> _pendingUpdates = new();
        /// <summary>
        /// Guards _resetsAt, because UpdateResetsAt is public and may be called from any thread.
        /// Readers copy the value under this lock and format it outside.
        /// </summary>
        private readonly object _resetsAtGate = new();
        private bool _waitingForConfig;
        private DateTimeOffset? _resetsAt;

        protected override void OnEnable()
        {
            base.OnEnable();

            if (EnergyBar != null)
            {
                EnergyBar.onValueChanged.AddListener(OnSliderValueChanged);
                // The listener fires only on later changes, so the label is filled once here with
                // the slider's current value.
                UpdateValueLabel(EnergyBar.value);
            }

            if (ConfigurationProvider != null)
            {
                if (ConfigurationProvider.IsConfigured)
                {
                    ApplyFromInstanceConfig(ConfigurationProvider.Value);
                }
                else
                {
                    // Set before subscribing, so only the first load after enabling applies the
                    // config.
                    _waitingForConfig = true;
                    ConfigurationProvider.OnLoaded.AddListener(OnConfigLoaded);
                }
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (EnergyBar != null) EnergyBar.onValueChanged.RemoveListener(OnSliderValueChanged);
            if (ConfigurationProvider != null) ConfigurationProvider.OnLoaded.RemoveListener(OnConfigLoaded);
        }

        private void OnConfigLoaded(EnterInstanceViewModel config)
        {
            // Later loads are ignored once a config has been applied.
            if (!_waitingForConfig) return;
            _waitingForConfig = false;
            ApplyFromInstanceConfig(config);
        }

        private void ApplyFromInstanceConfig(EnterInstanceViewModel config)
        {
            var energy = config?.Energy;
            if (energy == null) return;

            // A missing state becomes the enum's zero value, and a missing level becomes 100.
            UpdateState(energy.State ?? default, energy.Level ?? 100);
        }

        /// <summary>
        /// Updates the live energy state from the energy state / level response headers.
        /// Thread-safe: headers may arrive on a network thread and are dispatched to the
        /// main thread via Update().
        /// </summary>
        public void UpdateFromHeaders(string state, string level)
        {
            if (string.IsNullOrEmpty(state)) return;

            // Without a parsable level header, this reuses the last applied level, not any still
            // queued.
            var currentLevel = CurrentLevel;
            if (!string.IsNullOrEmpty(level) && int.TryParse(level, out var parsedLevel))
            {
                currentLevel = parsedLevel;
            }

            _pendingUpdates.Enqueue((ParseHeaderState(state), currentLevel));
        }

        /// <summary>
        /// Parses an energy state from a header value (case-insensitive), defaulting
        /// to Rested for unrecognized values.
        /// </summary>
        private static EnergyState ParseHeaderState(string headerValue)
        {
            // Enum.TryParse also accepts numeric text. Any other unknown name falls back to
            // Rested.
            return Enum.TryParse<EnergyState>(headerValue, ignoreCase: true, out var parsed)
                ? parsed
                : EnergyState.Rested;
        }

        /// <summary>
        /// Updates the recharge reset time used to render the countdown in the
        /// replenishing message.
        /// </summary>
        public void UpdateResetsAt(DateTimeOffset? resetsAt)
        {
            lock (_resetsAtGate)
            {
                _resetsAt = resetsAt;
            }
        }

        /// <summary>
        /// Formats the replenishing message with the remaining time until recharge,
        /// falling back to a generic message when no reset time is known.
        /// </summary>
        internal static string FormatCountdown(DateTimeOffset? resetsAt, DateTimeOffset now)
        {
            const string fallback = "Assistant is recharging. Please try again later.";
            if (resetsAt == null) return fallback;

            var remaining = resetsAt.Value - now;
            // A reset time that has already passed or is now shows the refreshing message, not a
            // negative countdown.
            if (remaining <= TimeSpan.Zero) return "Assistant is recharging. Refreshing…";

            // TotalHours keeps hours past a day, so 26h 3m 9s gives "26:03:09" while 4m 7s gives
            // "04:07".
            var text = remaining.TotalHours >= 1
                ? $"{(int)remaining.TotalHours}:{remaining.Minutes:00}:{remaining.Seconds:00}"
                : $"{remaining.Minutes:00}:{remaining.Seconds:00}";

            return $"Assistant is recharging. Resets in {text}.";
        }

        public void Update()
        {
            // Drains every queued update in arrival order. Each one goes through UpdateState, so
            // transition events fire for intermediate states too.
            while (_pendingUpdates.TryDequeue(out var pending))
            {
                UpdateState(pending.State, pending.Level);
            }

            // Live countdown while replenishing.
            if (IsReplenishing && ExhaustedMessage != null)
            {
                // Re-rendered every frame so the countdown ticks without any new update arriving.
                DateTimeOffset? resetsAt;
                lock (_resetsAtGate)
                {
                    resetsAt = _resetsAt;
                }

                ExhaustedMessage.text = FormatCountdown(resetsAt, DateTimeOffset.UtcNow);
            }
        }

        private void UpdateState(EnergyState state, int level)
        {
            // Captured before CurrentState changes, so transitions into and out of Replenishing
            // can be detected below.
            var wasReplenishing = IsReplenishing;

            CurrentState = state;
            // A level of 130 is stored as 100, and -5 as 0.
            CurrentLevel = Mathf.Clamp(level, 0, 100);

            // The slider gets a 0..1 fraction, so level 75 sets it to 0.75.
            if (EnergyBar != null) EnergyBar.value = CurrentLevel / 100f;
            if (EnergyBarFill != null) EnergyBarFill.color = GetStateColor(CurrentState);
            if (StateLabel != null) StateLabel.text = CurrentState.ToString();
            if (ExhaustedPanel != null) ExhaustedPanel.SetActive(IsReplenishing);

            if (IsReplenishing)
            {
                // Entering Replenishing clears any stored reset time. A reset time set while
                // already replenishing is kept.
                if (!wasReplenishing) UpdateResetsAt(null);

                if (ExhaustedMessage != null)
                {
                    DateTimeOffset? resetsAt;
                    lock (_resetsAtGate)
                    {
                        resetsAt = _resetsAt;
                    }

                    ExhaustedMessage.text =
                        FormatCountdown(resetsAt, DateTimeOffset.UtcNow);
                }
            }
            else
            {
                // Outside Replenishing no reset time is kept, so the next entry starts with the
                // fallback message.
                UpdateResetsAt(null); // clear for next time
                if (ExhaustedMessage != null) ExhaustedMessage.text = string.Empty;
            }

            // Events fire after the UI reflects the new state, and only on a change. Repeating the
            // same state fires nothing.
            if (IsReplenishing && !wasReplenishing) OnExhausted.Invoke();
            else if (!IsReplenishing && wasReplenishing) OnRestored.Invoke();
        }

        private void OnSliderValueChanged(float value)
        {
            UpdateValueLabel(value);
        }

        private void UpdateValueLabel(float current)
        {
            if (CurrentValueLabel != null)
            {
                // A malformed ValueFormat makes string.Format throw here.
                CurrentValueLabel.text = string.Format(ValueFormat, current);
            }
        }
        private Color GetStateColor(EnergyState state)
        {
            // Every state other than Rested and Exhausted uses NormalColor.
            return state switch
            {
                EnergyState.Rested => RestedColor,
                EnergyState.Exhausted => ExhaustedColor,
                _ => NormalColor
            };
        }

        /// <summary>
        /// Unity events raised on transitions into and out of the Replenishing state.
        /// </summary>
        [Serializable]
        public class EnergyExhaustedEvent : UnityEngine.Events.UnityEvent { }
        [Serializable]
        public class EnergyRestoredEvent : UnityEngine.Events.UnityEvent { }
    }
}
