using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UX.Scripts;
using TMPro;
using UnityEngine;

namespace IF.Unity.UI.Dialog.Scripts
{
    /// <summary>
    /// Watches the frame rate and raises a dialog when the renderer has been too slow for long enough
    /// to make the program hard to use.
    /// </summary>
    /// <remarks>
    /// The decision, the ladder and the anti-nag logic live in plain classes.
    /// This component is the wiring: it reads the monitor, raises the dialog and remembers the user's
    /// answer through <c>PreferencesManager</c>.
    /// </remarks>
    public class QualityDegradedModalControl : ModalDialogControl, IValidateBehaviour
    {
        #region Unity Editor

        [Header("Thresholds")]
        [Tooltip("Frame rate below which the session counts as degraded.")]
        public float MinimumFps = 30f;

        [Tooltip("Opening stretch to ignore. Scene load and shader compilation always stutter.")]
        public float WarmupSeconds = 15f;

        [Tooltip("How long the frame rate must stay down before the dialog is raised.")]
        public float SustainedSeconds = 10f;

        [Tooltip("How long above the threshold forgives the accumulated deficit.")]
        public float RecoverySeconds = 3f;

        [Tooltip("Quiet period after a prompt. This is the anti-nag setting.")]
        public float RepromptSeconds = 300f;

        [Tooltip("Source of frame-rate samples. Left empty, the scene is searched for one on enable.")]
        public FpsMonitorControl FpsMonitor;

        [Header("Messages")]
        public string DegradedMessage =
            "Quality is degraded. Please use filters or lower the rendering quality.";

        [Tooltip("Shown instead when the renderer is already at its cheapest level, so the message does " +
                 "not ask for something the user cannot do.")]
        public string AtLowestQualityMessage =
            "Quality is degraded and rendering is already at its lowest setting. " +
            "Please use filters to show fewer blocks.";

        [Tooltip("Carries the message. Which message depends on whether a cheaper level exists.")]
        public TMP_Text MessageLabel;

        [Tooltip("Hidden when the renderer is already at its cheapest level, where the button would be " +
                 "a dead end.")]
        public GameObject LowerQualityButton;

        #endregion Unity Editor

        readonly QualityDegradationWatch _watch = new QualityDegradationWatch();
        readonly QualityLevelLadder _ladder = new QualityLevelLadder();

        PreferencesManagerControl _preferences;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Applied before the first Update so the watch never runs on its own defaults instead
            // of the inspector values.
            ApplyThresholds();

            // Preferences are looked up here and may be absent; every use goes through
            // Configuration, which yields null in that case.
            _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);

            if (FpsMonitor == null)
            {
                // Only searched when none was assigned in the inspector, so an explicit assignment
                // wins.
                FpsMonitor = this.GetSingleInstanceComponent<FpsMonitorControl>(false, false);
            }
        }

        /// <summary>
        /// Hands the thresholds edited in the inspector to the watch.
        /// </summary>
        public void OnValidate()
        {
            ApplyThresholds();
        }

        public override void Update()
        {
            base.Update();

            // While the dialog is open the watch is not fed, so time spent reading the prompt
            // never counts towards the next one; with no monitor found there are no samples to
            // judge.
            if (IsOpen || FpsMonitor == null)
            {
                return;
            }

            // Read the preference every frame rather than caching it, so toggling the checkbox takes
            // effect without a scene reload.
            _watch.IsSuppressed = !CheckForQualityDegradation;

            // Unscaled time, so a paused or slowed game clock does not stretch or shrink the
            // warmup, sustained and recovery spans.
            if (!_watch.Observe(Time.unscaledDeltaTime, FpsMonitor.Fps))
            {
                return;
            }

            Prompt();
        }

        /// <summary>
        /// Drops the renderer one level, keeps it, and snoozes the watch.
        /// </summary>
        public void OnLowerQuality()
        {
            var current = QualitySettings.GetQualityLevel();
            // The ladder is given the number of defined levels, so the result stays within the
            // names array indexed below; equal to the current level means nothing cheaper exists.
            var lower = _ladder.NextCheaper(current, QualitySettings.names.Length);

            if (lower != current)
            {
                Debug.Log($"[{nameof(QualityDegradedModalControl)}] Rendering quality lowered from " +
                          $"'{QualitySettings.names[current]}' to '{QualitySettings.names[lower]}' at " +
                          $"the user's request.");

                Store(lower);
            }

            // Snoozed whether or not the level changed, so dismissing at the lowest level still
            // starts the quiet period.
            _watch.Snooze();
        }

        void Store(int level)
        {
            var configuration = Configuration;

            // Without preferences the level is applied directly and lasts only for this run; with
            // them the configuration carries it and the save persists it.
            if (configuration == null)
            {
                QualitySettings.SetQualityLevel(level, true);
                return;
            }

            configuration.QualityLevel = level;

            _preferences.Save();
        }

        /// <summary>
        /// Whether the session's quality is monitored at all. Written through to preferences so the
        /// answer survives a restart.
        /// </summary>
        public bool CheckForQualityDegradation
        {
            get
            {
                var configuration = Configuration;

                // With no preferences, checking defaults to on.
                return configuration == null || configuration.CheckForQualityDegradation;
            }
            set
            {
                var configuration = Configuration;

                if (configuration == null)
                {
                    Debug.LogWarning($"[{nameof(QualityDegradedModalControl)}] No preferences to write " +
                                     "to, so this choice will not survive the run.");
                }
                else
                {
                    configuration.CheckForQualityDegradation = value;

                    _preferences.Save();

                    Debug.Log($"[{nameof(QualityDegradedModalControl)}] Frame-rate checking set to " +
                              $"{value} and recorded in preferences.");
                }

                // Applied whichever way, so the checkbox is live even without preferences.
                _watch.IsSuppressed = !value;
            }
        }

        PreferencesConfiguration Configuration
        {
            get { return _preferences != null ? _preferences.Value : null; }
        }

        /// <summary>
        /// Connect to the checkbox's "on changed".
        /// </summary>
        public void OnNeverAskAgain()
        {
            CheckForQualityDegradation = false;
        }

        void Prompt()
        {
            var level = QualitySettings.GetQualityLevel();
            // Decided at prompt time, so the message and button match the level in force when the
            // dialog appears, not when slowness began.
            var canLower = _ladder.HasCheaper(level, QualitySettings.names.Length);

            if (MessageLabel != null)
            {
                MessageLabel.text = canLower ? DegradedMessage : AtLowestQualityMessage;
            }

            if (LowerQualityButton != null)
            {
                LowerQualityButton.SetActive(canLower);
            }

            // Logs the configured thresholds, not measured values: below 30 fps for 10 s reads as
            // the settings, whatever the actual frame rates were.
            Debug.Log($"[{nameof(QualityDegradedModalControl)}] Frame rate stayed below {MinimumFps} fps " +
                      $"for {SustainedSeconds}s at quality level '{QualitySettings.names[level]}'. " +
                      $"Prompting.");

            Open();
        }

        void ApplyThresholds()
        {
            _watch.MinimumFps = MinimumFps;
            _watch.WarmupSeconds = WarmupSeconds;
            _watch.SustainedSeconds = SustainedSeconds;
            _watch.RecoverySeconds = RecoverySeconds;
            _watch.RepromptSeconds = RepromptSeconds;
        }
    }
}
