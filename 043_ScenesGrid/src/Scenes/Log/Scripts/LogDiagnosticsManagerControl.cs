/*
 * Turns incoming log messages into blocks on the grid. The subscription set up in OnEnable only
 * sorts each message into one of two concurrent queues. Messages whose TraceId already has an
 * entry in Blocks go to the prioritized queue. Unseen TraceIds go to the new queue, and only when
 * they pass the log filters. The Populator coroutine drains both queues under a per-iteration
 * budget and an FPS check, so all block creation happens in UpdateBlock on Unity's main thread.
 * UpdateBlock either extends an existing block or places a new one through the cohort map.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Threading.Reactive.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UX.Scripts;
using Scenes.Grid.Scenes.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Log.Scripts
{
    using Log = IF.APM.Dto.Adx.Data.Log;

    [RequireComponent(typeof(FpsMonitorControl))]
    public class LogDiagnosticsManagerControl : GenericDiagnosticsManagerControl<Log>
    {
        #region Materials -----------------------------------------------------

        /// <summary>
        /// Each severity has a pair of materials, a normal one and an out-of-range variant.
        /// </summary>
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

        #endregion

        #region Falling Block Settings ----------------------------------------

        /// <summary>
        /// When true, incoming traffic gets the falling block visual effect.
        /// </summary>
        [Header("Falling Blocks")]
        [Tooltip("Enable falling block visual effect for incoming traffic")]
        public bool EnableFallingBlocks = true;

        #endregion

        #region Block Scaling -------------------------------------------------

        /// <summary>
        /// UpdateBlock applies this as a uniform local scale, so 0.5 gives every new block a scale
        /// of (0.5, 0.5, 0.5).
        /// </summary>
        [Header("Block Scale")]
        [Tooltip("Local scale applied to instantiated blocks")]
        public float BlockScale = 0.5f;

        #endregion

        #region MonoDisposable Members ----------------------------------------

        protected override string DiagnosticsLabel => "Log Feed Pipeline";
        /// <summary>
        /// The panel height grows with the number of lines, so 4 lines gives 30 + 4 * 22 = 118
        /// pixels.
        /// </summary>
        protected override Rect DiagnosticsRect(int lineCount) => new Rect(80, 300, 520, 30 + lineCount * 22);

        #endregion

        #region StrictMonoBehaviour Members -----------------------------------

        protected override void OnEnable()
        {
            base.OnEnable();

            // The subscription is tied to this component's lifetime through DisposeWith. The
            // coroutine that consumes the queues starts right after it.
            Receiver.LogReceived.SubscribeAsync(OnLogReceived).DisposeWith(this);

            StartCoroutine(Populator());
        }

        /// <summary>
        /// Only sorts the message into a queue and returns a completed task. Nothing is
        /// instantiated here, because Instantiate has to run on the main thread where the coroutine
        /// lives.
        /// </summary>
        private Task OnLogReceived(Log message, CancellationToken cancellationToken)
        {
            if (!PreferencesManager.IsConfigured) return Task.CompletedTask;
            if (!PreferencesManager.Value.LogBlocksVisible) return Task.CompletedTask;
            if (!ShouldAdmit(message.IsReplay())) return Task.CompletedTask;

            if (string.IsNullOrEmpty(message.TraceId))
            {
                Debug.LogWarning(
                    $"Log feed: Log has no TraceId — Body: {message.Body ?? "(null)"}, Service: {message.ServiceName ?? "(null)"}, "
                    + $"Severity: {message.SeverityText ?? "(null)"} ({message.SeverityNumber})");
                return Task.CompletedTask;
            }

            // A log for a TraceId that already has a block skips the filters entirely. Filters
            // only decide whether a new block is ever created.
            if (Blocks.ContainsKey(message.TraceId))
            {
                NewPrioritizedMessages.Enqueue(message);

                int count = NewPrioritizedMessages.Count;
                // Warns each time the backlog lands on a multiple of 1000, such as 1000 or 2000,
                // as a sign that the consumer is falling behind.
                if (count % 1000 == 0) Debug.LogWarning($"New prioritized messages at {count}");
            }
            else
            {
                // Only enqueue new blocks if they match the current filters.
                if (IsLogMatchingFilters(message))
                {
                    NewMessages.Enqueue(message);

                    int count = NewMessages.Count;
                    if (count % 1000 == 0) Debug.LogWarning($"New messages at {count}");
                }
            }

            return Task.CompletedTask;
        }

        #endregion

        #region IEnumeratorTask Members ---------------------------------------

        /// <summary>
        /// Waits a second between checks while preferences are not configured or the populator
        /// should not run. Otherwise it returns NoWait so draining continues on the next frame.
        /// </summary>
        protected override IEnumerator Populator() => this.WhileApplicationPlaying(() =>
        {
            if (!PreferencesManager.IsConfigured) return WaitConstants.WaitOneSecond;
            if (!ShouldRunPopulator()) return WaitConstants.WaitOneSecond;

            // Prioritized traffic trains first, up to a higher bound.
            int i = 0;
            // The prioritized budget is scaled. With MaxConsumablesPerIteration 100 and
            // PrioritizationFactor 2, up to 200 prioritized logs can be handled in one pass.
            float allowed = PreferencesManager.Value.MaxConsumablesPerIteration * PrioritizationFactor;
            // The loop stops early when FPS drops out of range. When AddLog fails, the message is
            // already dequeued, and it is not put back.
            for (; i < allowed && FpsMonitorControl.IsWithinAllowedFps && NewPrioritizedMessages.TryDequeue(out Log newPrioritizedMessage); i++)
                if (!AddLog(newPrioritizedMessage)) break;

            // Then pull new logs off the stack to make sure everything's loaded.
            allowed = PreferencesManager.Value.MaxConsumablesPerIteration - i;
            i = 0;
            for (; i < allowed && FpsMonitorControl.IsWithinAllowedFps && NewMessages.TryDequeue(out Log newMessage); i++)
                if (!AddLog(newMessage)) break;

            return WaitConstants.NoWait;
        });

        private bool AddLog(Log message)
        {
            if (!Block) Debug.LogError("No Track stack assigned");

            // Severity numbers from 17 upward cover the OpenTelemetry ERROR and FATAL ranges.
            if (LogToDebug && message.SeverityNumber >= 17 /* Error */)
                Debug.LogWarning($"Grid: {message.Body}");

            return UpdateBlock(message);
        }

        #endregion

        #region BlockUpdating -------------------------------------------------
        /// <summary>
        /// Returns false only when the map has no free position. That makes the populator stop
        /// draining for this pass.
        /// </summary>
        private bool UpdateBlock(Log message)
        {
            var id = message.TraceId;
            if (Blocks.TryGetValue(id, out var value))
            {
                // A null entry means the block's object is gone. The entry is removed, and the
                // method falls through to create a fresh block for the same TraceId.
                if (value == null)
                {
                    Blocks.TryRemove(id, out _);
                }
                else
                {
                    value.GetComponent<LogBlockControl>().AddLog(message);
                    value.GetComponent<LogBlockEnrichmentControl>().AddMessage(message);
                    return true;
                }
            }

            // Blocks are placed by a GUID taken from the TraceId, so logs that share a trace are
            // grouped on the map. The log timestamp is passed to the map as well.
            var correlationGuid = TraceIdToCorrelationGuid(id);
            Vector3 mapPosition;
            int subIndex;
            try
            {
                mapPosition = CohortMapProvider.GetCohortGridMap().MapProvider.GetNextAvailablePosition(correlationGuid, out subIndex, dt: message.Timestamp);
            }
            catch (Exception)
            {
                // Any exception from the map is treated as a full map.
                Debug.LogWarning("No space on the map");
                return false;
            }

            // Offset each sub-block slightly so stacked logs don't overlap perfectly
            var unitPosition = new Vector3(
                mapPosition.x * StackBlockXShift + StackBlockXOffset * subIndex,
                mapPosition.y * StackBlockYShift + StackBlockYOffset * subIndex,
                mapPosition.z * StackBlockZShift + StackBlockZOffset * subIndex);

            // Instantiated under BlockGrid so the local position and scale set below are relative
            // to the grid.
            var newBlock = Instantiate(Block, BlockGrid.transform.position, BlockGrid.transform.rotation, BlockGrid.transform);

            newBlock.transform.localPosition = unitPosition;
            newBlock.transform.localScale = Vector3.one * BlockScale;

            // Registering the block before feeding it the log means later logs with this TraceId
            // are queued as prioritized and appended here.
            AddBlock(id, newBlock);

            var control = newBlock.GetComponent<LogBlockControl>();
            control.MapPosition = mapPosition;
            control.Parent = this;
            control.AddLog(message);

            var enrichmentControl = newBlock.GetComponent<LogBlockEnrichmentControl>();
            enrichmentControl.Parent = this;
            enrichmentControl.AddMessage(message);

            return true;
        }

        /// <summary>
        /// Checks if the incoming log matches the current filter configuration.
        /// Supports filtering by log level and host name.
        /// </summary>
        /// <param name="log">Log to check</param>
        /// <returns>True if log should be accepted, false if filtered out</returns>
        private bool IsLogMatchingFilters(Log log)
        {
            var filters = FiltersManager.Filters.LogFilters;

            // No filters configured = accept all logs
            if (!filters.Any()) return true;

            // Level filters are ORed together, so one match is enough. An empty group is skipped,
            // and a log must pass every non-empty group.
            if (filters.LogLevelFilters.Count > 0)
            {
                bool severityMatched = false;
                string severityLabel = GetSeverityLabel(log.SeverityNumber);
                foreach (var levelFilter in filters.LogLevelFilters)
                {
                    if (levelFilter.IsMatch(log))
                    {
                        severityMatched = true;
                        break;
                    }
                }
                if (!severityMatched) return false;
            }

            // Machine-name filters follow the same rule: any single match passes. Each filter's
            // IsMatch receives the whole log.
            if (filters.MachineNameFilters.Count > 0)
            {
                // Extract the machine name from ResourceAttributes
                // (host.name is the standard OTEL resource key).
                string machineName = string.Empty;
                if (log.ResourceAttributes != null &&
                    log.ResourceAttributes.TryGetValue("host.name", out object hostVal))
                {
                    machineName = hostVal?.ToString() ?? string.Empty;
                }

                bool machineMatched = false;
                foreach (var machineFilter in filters.MachineNameFilters)
                {
                    if (machineFilter.IsMatch(log))
                    {
                        machineMatched = true;
                        break;
                    }
                }
                if (!machineMatched) return false;
            }

            return true;
        }

        /// <summary>
        /// Maps an OpenTelemetry severity number to its text label through the shared conventions
        /// helper.
        /// </summary>
        private static string GetSeverityLabel(int severityNumber) =>
            IF.APM.OpenTelemetry.Conventions.OtelSeverity.ToLabel(severityNumber);

        /// <summary>
        /// Every TraceId that is empty or shorter than 32 characters maps to Guid.Empty, so all
        /// such logs share one correlation key on the map.
        /// </summary>
        private static Guid TraceIdToCorrelationGuid(string traceId)
        {
            // Guid.TryParse accepts 32 hex digits with no separators, so only the first 32 characters
            // are used; non-hex text there maps to Guid.Empty.
            if (string.IsNullOrEmpty(traceId) || traceId.Length < 32)
                return Guid.Empty;
            return Guid.TryParse(traceId.Substring(0, 32), out var guid) ? guid : Guid.Empty;
        }

        #endregion
    }
}
