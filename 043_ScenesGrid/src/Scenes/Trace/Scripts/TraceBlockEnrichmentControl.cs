namespace Scenes.Grid.Scenes.Trace.Scripts
{
    using System;
    using IF.APM.Dto.Abstractions;
    using IF.APM.Dto.Adx.Data;
    using IF.Unity.Diagnostics.Scripts;
    using IF.Unity.Engine.Scripts;
    using global::Scenes.Grid.Scenes.Scripts;
    using TMPro;
    using UnityEngine;
    using Unity.Profiling;

    /// <summary>
    /// Keeps a trace block's material and labels in step with its root span. Static labels refresh
    /// only after AddMessage invalidates them, while stopwatch and stage refresh on their own
    /// schedules.
    /// </summary>
    public class TraceBlockEnrichmentControl : GenericBlockEnrichmentControl<Span, TraceBlockControl>, IUpdateBehaviour
    {
        private static readonly ProfilerMarker UpdateMarker = new ProfilerMarker("TraceBlockEnrichmentControl.Update");
        /// <summary>
        /// One hundredth of a second in TimeSpan ticks, at 10,000,000 ticks a second. For example
        /// 1.237 s is 12,370,000 ticks, which is 123 hundredths.
        /// </summary>
        private const long TicksPerHundredth = 100_000;

        public int MaxContentLength = 150;
        public TextMeshPro ContentValue, TrackedOnValue, ConsumableTypeValue, StopWatchValue, MachineNameValue, EnvironmentValue, StageValue, ShardKeyValue, SpanCountValue;

        /// <summary>
        /// Seconds between stopwatch label refreshes while the label is visible. The label shows hundredths,
        /// but nobody reads those while they run; four refreshes a second keeps it visibly ticking without
        /// formatting a string every frame.
        /// </summary>
        [Tooltip("Seconds between stopwatch label refreshes while the label is visible. The label shows hundredths, but nobody reads those while they run; four refreshes a second keeps it visibly ticking without formatting a string every frame.")]
        public float StopWatchRefreshIntervalSeconds = 0.25f;

        /// <summary>
        /// The 0.25 here is overwritten from StopWatchRefreshIntervalSeconds on every visible
        /// frame, so the inspector field is what governs.
        /// </summary>
        private readonly IntervalGate _stopWatchRefreshGate = new IntervalGate(0.25);
        /// <summary>
        /// Remembers the last hundredths value written, so an unchanged reading never reformats the
        /// string.
        /// </summary>
        private readonly ValueChangeTracker<long> _shownStopWatchHundredths = new ValueChangeTracker<long>();
        private readonly ValueChangeTracker<OperationStage> _shownStage = new ValueChangeTracker<OperationStage>();
        private bool _invalidated;
        private bool _stopWatchWasVisible;

        public Span Message => PrimaryControl?.RootSpan;

        public void AddMessage(Span message)
        {
            // The span itself is not stored, because labels read PrimaryControl.RootSpan. This
            // only marks the static labels for one rebuild on the next Update.
            _invalidated = true;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Forces the next visible frame to count as a reappearance, so a re-enabled block
            // resets the gate and shows a fresh stopwatch value at once.
            _stopWatchWasVisible = false;
        }

        public void Update()
        {
            using (UpdateMarker.Auto())
            {
                // Both guards run before the material step, since UpdateMaterial casts Parent and
                // a null parent would hide a missing setup as a bad cast.
                if (Parent == null) return;
                if (PrimaryControl == null || Message == null) return;

                UpdateMaterial();

                // Stopwatch and stage are live state, so they are refreshed before the invalidation gate below.
                UpdateStopWatchLabelIfDue();
                UpdateStageLabelIfVisible();

                // Every static label below is written at most once per AddMessage, however many
                // frames pass in between.
                if (!_invalidated) return;

                UpdateContentValueLabel();
                UpdateTrackedOnValueLabel();
                UpdateMessageTypeValueLabel();
                UpdateMachineNameValueLabel();
                UpdateEnvironmentValueLabel();
                UpdateShardKeyValueLabel();
                UpdateSpanCountValueLabel();
                _invalidated = false;
            }
        }

        protected override void UpdateMaterial()
        {
            if (PrimaryControl == null) return;

            // Spans go through the same StatusLooks seam as the GraphWall - one mapping, not two that
            // drift apart.
            var parent = (TraceDiagnosticsManagerControl)Parent;
            // Any stage whose look falls outside these four throws here, every frame, until it is
            // mapped.
            var material = StatusLooks.LookOf(PrimaryControl.EffectiveStage) switch
                           {
                               OperationStage.Published => PrimaryControl.IsPossiblyStale() ? parent.LostMaterial : parent.PublishedMaterial,
                               OperationStage.Processed => parent.ProcessedMaterial,
                               OperationStage.Failed => parent.FailedMaterial,
                               OperationStage.Lost => parent.LostMaterial,
                               // Four stages, four looks. A stage added later and never given a material
                               // fails loudly instead of drawing as current traffic.
                               _ => throw new ArgumentOutOfRangeException(),
                           };

            // Assigns only on change, because setting sharedMaterial every frame costs even when
            // it is the same asset.
            if (PrimaryControl.MeshRenderer.sharedMaterial != material)
                PrimaryControl.MeshRenderer.sharedMaterial = material;
        }

        private static bool IsVisible(TextMeshPro label)
        {
            // activeInHierarchy is used so that a label under a hidden panel counts as invisible
            // even if its own object is active.
            return label != null && label.gameObject.activeInHierarchy;
        }

        private void UpdateContentValueLabel()
        {
            if (Message == null) return;
            ContentValue.text = GetContent(Message);
        }

        private void UpdateTrackedOnValueLabel()
        {
            if (Message == null) return;
            TrackedOnValue.text = Message.StartTime.ToLocalTime().ToLongTimeString();
        }

        private void UpdateStageLabelIfVisible()
        {
            if (PrimaryControl == null || !IsVisible(StageValue)) return;

            var effective = PrimaryControl.EffectiveStage;
            // Text is rewritten only when the stage differs from the one last shown.
            if (_shownStage.TryUpdate(effective)) StageValue.text = effective.ToString();
        }

        private void UpdateMessageTypeValueLabel()
        {
            if (Message == null) return;
            ConsumableTypeValue.text = GetConsumableTypeValue(Message.SpanName);
        }

        /// <summary>
        /// Throttled by visibility and time: the label is mostly off-panel, and while on it shows
        /// hundredths - per-frame formatting paid for digits nobody reads. The gate is reset when the
        /// label reappears, so it shows a current value rather than one up to a quarter-second stale.
        /// </summary>
        private void UpdateStopWatchLabelIfDue()
        {
            var visible = IsVisible(StopWatchValue);
            if (visible)
            {
                if (!_stopWatchWasVisible) _stopWatchRefreshGate.Reset();
                // Copied every visible frame so that inspector edits take effect while running.
                _stopWatchRefreshGate.IntervalSeconds = StopWatchRefreshIntervalSeconds;
                // Unscaled time keeps the refresh rate independent of pause or time-scale changes.
                if (_stopWatchRefreshGate.TryOpen(Time.unscaledTimeAsDouble)) UpdateStopWatchValueLabel();
            }
            // Recorded on hidden frames too, so the next appearance is detected as a transition.
            _stopWatchWasVisible = visible;
        }

        private void UpdateStopWatchValueLabel()
        {
            if (PrimaryControl == null) return;

            var stage = PrimaryControl.EffectiveStage;
            // Finished traces show their combined duration; all others show the running process time.
            TimeSpan timeSpan = stage == OperationStage.Received || stage == OperationStage.Failed || stage == OperationStage.Lost
                                    ? PrimaryControl.CombinedDuration
                                    : PrimaryControl.ProcessTime;

            // Skips the formatting when the shown hundredths have not changed.
            if (!_shownStopWatchHundredths.TryUpdate(timeSpan.Ticks / TicksPerHundredth)) return;
            // The format reaches days and hundredths, so 1 h 2 m 3.45 s shows as 00.01:02:03:45.
            // The fixed dd field allows at most two day digits.
            StopWatchValue.text = timeSpan.ToString(@"dd\.hh\:mm\:ss\:ff");
        }

        private void UpdateMachineNameValueLabel()
        {
            if (Message == null) return;
            MachineNameValue.text = Message.GetHostName();
        }

        private void UpdateEnvironmentValueLabel()
        {
            if (Message == null) return;
            var environment = Message.ResourceAttributes != null && Message.ResourceAttributes.TryGetValue("deployment.environment", out var value)
                ? value?.ToString()
                : string.Empty;
            // Covers a present key whose value is null, which would otherwise leave a null label
            // text.
            EnvironmentValue.text = environment ?? string.Empty;
        }

        private void UpdateShardKeyValueLabel()
        {
            if (Message == null) return;
            ShardKeyValue.text = Message.GetPartitionKey();
        }

        private void UpdateSpanCountValueLabel()
        {
            // Unlike the other labels this one is optional, so a block with no span-count label is
            // skipped.
            if (SpanCountValue == null || PrimaryControl == null) return;
            SpanCountValue.text = $"{PrimaryControl.SpanCount} spans";
        }

        private string GetConsumableTypeValue(string originalValue)
        {
            if (string.IsNullOrWhiteSpace(originalValue)) return string.Empty;
            return originalValue;
        }

        private string GetContent(Span message)
        {
            var originalValue = message.SpanName;
            if (string.IsNullOrWhiteSpace(originalValue)) return string.Empty;
            // Only the label is cut to MaxContentLength, and the tooltip still shows the full
            // name.
            if (originalValue.Length > MaxContentLength) originalValue = originalValue.Substring(0, MaxContentLength);
            return originalValue;
        }

        protected override void OnDestroy()
        {
            // Clears the references so that a destroyed component holds no scene objects.
            // ShardKeyValue is not cleared here.
            Parent = null;
            ContentValue = null;
            TrackedOnValue = null;
            ConsumableTypeValue = null;
            StopWatchValue = null;
            MachineNameValue = null;
            EnvironmentValue = null;
            StageValue = null;
            SpanCountValue = null;
        }
    }
}
