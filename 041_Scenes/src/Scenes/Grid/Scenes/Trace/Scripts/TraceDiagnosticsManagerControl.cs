/*
 * Turns spans from the feed subscription into grid blocks, one block per trace id. OnSpanReceived
 * only counts spans, drops some and queues the rest. A span whose trace already has a block goes
 * to NewPrioritizedMessages without a filter check. A span for a new trace must pass the active
 * filters and then goes to NewMessages. The Populator coroutine drains the prioritized queue first
 * under a larger budget, then the new queue with what is left. UpdateBlock either adds the span to
 * an existing block or takes a cohort map position and instantiates a block. A filter change
 * restarts a pass that flags blocks with no matching span for destruction.
 */
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.App;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Scripts;
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    /// <summary>
    /// Unity adds a SpanTrailControl whenever this component is added to a GameObject.
    /// </summary>
    [RequireComponent(typeof(SpanTrailControl))]
    public class TraceDiagnosticsManagerControl : GenericDiagnosticsManagerControl<Span>
    {
        [Header("Falling Blocks")]
        [Tooltip("Enable falling block visual effect for incoming traffic")]
        public bool EnableFallingBlocks = true;

        [Header("Block Scale")]
        [Tooltip("Local scale applied to instantiated blocks")]
        public float BlockScale = 0.5f;

        /// <summary>
        /// TraceBlockEnrichmentControl.UpdateMaterial reads the five plain stage materials from
        /// here, one per stage.
        /// </summary>
        public Material PublishedMaterial;
        public Material OutOfRangePublishedMaterial;
        public Material ReceivedMaterial;
        public Material OutOfRangeReceivedMaterial;
        public Material ProcessedMaterial;
        public Material OutOfRangeProcessedMaterial;
        public Material FailedMaterial;
        public Material OutOfRangeFailedMaterial;
        public Material LostMaterial;
        public Material OutOfRangeLostMaterial;

        private SpanTrailControl _traceTrail;
        private SpanHighlighterControl _traceHighligher;
        private ILogger _logger;

        // Diagnostics counters
        private int _diagReceivedCount;
        /// <summary>
        /// Each counter is incremented at a single decision point in OnSpanReceived or UpdateBlock
        /// and is only read by DiagnosticsDetail.
        /// </summary>
        private int _diagInternalCount;
        private int _diagCreatedCount;
        private int _diagExistingCount;
        private int _diagNoSpaceCount;
        private int _diagExceptionCount;
        private int _diagNoTraceIdCount;
        private int _diagPingCount;
        /// <summary>
        /// Trace ids requeued during the current prioritized pass; it is cleared at the start of
        /// each pass so that a full cycle through the queue can be detected.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _visited = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Handle to the running filter pass, so that a newer filter change can stop it.
        /// </summary>
        private Coroutine _filterCoroutine;

        public SpanTrailControl TraceTrail => _traceTrail;
        public SpanHighlighterControl TraceHighlighter => _traceHighligher;
        protected override string DiagnosticsLabel => "Trace Feed Pipeline";
        protected override string DiagnosticsDetail
        {
            get
            {
                // Processed counts only spans handled by UpdateBlock. Dropped spans appear only in
                // Received, and spans that failed for lack of space wait in a queue. For example,
                // Received 10 with 2 created, 5 updated and 1 internal shows Processed 8.
                var processed = _diagInternalCount + _diagCreatedCount + _diagExistingCount;
                return $"Received: {_diagReceivedCount}  Processed: {processed}\n"
                     + $"Created: {_diagCreatedCount}  Updated: {_diagExistingCount}  Internal: {_diagInternalCount}\n"
                     + $"NoSpace: {_diagNoSpaceCount}  NoTraceId: {_diagNoTraceIdCount}  Ping: {_diagPingCount}";
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The logger, trail and highlighter are fetched before the subscriptions, because the
            // span handler and UpdateBlock use them.
            _logger = this.GetLogger();
            _traceTrail = this.GetSingleInstanceComponent<SpanTrailControl>();
            _traceHighligher = this.GetSingleInstanceComponent<SpanHighlighterControl>();

            // DisposeWith ties the subscription's lifetime to this component.
            Receiver.SpanReceived
                    .SubscribeAsync(OnSpanReceived)
                    .DisposeWith(this);

            FiltersManager.FiltersUpdated
                          .Subscribe(OnFiltersUpdated)
                          .DisposeWith(this);

            // The coroutine is started on every enable.
            StartCoroutine(Populator());
        }

        /// <summary>
        /// Does no block work itself and always returns a completed task; the Populator coroutine
        /// consumes the queues filled here.
        /// </summary>
        private Task OnSpanReceived(Span message, CancellationToken cancellationToken)
        {
            // Counted before any check, so Received includes every span dropped below.
            _diagReceivedCount++;

            if (!PreferencesManager.IsConfigured)
                return Task.CompletedTask;

            if (!PreferencesManager.Value.TraceBlocksVisible)
                return Task.CompletedTask;

            // Spans arriving while playback is paused are discarded, not buffered.
            if (PlayerControls != null && !PlayerControls.IsPlaying)
                return Task.CompletedTask;

            // Drop (but count) spans without a TraceId — log details so we can
            // distinguish normal heartbeat pings from unexpected real spans.
            if (string.IsNullOrEmpty(message.TraceId))
            {
                _diagNoTraceIdCount++;

                // A ping is recognised by the resource attribute "override" equal to "ping",
                // compared without regard to case.
                var isPing = message.ResourceAttributes != null
                             && message.ResourceAttributes.TryGetValue("override", out var overrideValue)
                             && string.Equals(overrideValue?.ToString(), "ping", StringComparison.OrdinalIgnoreCase);

                var resourceDict = message.ResourceAttributes != null
                    ? string.Join(", ", message.ResourceAttributes.Select(kv => $"{kv.Key}={kv.Value}"))
                    : "(none)";

                var attrDict = message.Attributes != null
                    ? string.Join(", ", message.Attributes.Select(kv => $"{kv.Key}={kv.Value}"))
                    : "(none)";

                if (isPing)
                {
                    _diagPingCount++;
                    _logger.LogDebug(
                        "Trace feed: Ignoring ping span (count: {PingCount}) — ResourceAttributes: [{ResourceAttributes}], Attributes: [{Attributes}]",
                        _diagPingCount,
                        resourceDict,
                        attrDict);
                }
                else
                {
                    _logger.LogWarning(
                        "Trace feed: Span has no TraceId (non-ping, count: {NoTraceIdCount}) — Name: {SpanName}, Service: {ServiceName}, SpanId: {SpanId}, ParentSpanId: {ParentSpanId}, Kind: {SpanKind}, StatusCode: {StatusCode}, StartTime: {StartTime:O}, EndTime: {EndTime:O}, DurationMs: {DurationMs}, ResourceAttributes: [{ResourceAttributes}], Attributes: [{Attributes}]",
                        _diagNoTraceIdCount,
                        message.SpanName ?? "(null)",
                        message.ServiceName ?? "(null)",
                        message.SpanId ?? "(null)",
                        message.ParentSpanId ?? "(null)",
                        message.SpanKind,
                        message.StatusCode,
                        message.StartTime,
                        message.EndTime,
                        message.DurationMs,
                        resourceDict,
                        attrDict);
                }

                return Task.CompletedTask;
            }

            // Spans for traces that already have a block skip the filter, so a visible block keeps
            // growing whatever the filters are.
            if (Blocks.ContainsKey(message.TraceId))
            {
                NewPrioritizedMessages.Enqueue(message);

                var prioritizedMessages = NewPrioritizedMessages.Count;
                // The count is read after the enqueue; a warning fires each time it lands exactly
                // on a multiple of 1000, such as 1000 or 2000.
                if (prioritizedMessages % 1000 == 0)
                    Debug.LogWarning($"New prioritized messages at {prioritizedMessages}");
            }
            else
            {
                // new spans get filter check before queuing
                if (!IsSpanMatchingFilters(message))
                    return Task.CompletedTask;

                NewMessages.Enqueue(message);
                var messages = NewMessages.Count;
                if (messages % 1000 == 0)
                    Debug.LogWarning($"New messages at {messages}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true if the span matches the currently active filters,
        /// or if no filters are active.
        /// </summary>
        private bool IsSpanMatchingFilters(Span span)
        {
            var filters = FiltersManager.Filters.TraceFilters;
            // When no filter is active, every span matches.
            if (!filters.Any())
                return true;

            // Machine name filter
            if (filters.MachineNameFilters.Count > 0)
            {
                // A missing host.name becomes an empty string, which matches only a filter whose
                // value is empty.
                var machineName = span.ResourceAttributes != null && span.ResourceAttributes.TryGetValue("host.name", out var mn)
                    ? mn?.ToString() ?? string.Empty
                    : string.Empty;
                var machineMatch = false;
                foreach (var f in filters.MachineNameFilters)
                {
                    if (string.Equals(f.Value, machineName, StringComparison.OrdinalIgnoreCase))
                    {
                        machineMatch = true;
                        break;
                    }
                }

                if (!machineMatch)
                    return false;
            }

            // Stage filter
            if (filters.StageFilters.Count > 0)
            {
                var stage = span.GetStage();
                var stageMatch = false;
                foreach (var f in filters.StageFilters)
                {
                    if (f.Value == stage)
                    {
                        stageMatch = true;
                        break;
                    }
                }

                if (!stageMatch)
                    return false;
            }

            // Tag filter — match against span Attributes keys or values
            if (filters.TagFilters.Count > 0)
            {
                // A tag filter matches an attribute key or a value's string form, ignoring case; a
                // span without attributes fails any tag filter.
                if (span.Attributes == null || span.Attributes.Count == 0)
                    return false;

                var tagMatch = false;
                foreach (var tagFilter in filters.TagFilters)
                {
                    foreach (var attr in span.Attributes)
                    {
                        if (string.Equals(tagFilter.Value, attr.Key, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(tagFilter.Value, attr.Value?.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            tagMatch = true;
                            break;
                        }
                    }

                    if (tagMatch)
                        break;
                }

                if (!tagMatch)
                    return false;
            }

            return true;
        }

        protected override IEnumerator Populator()
        {
            // The lambda returns how long to wait before it runs again: one second while
            // preferences are unconfigured or playback is paused, no wait after a draining pass.
            return this.WhileApplicationPlaying(
                () =>
                {
                    if (!PreferencesManager.IsConfigured)
                        return WaitConstants.WaitOneSecond;

                    if (PlayerControls != null && !PlayerControls.IsPlaying)
                        return WaitConstants.WaitOneSecond;

                    var iterationCounter = 0;
                    _visited.Clear();
                    // single message variable, we need other "view" on the data
                    Span message;

                    // Prioritized budget, e.g. MaxConsumablesPerIteration 50 with
                    // PrioritizationFactor 2 allows up to 100 dequeues.
                    var maxrun = PreferencesManager.Value.MaxConsumablesPerIteration * PrioritizationFactor;
                    while (iterationCounter < maxrun
                           && FpsMonitorControl.IsWithinAllowedFps
                           && NewPrioritizedMessages.TryDequeue(out message))
                    {
                        // A trace id seen twice in one pass means the queue has cycled back to
                        // spans that already failed. The span moves to NewMessages and the pass
                        // stops, so that failing spans do not keep cycling.
                        if (_visited.Contains(message.TraceId))
                        {
                            NewMessages.Enqueue(message);
                            _visited.Clear();
                            break;
                        }

                        // A failure also uses up budget, so a full map cannot make this loop run
                        // past maxrun.
                        if (AddTrace(message))
                        {
                            iterationCounter++;
                        }

                        else
                        {
                            NewPrioritizedMessages.Enqueue(message);
                            _visited.Add(message.TraceId);
                            iterationCounter++;
                        }
                    }

                    // The new-message budget is what remains. For example, 50 - 30 = 20; if the
                    // prioritized loop used more than 50, maxrun is negative and this loop does
                    // not run.
                    maxrun = PreferencesManager.Value.MaxConsumablesPerIteration - iterationCounter;
                    iterationCounter = 0;
                    while (iterationCounter < maxrun
                           && FpsMonitorControl.IsWithinAllowedFps
                           && NewMessages.TryDequeue(out message))
                    {
                        if (AddTrace(message))
                        {
                            iterationCounter++;
                        }

                        else
                        {
                            // A new span that failed becomes a prioritized span and is retried
                            // first on the next pass.
                            NewPrioritizedMessages.Enqueue(message);
                            iterationCounter++;
                        }
                    }

                    return WaitConstants.NoWait;
                }
            );
        }

        private bool AddTrace(Span message)
        {
            // Only logs; processing continues.
            if (Block == null)
                Debug.LogError("No Track stack assigned");

            if (LogToDebug && message.HasError())
                Debug.LogWarning("Grid: Error span " + message.SpanName);

            // The result is false only when the map has no free position; every other outcome
            // counts as handled.
            return UpdateBlock(message);
        }

        private bool UpdateBlock(Span message)
        {
            var traceId = message.TraceId;

            // Existing block — add span + enrichment
            if (Blocks.TryGetValue(traceId, out var existingBlock))
            {
                // A destroyed block compares equal to null in Unity. Its entry is removed, and the
                // span falls through to be handled as a new trace.
                if (existingBlock == null)
                {
                    Blocks.TryRemove(traceId, out var ignore);
                }
                else
                {
                    var blockControl = existingBlock.GetComponent<TraceBlockControl>();
                    blockControl.AddSpan(message);

                    // Update enrichment overlay
                    var enrichment = existingBlock.GetComponent<TraceBlockEnrichmentControl>();
                    enrichment.AddMessage(message);

                    _diagExistingCount++;

                    return true;
                }
            }

            // Skip internal SDK spans — don't grid or trail them, but count
            if (message.IsInternal())
            {
                _diagInternalCount++;
                return true;
            }

            var guid = TraceIdToCorrelationGuid(traceId);
            Vector3 mapPosition;
            int mapLayer;
            try
            {
                // Any exception from the map provider counts as "no space". The false result sends
                // the span back to the prioritized queue.
                mapPosition = CohortMapProvider.GetCohortGridMap()
                    .MapProvider
                    .GetNextAvailablePosition(guid, out mapLayer, startDate: message.StartTime);
            }
            catch (Exception e)
            {
                _diagNoSpaceCount++;
                Debug.LogWarning("No space on the map: " + e.Message);
                return false;
            }

            // Offset each map layer along Y (and X/Z via configurable multipliers) so traces
            // on successive layers are visually separated on the same grid cell.
            var blockMapPosition = new Vector3(
                mapPosition.x * StackBlockXShift + (StackBlockXOffset * mapLayer),
                mapPosition.y * StackBlockYShift + (StackBlockYOffset * mapLayer),
                mapPosition.z * StackBlockZShift + (StackBlockZOffset * mapLayer)
            );

            // Parented to BlockGrid; the next line replaces the world position with a local grid
            // position.
            var block = Instantiate(Block, BlockGrid.transform.position, BlockGrid.transform.rotation, BlockGrid.transform);
            block.transform.localPosition = blockMapPosition;
            block.transform.localScale = Vector3.one * BlockScale;
            // Once registered, later spans of this trace find the block in Blocks and take the
            // prioritized path in OnSpanReceived.
            AddBlock(traceId, block);
            _diagCreatedCount++;

            // add trail
            TraceTrail.AddTrail(message.SpanName, block.transform);

            // initialize block control
            var blockCtrl = block.GetComponent<TraceBlockControl>();
            // Keeps the raw map coordinates, not the shifted local position.
            blockCtrl.MapPosition = mapPosition;
            blockCtrl.Parent = this;
            blockCtrl.AddSpan(message);

            // initialize enrichment
            var enr = block.GetComponent<TraceBlockEnrichmentControl>();
            enr.Parent = this;
            enr.AddMessage(message);

            return true;
        }

        /// <summary>
        /// A 32-character hex prefix parses in the Guid "N" form; for a longer id, only its first
        /// 32 characters are used.
        /// </summary>
        private static Guid TraceIdToCorrelationGuid(string traceId)
        {
            // Ids shorter than 32 characters map to Guid.Empty; a longer id with non-hex
            // characters also maps to Guid.Empty.
            if (string.IsNullOrEmpty(traceId) || traceId.Length < 32)
                return Guid.Empty;

            return Guid.TryParse(traceId.Substring(0, 32), out var parsed) ? parsed : Guid.Empty;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            TraceTrail?.Clear();
        }

        private void OnFiltersUpdated(Noop noop)
        {
            // Only the newest filter set is applied, because a pass still running with old filters
            // is stopped first.
            if (_filterCoroutine != null)
                StopCoroutine(_filterCoroutine);
            _filterCoroutine = StartCoroutine(ApplyCurrentFilterInBackground());
        }

        private IEnumerator ApplyCurrentFilterInBackground()
        {
            // Handles one block per frame, using yield return null. Blocks are only ever flagged,
            // never unflagged, so loosening the filters does not restore blocks that were already
            // flagged.
            foreach (var item in Blocks.Values)
            {
                try
                {
                    if (item == null || !item.TryGetComponent<TraceBlockControl>(out var interactor))
                        continue;

                    if (!HasAnyMatchingSpan(interactor))
                    {
                        // Flag for deferred destruction.
                        interactor.DestroyRequested = true;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                yield return null;
            }
        }

        /// <summary>
        /// Checks whether any span in the block matches the current filters.
        /// Returns true if no filters are active (everything passes).
        /// </summary>
        private bool HasAnyMatchingSpan(TraceBlockControl interactor)
        {
            // An early exit avoids walking the spans when no filter is active.
            if (!FiltersManager.Filters.TraceFilters.Any())
                return true;

            foreach (var span in interactor.Spans)
            {
                if (IsSpanMatchingFilters(span))
                    return true;
            }

            return false;
        }
    }
}
