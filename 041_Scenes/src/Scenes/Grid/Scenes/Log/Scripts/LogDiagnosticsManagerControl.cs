using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Dto.Adx.Data;
using IF.APM.OpenTelemetry.Conventions;
using IF.Unity.Engine.Scripts;
using IF.Unity.Spacial.Scripts.Map;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Tooltip.Scripts;
using IF.Unity.UX.Scripts;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Scripts;
using UnityEngine;
using IF.Threading.Reactive.Scripts;

namespace Scenes.Grid.Scenes.Log.Scripts
{
    /// <summary>
    /// Manages instantiating GameObjects representing incoming logs.
    /// Subscribes to an observable of Log records.
    /// Logs sharing the same trace are grouped into a single block on the grid.
    /// </summary>
    [RequireComponent(typeof(FpsMonitorControl))]
    public class LogDiagnosticsManagerControl : global::Scenes.Grid.Scenes.Scripts.GenericDiagnosticsManagerControl<IF.APM.Dto.Adx.Data.Log>
    {

        [Header("Falling Blocks")]
        [Tooltip("Enable falling block visual effect for incoming traffic")]
        public bool EnableFallingBlocks = true;

        [Header("Block Scale")]
        [Tooltip("Local scale applied to instantiated blocks")]
        public float BlockScale = 0.5f;

        [Header("Uniform Colored Blocks")]
        public Material VerboseMaterial;
        public Material OutOfRangeVerboseMaterial;
        public Material DebugMaterial;
        public Material OutOfRangeDebugMaterial;
        public Material InformationMaterial;
        public Material OutOfRangeInformationMaterial;
        public Material WarningMaterial;
        public Material OutOfRangeWarningMaterial;
        public Material ErrorMaterial;
        public Material OutOfRangeErrorMaterial;

        protected override string DiagnosticsLabel => "Log Feed Pipeline";

        /// <summary>
        /// Height grows 22 units per diagnostics line on a 30-unit base, e.g. 4 lines give 118.
        /// </summary>
        protected override Rect DiagnosticsRect(int lineCount)
        {
            var height = 30 + lineCount * 22;
            return new Rect(80, 300, 520, height);
        }

        #region Lifecycle Methods

        protected override void OnEnable()
        {
            base.OnEnable();

            // Subscribe to new log messages
            Receiver.LogReceived.SubscribeAsync(OnLogReceived)
                .DisposeWith(this);

            // The populator is started after the subscription, so messages already queued are
            // drained by the same coroutine.
            StartCoroutine(Populator());
        }

        /// <summary>
        /// Receives incoming log messages and queues them for processing
        /// </summary>
        private Task OnLogReceived(IF.APM.Dto.Adx.Data.Log message, CancellationToken cancellationToken)
        {
            // Skip if preferences not yet configured
            if (!PreferencesManager.IsConfigured)
                return Task.CompletedTask;

            // Check if log blocks are hidden via preferences
            if (!PreferencesManager.Value.LogBlocksVisible)
                return Task.CompletedTask;

            // Skip if playback is paused — the player's active view takes priority
            // while they are actively browsing. Only inject new data when watching live.
            if (PlayerControls != null && !PlayerControls.IsPlaying)
                return Task.CompletedTask;

            // Guard: Skip logs without TraceId (can't be grouped into blocks)
            if (string.IsNullOrEmpty(message.TraceId))
            {
                // Logs without a TraceId are dropped here, because blocks are keyed by TraceId and
                // a block cannot be found or created without one.
                Debug.LogWarning($"Log feed: Log has no TraceId — Body: {message.Body ?? "(null)"}, Service: {message.ServiceName ?? "(null)"}, Severity: {message.SeverityText ?? "(null)"} ({message.SeverityNumber})");
                return Task.CompletedTask;
            }

            // Check if this log belongs to an existing block (re-evaluate filters even for existing blocks)
            if (Blocks.ContainsKey(message.TraceId))
            {
                // Logs for a block that already exists skip the filters and go to the prioritized
                // queue, so a visible trace keeps filling even after filters change.
                NewPrioritizedMessages.Enqueue(message);
                var prioritizedCount = NewPrioritizedMessages.Count;
                // Warns at every multiple of 1000 queued messages as a backlog signal, not once
                // per message.
                if (prioritizedCount % 1000 == 0)
                    Debug.LogWarning($"New prioritized messages at {prioritizedCount}");
            }
            else
            {
                // New block — check filters before queuing
                if (!IsLogMatchingFilters(message))
                    return Task.CompletedTask;

                // Only new traces that pass the severity and machine filters are queued; rejected
                // ones are dropped, not deferred.
                NewMessages.Enqueue(message);
                var messageCount = NewMessages.Count;
                if (messageCount % 1000 == 0)
                    Debug.LogWarning($"New messages at {messageCount}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Coroutine that processes queued log messages over time
        /// </summary>
        protected override IEnumerator Populator()
        {
            // Returning early here leaves both queues untouched, so messages buffer instead of
            // being lost while playback is paused or unconfigured.
            return this.WhileApplicationPlaying(() =>
            {
                // Wait until preferences are configured before processing or consuming messages
                if (!PreferencesManager.IsConfigured)
                    return WaitConstants.WaitOneSecond;

                // Skip if playback is paused — the player's active view takes priority.
                // Also return early to skip queue consumption so buffered messages aren't
                // flushed into the scene while the player is away.
                if (PlayerControls != null && !PlayerControls.IsPlaying)
                    return WaitConstants.WaitOneSecond;

                // first pop off all the messages from the new prioritized messages
                var count = 0;
                IF.APM.Dto.Adx.Data.Log message;
                // Prioritized messages may use a budget of MaxConsumablesPerIteration times
                // PrioritizationFactor, e.g. 50 x 2 = 100.
                var maxPrioritizedConsumables = PreferencesManager.Value.MaxConsumablesPerIteration *
                                                PrioritizationFactor;

                // Dequeuing stops as soon as frame rate drops below the allowed level, leaving the
                // rest for later frames.
                while (count < maxPrioritizedConsumables && FpsMonitorControl.IsWithinAllowedFps &&
                       NewPrioritizedMessages.TryDequeue(out message))
                {
                    // Only successful adds count against the budget; logs that find no space on
                    // the map are dequeued and lost.
                    if (AddLog(message))
                        count++;
                }

                // New traces get whatever is left of the base budget; when prioritized work used
                // it all, the result is zero or negative and the second loop does not run.
                maxPrioritizedConsumables = PreferencesManager.Value.MaxConsumablesPerIteration - count;
                count = 0;

                while (count < maxPrioritizedConsumables && FpsMonitorControl.IsWithinAllowedFps &&
                       NewMessages.TryDequeue(out message))
                {
                    if (AddLog(message))
                        count++;
                }

                return WaitConstants.NoWait;
            });
        }

        /// <summary>
        /// Adds a log entry to the display
        /// </summary>
        private bool AddLog(IF.APM.Dto.Adx.Data.Log message)
        {
            // This is logged only; execution continues and Instantiate will then receive a null
            // prefab.
            if (Block == null)
                Debug.LogError("No Track stack assigned");

            // Severity 17 and above is error or fatal in the OpenTelemetry scale.
            if (LogToDebug && message.SeverityNumber >= 17)
            {
                Debug.LogWarning($"Grid: {message.Body}");
            }

            // Update trace block with log
            var updated = UpdateBlock(message);

            return updated;
        }

        #endregion

        /// <summary>
        /// Updates or creates a log block for the given log entry
        /// </summary>
        private bool UpdateBlock(IF.APM.Dto.Adx.Data.Log message)
        {
            var traceId = message.TraceId;
            if (Blocks.TryGetValue(traceId, out var inMemoryBlock))
            {
                // A destroyed block still in the dictionary compares equal to null in Unity; it is
                // removed, and a new block is created below for this trace.
                if (inMemoryBlock == null)
                {
                    Blocks.TryRemove(traceId, out _);
                }
                else
                {
                    inMemoryBlock.GetComponent<LogBlockControl>().AddLog(message);
                    inMemoryBlock.GetComponent<LogBlockEnrichmentControl>().AddMessage(message);
                    return true;
                }
            }

            // Reset gets called on queue change, which can cause cache misses on position.
            // temporary fix is to guarantee the same position by correlation id.
            var correlationId = TraceIdToCorrelationGuid(traceId);
            Vector3 blockPosition;
            int stackPosition;

            try
            {
                // Failure to find a free slot surfaces as an exception, which is turned into a
                // false return with no block created.
                blockPosition =
                    CohortMapProvider.GetCohortGridMap().MapProvider.GetNextAvailablePosition(correlationId,
                        out stackPosition, 0, 0, 0, message.Timestamp);
            }
            catch (Exception)
            {
                Debug.LogWarning($"No space on the map");
                return false;
            }

            // Each axis combines the grid cell times the shift and the stack index times the
            // offset, e.g. x 3, shift 2, offset 0.1, stack 2 gives 6.2.
            var shift = new Vector3(
                blockPosition.x * StackBlockXShift + StackBlockXOffset * stackPosition,
                blockPosition.y * StackBlockYShift + StackBlockYOffset * stackPosition,
                blockPosition.z * StackBlockZShift + StackBlockZOffset * stackPosition);

            // Create new log block
            var blockGameObject = Instantiate(Block,
                BlockGrid.transform.position,
                BlockGrid.transform.rotation, BlockGrid.transform);

            // Position and scale are set in local space, relative to BlockGrid, after parenting.
            blockGameObject.transform.localPosition = shift;
            blockGameObject.transform.localScale = Vector3.one * BlockScale;

            // Track and configure the block
            AddBlock(traceId, blockGameObject);
            var blockComponent = blockGameObject.GetComponent<LogBlockControl>();
            blockComponent.MapPosition = blockPosition;
            blockComponent.Parent = this;
            blockComponent.AddLog(message);

            var enrichmentComponent = blockGameObject.GetComponent<LogBlockEnrichmentControl>();
            enrichmentComponent.Parent = this;
            enrichmentComponent.AddMessage(message);

            return true;
        }

        /// <summary>
        /// Checks if a log entry matches the current active severity filters.
        /// </summary>
        private bool IsLogMatchingFilters(IF.APM.Dto.Adx.Data.Log log)
        {
            // With no log filters at all every log passes.
            var logFilters = FiltersManager.Filters.LogFilters;
            if (!logFilters.Any())
                return true;

            // Level and machine filters combine with AND; within each group any one match is
            // enough.
            if (logFilters.LogLevelFilters.Count > 0)
            {
                var matches = false;
                var severityLabel = GetSeverityLabel(log.SeverityNumber);
                foreach (var filter in logFilters.LogLevelFilters)
                {
                    if (string.Equals(filter.Label, severityLabel, StringComparison.OrdinalIgnoreCase))
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches)
                    return false;
            }

            if (logFilters.MachineNameFilters.Count > 0)
            {
                // A log without a host.name attribute matches only a machine filter whose value is
                // empty.
                var machineName = string.Empty;
                if (log.ResourceAttributes != null && log.ResourceAttributes.TryGetValue("host.name", out var hostName))
                    machineName = hostName?.ToString() ?? string.Empty;

                var matches = false;
                foreach (var filter in logFilters.MachineNameFilters)
                {
                    if (string.Equals(filter.Value, machineName, StringComparison.OrdinalIgnoreCase))
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Maps OTEL SeverityNumber to LogLevel label for filter matching.
        /// </summary>
        private static string GetSeverityLabel(int severityNumber)
        {
            return IF.APM.OpenTelemetry.Conventions.OtelSeverity.ToLabel(severityNumber);
        }

        private static Guid TraceIdToCorrelationGuid(string traceId)
        {
            // Trace ids shorter than 32 characters all map to Guid.Empty, and so share one
            // position key.
            if (string.IsNullOrEmpty(traceId) || traceId.Length < 32)
                return Guid.Empty;

            // Only the first 32 characters are parsed; if they are not hexadecimal, the id maps
            // to Guid.Empty.
            return Guid.TryParse(traceId.Substring(0, 32), out var guid) ? guid : Guid.Empty;
        }

    }
}
