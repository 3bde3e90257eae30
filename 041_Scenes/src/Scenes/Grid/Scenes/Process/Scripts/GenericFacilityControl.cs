/*
 * Base behaviour for a facility in the process scene. It takes in spans and logs and keeps an
 * operation counter, capped recent-error and recent-log queues, and rolling statistics.
 * AddProcessBlock and AddLogBlock feed the error time, queues and statistics, while Touch
 * separately bumps the counter and the idle clock. Update reads this state back on a throttled
 * refresh to drive the count label and the neon and error visuals, and it pins the exit portal
 * every frame. Proximity calls from the occupancy notifier set IsOccupied and ask the parent
 * manager to push or pop this facility's exit portal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI;
using IF.Unity.UI.Binding.Scripts;
using IF.Unity.UI.Binding.Scripts.OneWay;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using TMPro;
using UnityEngine;
using Scenes.Grid.Scenes.Process.Scripts.GenAi;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// A negative execution order makes Unity run this component's OnEnable and Update before
    /// scripts at the default order.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public abstract class GenericFacilityControl : InteractableControl
    {
        /// <summary>
        /// True for facilities backed by an instrumented service.
        /// False for facilities that represent an uninstrumented peer node.
        /// </summary>
        public bool IsInstrumented;

        #region Private Members

        /// <summary>
        /// Seconds since the last AddProcessBlock, compared with MaxSecondsBeforeIdle to choose
        /// between the idle and success neon.
        /// </summary>
        private float _timeSinceLastBlock;
        /// <summary>
        /// Seconds since the last label and neon refresh; a value of exactly zero means a refresh
        /// runs this frame.
        /// </summary>
        private float _timeSinceLastUpdate;
        /// <summary>
        /// Stays at DateTime.MinValue until the first error span or error-level log, so the
        /// five-minute error window starts out closed.
        /// </summary>
        private DateTime _lastErrorDateTime;
        private string[] _tags = Array.Empty<string>();
        /// <summary>
        /// The Time.time of the last Touch, which is the basis for IdleSeconds.
        /// </summary>
        private float _lastTouchTime;
        private long _operationCount;
        /// <summary>
        /// This field is static, so one pricing table is shared by every facility instance.
        /// </summary>
        private static GenAiCostCalculator _genAiCalculator;
        private volatile bool _hasGenAiActivity;
        private readonly ServiceStatisticsBuffer _statisticsBuffer = new();

        /// <summary>
        /// Cap shared by both recent queues; once it is exceeded, the oldest entries are dequeued.
        /// </summary>
        private const int MaxRecentItems = 50;
        private readonly ConcurrentQueue<Span> _recentErrorSpans = new();
        private readonly ConcurrentQueue<IF.APM.Dto.Adx.Data.Log> _recentLogs = new();

        #endregion

        public static void SetGenAiPricing(GenAiPricing pricing)
        {
            _genAiCalculator = new GenAiCostCalculator(pricing);
        }

        public ServiceStatisticsBuffer Statistics => _statisticsBuffer;

        public ConcurrentQueue<Span> RecentErrorSpans => _recentErrorSpans;

        public ConcurrentQueue<IF.APM.Dto.Adx.Data.Log> RecentLogs => _recentLogs;

        public bool HasGenAiActivity => _hasGenAiActivity;

        public long OperationCount => _operationCount;

        public string[] Tags
        {
            get => _tags;
            // Expects OnEnable to have created the tag bindings. Pushes each tag into the
            // TagValues label at the same index; tags beyond the label count are ignored, and
            // labels beyond the tag count keep their previous text. An empty array changes no
            // label.
            set
            {
                _tags = value;

                if (!_tags.Any())
                    return;
                
                for (int i = 0; i < _tags.Length; i++)
                {
                    if (i >= TagValues.Count)
                        break;

                    _tagBindings[i].Next(_tags[i]);
                }

                if (ExitPortalLabel != null && _tags.Length > 0)
                    ExitPortalLabel.text = _tags[0];
            }
        }

        [Range(15,300)]
        public int MaxSecondsBeforeIdle = 60;

        [Range(5, 300)]
        public int MaxSecondsBeforeRefresh = 15;

        
        private PlayerControlsControl _playerControls;

        #region Teleport

        [Header("Teleport")]
        [Tooltip("Landing transform when the avatar teleports TO this facility (e.g. from a table row tap). Typically the ResolutionPoint on the platform.")]
        public Transform EntryTeleportTarget;

        #endregion
        
        #region Portal

        [Header("Portal")]
        [Tooltip("The facility's exit portal (Portal1 GameObject). Stays in hierarchy but world position pinned to ExitPortalAnchor.")]
        public GameObject ExitPortal;

        [Tooltip("Label on the exit portal. Set to the facility name so the user knows where the portal leads.")]
        public TMP_Text ExitPortalLabel;

        [HideInInspector] public Transform ExitPortalAnchor;
        [HideInInspector] public Vector3 ExitPortalRingOffset;

        #endregion

        #region Neon Visiuals

        public GameObject IdleNeon;
        public GameObject SuccessNeon;
        public GameObject ErrorNeon;
        public GameObject ErrorAmbiance;

        public TMP_TextForwarder OperationCountValue;

        public List<TMP_TextForwarder> TagValues;

        private TextOneWayBinding<TMP_TextForwarder> _operationCountBinding;
        private List<TextOneWayBinding<TMP_TextForwarder>> _tagBindings;

        #endregion

        [HideInInspector] public ServiceDiagnosticsManagerControl Parent;

        protected override void OnEnable()
        {
            _playerControls = this.GetSingleInstanceComponent<PlayerControlsControl>();
            _lastTouchTime = Time.time;

            // OperationCountValue and every TagValues entry must be assigned, because each is
            // bound here and cleared to empty text.
            _operationCountBinding = OperationCountValue.Bind();
            _operationCountBinding.Next(string.Empty);

            _tagBindings = new List<TextOneWayBinding<TMP_TextForwarder>>();
            foreach (var tagValue in TagValues)
            {
                var binding = tagValue.Bind();
                _tagBindings.Add(binding);
                binding.Next(string.Empty);
            }
        }

        
        #region Overrides of InteractableControl

        protected override void Update()
        {
            // The portal is pinned before the pause check, so it stays on its anchor even while
            // playback is stopped.
            PinExitPortal();

            // Without player controls, Update runs as if always playing. While paused, both timers
            // freeze, so neither idle time nor the refresh interval advances.
            if (_playerControls != null && !_playerControls.IsPlaying)
                return;
            
            // The refresh is throttled. The counter starts at 0, so the first playing frame
            // refreshes; once it passes MaxSecondsBeforeRefresh, it is reset to 0 and the refresh
            // runs in that same frame, e.g. roughly every 15 s with the default.
            if (_timeSinceLastUpdate > MaxSecondsBeforeRefresh)
            {
                _timeSinceLastUpdate = 0.0f;
            }

            if (_timeSinceLastUpdate == 0.0f)
            {
                UpdateOperationCountValueLabel();
                UpdateNeon();
                UpdateErrorAmbiance();
            }

            _timeSinceLastUpdate += Time.deltaTime;
            _timeSinceLastBlock += Time.deltaTime;
        }

        /// <summary>
        /// Pins the exit portal to ExitPortalAnchor again after the other updates of the frame.
        /// </summary>
        protected override void LateUpdate()
        {
            PinExitPortal();
        }

        private void PinExitPortal()
        {
            if (ExitPortal != null && ExitPortalAnchor != null && ExitPortal.activeSelf)
            {
                // TransformDirection rotates the local offset into world space without scaling it,
                // so the ring offset follows the anchor's orientation.
                var offset = ExitPortalAnchor.TransformDirection(ExitPortalRingOffset);
                ExitPortal.transform.position = ExitPortalAnchor.position + offset;

                // A near-zero offset has no usable direction, so the portal takes the anchor's
                // rotation.
                if (offset.sqrMagnitude > 0.0001f)
                {
                    // Horizontal facing: strip the vertical component before using offset as the forward,
                    // otherwise the portal tilts when the offset has a y-component.
                    var horizontalOffset = offset;
                    horizontalOffset.y = 0f;

                    if (horizontalOffset.sqrMagnitude > 0.0001f)
                    {
                        ExitPortal.transform.rotation = Quaternion.LookRotation(horizontalOffset, ExitPortalAnchor.up);
                    }
                    else
                    {
                        // A purely vertical offset such as (0, 2, 0) leaves nothing horizontal, so
                        // this also falls back to the anchor rotation.
                        ExitPortal.transform.rotation = ExitPortalAnchor.rotation;
                    }
                }
                else
                {
                    ExitPortal.transform.rotation = ExitPortalAnchor.rotation;
                }
            }
        }

        #endregion

        /// <summary>
        /// Measured from the last Touch, or from OnEnable if nothing has touched this facility.
        /// </summary>
        public float IdleSeconds => Time.time - _lastTouchTime;

        /// <summary>
        /// Increments the operation counter and resets the idle timer.
        /// </summary>
        public void Touch()
        {
            // The atomic increment keeps concurrent Touch calls from losing counts. The idle clock
            // is reset alongside it.
            Interlocked.Increment(ref _operationCount);
            _lastTouchTime = Time.time;
        }


        protected virtual void UpdateOperationCountValueLabel()
        {
            // Zero operations shows a blank label rather than "0".
            if (_operationCount == 0)
            {
                OperationCountValue.text = string.Empty;
                return;
            }

            var read = Interlocked.Read(ref _operationCount);
            // Thresholds are strict and integer division truncates: 999 prints as is, 1,000 as
            // "1000", 5,432 as "5K", 10,000,000 as "10000K", 12,345,678 as "12M", 10,000,000,000
            // as "10000M" and 10,000,000,001 as "10B".
            var totalCount =
                read > 10_000_000
                    ? read > 10_000_000_000 ? $"{read / 1_000_000_000}B" : $"{read / 1_000_000}M"
                    : read > 1_000
                        ? $"{read / 1_000}K"
                        : read.ToString();

            OperationCountValue.text = totalCount;
        }

        protected virtual void UpdateNeon()
        {
            // Uninstrumented peers skip this method, so their idle and success neon is left as is.
            if (!IsInstrumented)
                return;

            // Any error within the last five minutes overrides the idle/success choice: it turns
            // both of those off and lights the error visuals.
            if (_lastErrorDateTime > DateTime.UtcNow - TimeSpan.FromMinutes(5))
            {
                if (SuccessNeon != null)
                    SuccessNeon.SetActive(false);

                if (IdleNeon != null)
                    IdleNeon.SetActive(false);

                if (ErrorNeon != null)
                    ErrorNeon.SetActive(true);

                if (ErrorAmbiance != null)
                    ErrorAmbiance.SetActive(true);

                return;
            }

            if (ErrorNeon != null)
                ErrorNeon.SetActive(false);

            if (ErrorAmbiance != null)
                ErrorAmbiance.SetActive(false);

            // Update advances this timer every playing frame; AddProcessBlock resets it.
            var isIdle = _timeSinceLastBlock >= MaxSecondsBeforeIdle;

            if (SuccessNeon != null)
                SuccessNeon.SetActive(!isIdle);

            if (IdleNeon != null)
                IdleNeon.SetActive(isIdle);
        }

        /// <summary>
        /// Uses the same five-minute test as UpdateNeon, including for uninstrumented facilities.
        /// It runs after UpdateNeon in Update, so its result is what stays on ErrorNeon and
        /// ErrorAmbiance.
        /// </summary>
        protected virtual void UpdateErrorAmbiance()
        {
            var hasError = _lastErrorDateTime > DateTime.UtcNow - TimeSpan.FromMinutes(5);

            if (ErrorNeon != null)
                ErrorNeon.SetActive(hasError);

            if (ErrorAmbiance != null)
                ErrorAmbiance.SetActive(hasError);
        }

        public void AddLogBlock(IF.APM.Dto.Adx.Data.Log message)
        {
            // 17 is the OpenTelemetry ERROR severity
            if (message.SeverityNumber >= 17)
            {
                // Opens the five-minute error window read by the neon refresh.
                _lastErrorDateTime = DateTime.UtcNow;
            }
            
            // After each enqueue, the queue is trimmed oldest-first down to MaxRecentItems; error
            // spans are trimmed the same way.
            _recentLogs.Enqueue(message);
            while (_recentLogs.Count > MaxRecentItems)
                _recentLogs.TryDequeue(out _);
        }

        public void AddProcessBlock(Span message)
        {
            // Only failing spans go into the recent-error queue, but every span feeds the
            // statistics buffer and the GenAI evaluation.
            if (message.HasError())
            {
                _lastErrorDateTime = DateTime.UtcNow;

                _recentErrorSpans.Enqueue(message);
                while (_recentErrorSpans.Count > MaxRecentItems)
                    _recentErrorSpans.TryDequeue(out _);
            }

            _statisticsBuffer.RecordSpan(message);

            // Creates a calculator with default pricing when SetGenAiPricing was not called before
            // the first span. A later SetGenAiPricing replaces it for every facility.
            _genAiCalculator ??= new GenAiCostCalculator(new GenAiPricing());
            var genAi = _genAiCalculator.Evaluate(message);
            if (genAi.IsGenAi)
            {
                // Nothing shown here clears this flag again, so a facility stays marked after its
                // first GenAI span.
                _hasGenAiActivity = true;
                _statisticsBuffer.RecordGenAiUsage(genAi.CostUsd, genAi.InputTokens, genAi.OutputTokens);
            }

            // Resets the timer that UpdateNeon compares with MaxSecondsBeforeIdle. Touch does not
            // affect this timer.
            _timeSinceLastBlock = 0.0f;
        }

        /// <summary>
        /// True while the avatar is inside this facility's proximity zone.
        /// </summary>
        public bool IsOccupied { get; protected set; }

        /// <summary>Called by FacilityOccupancyNotifierControl when the avatar enters this facility's proximity zone.</summary>
        public void OnProximityEnter()
        {
            IsOccupied = true;
            // The null-conditional skips the portal push when no manager is assigned or when
            // OnDestroy has cleared it.
            Parent?.PushExitPortal(this);
        }

        /// <summary>Called by FacilityOccupancyNotifierControl when the avatar leaves this facility's proximity zone.</summary>
        public void OnProximityExit()
        {
            IsOccupied = false;
            Parent?.PopExitPortal(this);
        }

        #region Overrides of MonoBehaviour

        protected override void OnDestroy()
        {
            // After this, proximity callbacks no longer reach the manager.
            Parent = null;
        }

        #endregion
    }
}
