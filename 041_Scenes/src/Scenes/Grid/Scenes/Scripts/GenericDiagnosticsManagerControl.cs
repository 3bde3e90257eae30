/*
 * Generic base for a component that turns telemetry messages of type T into blocks in the Grid.
 * The two protected message queues and the Populator coroutine are left to subclasses. AddBlock
 * tracks each block by id and registers it with the cohort camera target group, and once more than
 * MaxBlockCount blocks are tracked, the oldest idle one is flagged for destruction. ShouldAdmit
 * and ShouldRunPopulator combine replay and playback state through a TelemetryAdmissionPolicy. A
 * toggleable on-screen overlay shows queue and block counts.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UX.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Scripts.Cohort;
using Scenes.Grid.Scripts;

namespace Scenes.Grid.Scenes.Scripts
{
    /// <summary>
    /// Guarantees that the FpsMonitorControl fetched with GetComponent in OnEnable exists on this
    /// GameObject.
    /// </summary>
    [RequireComponent(typeof(FpsMonitorControl))]
    public class GenericDiagnosticsManagerControl<T> : StrictMonoBehaviour where T : class
    {
        // Shifting in meters
        public float StackBlockXShift = 2f;
        public float StackBlockYShift = 2f;
        public float StackBlockZShift = 2f;
        public float PrioritizationFactor = 0.7f;
        public float StackBlockXOffset = 0.25f;
        public float StackBlockYOffset = 0.25f;
        public float StackBlockZOffset = 0.25f;
        public AudioClip AudioClipOnNewBlock;
        public AudioClip AudioClipOnStackDestroy;
        public AudioClip AudioClipOnAlert;
        public Material DefaultMaterial;
        public bool LogToDebug;
        public Material HighlightMaterial;

        [Header("Diagnostics Overlay")]
        [Tooltip("Input action to toggle the diagnostics overlay")]
        public InputActionReference DiagnosticsToggleAction;

        /// <summary>
        /// Starts false, so the overlay stays hidden until the toggle action first fires.
        /// </summary>
        private bool _showDiagnostics;

        /// <summary>
        /// Concurrent collections allow writes from other threads while OnGUI reads their counts on
        /// the main thread.
        /// </summary>
        protected readonly ConcurrentQueue<T> NewPrioritizedMessages = new ConcurrentQueue<T>();
        protected readonly ConcurrentQueue<T> NewMessages = new ConcurrentQueue<T>();
        /// <summary>
        /// Keyed by the id passed to AddBlock; for a repeated id, TryAdd keeps the first block.
        /// </summary>
        protected readonly ConcurrentDictionary<string, GameObject> Blocks = new ConcurrentDictionary<string, GameObject>();
        [HideInInspector]
        public FpsMonitorControl FpsMonitorControl;
        public GameObject Block;
        public GameObject BlockGrid;
        /// <summary>
        /// This is a soft cap. Each AddBlock over it flags at most one block, and flagged blocks
        /// stay counted until RemoveBlock drops them, so Blocks.Count can sit above this value.
        /// </summary>
        public int MaxBlockCount = 200;

        protected virtual string DiagnosticsLabel => "Pipeline";
        protected virtual string DiagnosticsDetail => null;

        protected DiagnosticsReceiverControl Receiver { get; private set; }
        public PreferencesManagerControl PreferencesManager { get; private set; }
        protected FilterManagerControl FiltersManager { get; private set; }
        public PlayerControlsControl PlayerControls { get; private set; }

        protected CohortGridMapProviderControl CohortMapProvider { get; private set; }

        protected CohortGridCameraTargetGroupProvider CohortCameraGroupProvider { get; private set; }

        private readonly TelemetryAdmissionPolicy _policy = new TelemetryAdmissionPolicy();

        /// <summary>
        /// PlayerControls is optional, so a scene without it counts as always playing.
        /// </summary>
        bool IsPlaying => PlayerControls == null || PlayerControls.IsPlaying;

        bool IsApplyingReplay => Receiver != null && Receiver.IsApplyingReplay;

        protected bool ShouldAdmit(bool isReplay) => _policy.ShouldAdmit(isReplay, IsApplyingReplay, IsPlaying);

        protected bool ShouldRunPopulator() => _policy.ShouldRunPopulator(IsPlaying, IsApplyingReplay);

        #region Public
        protected override void OnEnable()
        {
            base.OnEnable();
            Receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>(false);
            PreferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>();
            FiltersManager = this.GetSingleInstanceComponent<FilterManagerControl>();
            PlayerControls = this.GetSingleInstanceComponent<PlayerControlsControl>(false);
            CohortMapProvider = this.GetSingleInstanceComponent<CohortGridMapProviderControl>();
            CohortCameraGroupProvider = this.GetSingleInstanceComponent<CohortGridCameraTargetGroupProvider>();
            
            //Performance monitoring
            FpsMonitorControl = GetComponent<FpsMonitorControl>();

            // The action reference is optional, and the action must be enabled for its performed
            // callbacks to fire.
            if (DiagnosticsToggleAction != null)
            {
                DiagnosticsToggleAction.action.performed += OnDiagnosticsToggle;
                DiagnosticsToggleAction.action.Enable();
            }
        }

        protected override void OnDisable()
        {
            if (DiagnosticsToggleAction != null)
            {
                // Only the handler is detached here; the action itself stays enabled.
                DiagnosticsToggleAction.action.performed -= OnDiagnosticsToggle;
            }
            base.OnDisable();
        }

        private void OnDiagnosticsToggle(InputAction.CallbackContext ctx)
        {
            _showDiagnostics = !_showDiagnostics;
        }

        /// <summary>
        /// The height is a 30 base plus 22 per line: two lines give 74 and three give 96, in a box
        /// anchored at (80, 140) and 520 wide.
        /// </summary>
        protected virtual Rect DiagnosticsRect(int lineCount)
        {
            int height = 30 + lineCount * 22;
            return new Rect(80, 140, 520, height);
        }

        private void OnGUI()
        {
            if (!_showDiagnostics) return;

            var style = new GUIStyle(GUI.skin.box)
            {
                fontSize = 14,
                alignment = TextAnchor.UpperLeft,
                richText = true
            };
            style.normal.textColor = UnityEngine.Color.white;

            int pending = NewMessages.Count + NewPrioritizedMessages.Count;
            string text = $"<b>{DiagnosticsLabel}</b>\n" +
                $"Pending: {pending}  Blocks: {Blocks.Count}  MaxBlock: {MaxBlockCount}";
            string detail = DiagnosticsDetail;
            if (detail != null) text += "\n" + detail;

            // With no detail the text has two lines; each newline inside DiagnosticsDetail adds
            // one more, which DiagnosticsRect turns into extra height.
            int lineCount = text.Split('\n').Length;
            GUI.Box(DiagnosticsRect(lineCount), text, style);
        }

        /// <summary>
        /// This body has no yield, so it is not an iterator. Calling it throws
        /// NotImplementedException at once rather than on the first MoveNext, so a subclass has to
        /// override it.
        /// </summary>
        protected virtual IEnumerator Populator()
        {
            throw new NotImplementedException("Populator not implemented");
        }

        protected void AddBlock(string trackedConsumableId, GameObject newBlock)
        {
            CohortCameraGroupProvider.GetCohortCameraGroup().Add(newBlock.transform, 1f, 1f);
            Blocks.TryAdd(trackedConsumableId, newBlock);
            // The cap check runs after the add, so the new block counts toward MaxBlockCount.
            EvictOldestIfOverCapacity();
        }

        /// <summary>
        /// Flags the tracked block with the longest LifeTime. For example, with MaxBlockCount 200
        /// and 201 tracked blocks, one block is flagged per call, and it stays in Blocks until
        /// RemoveBlock runs.
        /// </summary>
        protected void EvictOldestIfOverCapacity()
        {
            if (Blocks.Count <= MaxBlockCount) return;

            GenericBlockControl<T> oldestBlock = null;
            TimeSpan maxLifetime = TimeSpan.Zero;
            foreach (var kvp in Blocks)
            {
                var controller = kvp.Value.GetComponent<GenericBlockControl<T>>();
                // Skips blocks with no controller, blocks already flagged (so repeated calls move
                // on to another one) and blocks under hover. If every block is skipped or has zero
                // LifeTime, nothing is flagged.
                if (controller == null || controller.DestroyRequested || kvp.Value.HasHover()) continue;
                if (controller.LifeTime > maxLifetime)
                {
                    oldestBlock = controller;
                    maxLifetime = controller.LifeTime;
                }
            }

            if (oldestBlock != null)
                oldestBlock.DestroyRequested = true;
        }
        
        protected bool TryGetBlock(string key, out GameObject block)
        {
            if (Blocks.TryGetValue(key, out block))
            {
                return true;
            }

            block = null;
            return false;
        }

        /// <summary>
        /// Drops the id from tracking and from the camera group without destroying the GameObject.
        /// It returns false for an unknown id and leaves the camera group untouched.
        /// </summary>
        public bool RemoveBlock(string trackedConsumableId)
        {
            if (!Blocks.TryRemove(trackedConsumableId, out var blockToDestroy)) return false;

            CohortCameraGroupProvider.GetCohortCameraGroup().Remove(blockToDestroy.transform);
            return true;
        }

        /// <summary>
        /// Hands the position back to the cohort grid map and returns true in every case.
        /// </summary>
        public bool TryReleasePosition(Vector3 position)
        {
            CohortMapProvider.GetCohortGridMap().MapProvider.ReleasePosition(position);
            return true;
        }

        protected override void OnDestroy()
        {
            FpsMonitorControl = null;
            NewPrioritizedMessages.Clear();
            NewMessages.Clear();
            Blocks.Clear();
        }
        #endregion
    }
}
