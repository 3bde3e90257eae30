using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Threading.Reactive.Scripts;
using IF.Unity.Camera.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Portal.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Input.Scripts;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    /// <summary>
    /// Drives the trace grid: spans arrive on the receiver thread into queues, and a coroutine
    /// drains them into blocks keyed by trace id, subject to a per-iteration budget and the FPS
    /// monitor.
    /// </summary>
    [RequireComponent(typeof(SpanTrailControl))]
    public class TraceDiagnosticsManagerControl : GenericDiagnosticsManagerControl<Span>
    {
        [Header("Falling Blocks"), Tooltip("Enable falling block visual effect for incoming traffic")]
        public bool EnableFallingBlocks = true;

        [Header("Block Scale"), Tooltip("Local scale applied to instantiated blocks")]
        public float BlockScale = 0.5f;

        public Material PublishedMaterial;

        public Material OutOfRangePublishedMaterial;

        public Material ProcessedMaterial;

        public Material OutOfRangeProcessedMaterial;

        public Material FailedMaterial;

        public Material OutOfRangeFailedMaterial;

        public Material LostMaterial;

        public Material OutOfRangeLostMaterial;

        private SpanTrailControl _traceTrail;

        private SpanHighlighterControl _traceHighligher;

        private ILogger _logger;

        // Diagnostic counters
        private int _diagReceivedCount;
        /// <summary>
        /// Internal, created and updated counts together make up the "Processed" figure in the
        /// diagnostics text, so every span that reaches a block or is skipped as internal lands in
        /// exactly one of them.
        /// </summary>
        private int _diagInternalCount;
        private int _diagCreatedCount;
        private int _diagExistingCount;
        /// <summary>
        /// Counts failed placements, so one span retried across several iterations can raise this
        /// more than once.
        /// </summary>
        private int _diagNoSpaceCount;
        private int _diagExceptionCount;
        private int _diagNoTraceIdCount;
        private int _diagPingCount;

        // Coroutine for filter transitions
        private Coroutine _filterCoroutine;

        public SpanTrailControl TraceTrail => _traceTrail;

        public SpanHighlighterControl TraceHighlighter => _traceHighligher;

        protected override string DiagnosticsLabel => "Trace Feed Pipeline";

        protected override string DiagnosticsDetail =>
            $"Received: {_diagReceivedCount}  Processed: {_diagInternalCount + _diagCreatedCount + _diagExistingCount}\n" +
            $"Created: {_diagCreatedCount}  Updated: {_diagExistingCount}  Internal: {_diagInternalCount}\n" +
            $"NoSpace: {_diagNoSpaceCount}  NoTraceId: {_diagNoTraceIdCount}  Ping: {_diagPingCount}";

        /// <summary>
        /// Subscriptions are tied to this component's lifetime through DisposeWith, and the
        /// populator coroutine starts last so that the trail, highlighter and logger are already
        /// set when it first runs.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            _logger = this.GetLogger();

            // Setup trace trail
            _traceTrail = this.GetSingleInstanceComponent<SpanTrailControl>();
            _traceHighligher = this.GetSingleInstanceComponent<SpanHighlighterControl>();

            // Subscribe to incoming traffic
            Receiver.SpanReceived.SubscribeAsync(OnSpanReceived).DisposeWith(this);

            FiltersManager.FiltersUpdated.Subscribe(OnFiltersUpdated).DisposeWith(this);

            StartCoroutine(Populator());
        }

        /// <summary>
        /// Runs on every incoming span and only sorts it into a queue; all Unity object work
        /// happens later in UpdateBlockInGrid. The received counter is raised before any early
        /// exit, so it also counts spans dropped by preferences or admission.
        /// </summary>
        private Task OnSpanReceived(Span message, CancellationToken cancellationToken)
        {
            _diagReceivedCount++;

            // Abort if still waiting for app initialization
            if (!PreferencesManager.IsConfigured)
            {
                return Task.CompletedTask;
            }

            if (!PreferencesManager.Value.TraceBlocksVisible)
            {
                return Task.CompletedTask;
            }

            // Abort if server has live traffic off and span is not a replay
            if (!ShouldAdmit(message.IsReplay()))
            {
                return Task.CompletedTask;
            }

            // Abort if span has no trace id
            if (string.IsNullOrEmpty(message.TraceId))
            {
                // A span without a trace id cannot be keyed to a block, so it is counted and
                // logged but never queued. A ping override is logged at debug level only, so
                // expected pings do not produce warnings.
                _diagNoTraceIdCount++;

                // Extract ping override from resource attributes (can be object or string)
                bool isPingOverride = message.ResourceAttributes != null &&
                                      message.ResourceAttributes.TryGetValue("override", out var overrideValue) &&
                                      string.Equals(overrideValue?.ToString(), "ping", StringComparison.OrdinalIgnoreCase);

                // Log detailed info about the span for debugging
                string resourceAttrs = message.ResourceAttributes != null
                    ? string.Join(", ", message.ResourceAttributes.Select(kv => $"{kv.Key}={kv.Value}"))
                    : "(none)";
                string attrs = message.Attributes != null
                    ? string.Join(", ", message.Attributes.Select(kv => $"{kv.Key}={kv.Value}"))
                    : "(none)";

                if (isPingOverride)
                {
                    _diagPingCount++;
                    _logger.LogDebug(
                        "Trace feed: Ignoring ping span (count: {PingCount}) — ResourceAttributes: [{ResourceAttributes}], Attributes: [{Attributes}]",
                        _diagPingCount, resourceAttrs, attrs);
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
                        resourceAttrs,
                        attrs);
                }

                return Task.CompletedTask;
            }

            // A span whose trace already has a block skips the filter, so a trace that is shown
            // keeps gathering all its spans even when later spans would not match.
            if (Blocks.ContainsKey(message.TraceId))
            {
                // Prioritize spans for traces already on the grid (bypasses filter)
                NewPrioritizedMessages.Enqueue(message);
                var count = NewPrioritizedMessages.Count;
                // Warns once per 1000 items of queue depth, for example at 1000, 2000 and so on,
                // rather than on every enqueue.
                if (count % 1000 == 0)
                {
                    Debug.LogWarning($"New prioritized messages at {count}");
                }
            }
            else
            {
                // Apply filter check only for new spans
                if (!IsSpanMatchingFilters(message))
                {
                    return Task.CompletedTask;
                }

                NewMessages.Enqueue(message);
                var count = NewMessages.Count;
                if (count % 1000 == 0)
                {
                    Debug.LogWarning($"New messages at {count}");
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks if a span matches the current filters.
        /// Machine name: matches span.ResourceAttributes["host.name"]
        /// Stage: matches span stage based on http.route
        /// Tag: matches the span attribute under the filter's key; Duration: the span's duration.
        /// Each filter applies its own operator; within one kind any filter may match.
        /// </summary>
        private bool IsSpanMatchingFilters(Span span)
        {
            var spanFilters = FiltersManager.Filters.TraceFilters;
            if (!spanFilters.Any())
            {
                return true;
            }

            // Check machine name filter
            if (spanFilters.MachineNameFilters.Count > 0)
            {
                // A span with no host.name is compared as an empty string, so it matches only a
                // filter whose value is empty.
                var hostName = string.Empty;
                if (span.ResourceAttributes != null && span.ResourceAttributes.TryGetValue("host.name", out var value))
                {
                    hostName = value?.ToString() ?? string.Empty;
                }

                var machineNameMatched = false;
                foreach (var filter in spanFilters.MachineNameFilters)
                {
                    if (filter.IsMatch(span))
                    {
                        machineNameMatched = true;
                        break;
                    }
                }

                if (!machineNameMatched)
                {
                    return false;
                }
            }

            // Check stage filter
            if (spanFilters.StageFilters.Count > 0)
            {
                var spanStage = span.GetStage();
                var stageMatched = false;
                foreach (var filter in spanFilters.StageFilters)
                {
                    if (filter.IsMatch(span))
                    {
                        stageMatched = true;
                        break;
                    }
                }

                if (!stageMatched)
                {
                    return false;
                }
            }

            // Check tag filter
            if (spanFilters.TagFilters.Count > 0)
            {
                // Each tag filter checks its own key with its own operator.
                var tagMatched = spanFilters.TagFilters.Any(filter => filter.IsMatch(span));

                if (!tagMatched)
                {
                    return false;
                }
            }

            // Duration filters compare the span's duration in their own unit.
            if (spanFilters.DurationFilters.Count > 0 && !spanFilters.DurationFilters.Any(filter => filter.IsMatch(span)))
            {
                return false;
            }

            return true;
        }

        protected override IEnumerator Populator()
        {
            return this.WhileApplicationPlaying(UpdateBlockInGrid);
        }

        /// <summary>
        /// Returns false only when no grid position was found, and the caller then requeues the
        /// span.
        /// </summary>
        private bool AddTrace(Span message)
        {
            if (Block == null)
            {
                Debug.LogError($"No Track stack assigned");
            }
            if (LogToDebug && message.HasError())
            {
                Debug.LogWarning($"Grid: Error span {message.SpanName}");
            }

            var retval = UpdateBlock(message);
            return retval;
        }

        /// <summary>
        /// Tries to get the trace block component for a given trace ID.
        /// </summary>
        /// <param name="traceId">The trace ID to look up.</param>
        /// <param name="traceBlock">The trace block control if found.</param>
        /// <returns>True if the trace block was found.</returns>
        public bool TryGetTraceBlock(string traceId, out TraceBlockControl traceBlock)
        {
            traceBlock = null;

            if (string.IsNullOrEmpty(traceId))
            {
                return false;
            }

            if (!TryGetBlock(traceId, out var block) || block == null)
            {
                return false;
            }

            traceBlock = block.GetComponent<TraceBlockControl>();
            return traceBlock != null;
        }

        /// <summary>
        /// Returns true once the span is handled: added to an existing block, skipped as internal,
        /// or given a new block. Returns false only when placement throws.
        /// </summary>
        private bool UpdateBlock(Span message)
        {
            var traceId = message.TraceId;

            if (Blocks.TryGetValue(traceId, out var block))
            {
                // A destroyed Unity object compares equal to null, so a stale entry is removed
                // here and the span falls through to create a fresh block in the same call.
                if (block == null)
                {
                    // remove broken blocks, let trace get recreated next iteration
                    Blocks.TryRemove(traceId, out var _);
                }
                else
                {
                    // update existing block
                    block.GetComponent<TraceBlockControl>().AddSpan(message);
                    block.GetComponent<TraceBlockEnrichmentControl>().AddMessage(message);
                    _diagExistingCount++;
                    return true;
                }
            }

            // Abort if span is internal
            if (message.IsInternal())
            {
                // Internal spans create no block, but they return true so the caller does not
                // retry them.
                _diagInternalCount++;
                return true;
            }

            // Abort if there is no space available on the map
            var correlationGuid = TraceIdToCorrelationGuid(traceId);

            // Placement is driven by the GUID taken from the trace id, so spans of the same trace
            // aim for the same cell.
            Vector3 objectPosition;
            int spiralRing;

            try
            {
                // Timestamp is used as hash seed for so-called stable placement.
                // In short: a trace should always appear in the same cube.
                objectPosition = CohortMapProvider.GetCohortGridMap().MapProvider.GetNextAvailablePosition(
                    correlationGuid,
                    out spiralRing,
                    0, 0, 0,
                    message.StartTime);
            }
            catch (Exception e)
            {
                _diagNoSpaceCount++;
                Debug.LogWarning($"No space on the map: {e.Message}");
                return false;
            }

            // Each ring adds a fixed offset on top of the cell spacing. For example, cell x 3 with
            // shift 2, offset 0.5 and ring 1 gives 3*2+0.5*1 = 6.5.
            var position = new Vector3(
                objectPosition.x * StackBlockXShift + StackBlockXOffset * spiralRing,
                objectPosition.y * StackBlockYShift + StackBlockYOffset * spiralRing,
                objectPosition.z * StackBlockZShift + StackBlockZOffset * spiralRing);

            // create new block
            var block2 = Instantiate(Block, BlockGrid.transform.position, BlockGrid.transform.rotation, BlockGrid.transform);

            block2.transform.localPosition = position;

            block2.transform.localScale = Vector3.one * BlockScale;

            // The block is registered before its controls receive the span, so later spans of this
            // trace go down the prioritized path.
            AddBlock(traceId, block2);

            _diagCreatedCount++;

            // Track Span Trail
            TraceTrail.AddTrail(message.SpanName, block2.transform);

            // add trace to block
            var traceBlockControl = block2.GetComponent<TraceBlockControl>();
            traceBlockControl.MapPosition = objectPosition;
            traceBlockControl.Parent = this;
            traceBlockControl.AddSpan(message);

            // Initialize and set parent on enrichment control to aggregate metrics and logs
            var enrichmentControl = block2.GetComponent<TraceBlockEnrichmentControl>();
            enrichmentControl.Parent = this;
            enrichmentControl.AddMessage(message);

            return true;
        }

        /// <summary>
        /// Converts a W3C trace ID (32-char hex = 128 bits) to a lossless GUID.
        /// Uses the first 32 hex chars directly as the GUID bytes.
        /// </summary>
        private static Guid TraceIdToCorrelationGuid(string traceId)
        {
            if (string.IsNullOrEmpty(traceId) || traceId.Length < 32)
            {
                return Guid.Empty;
            }

            return Guid.TryParse(traceId.Substring(0, 32), out var guid) ? guid : Guid.Empty;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            TraceTrail?.Clear();
        }

        /// <summary>
        /// Only one re-evaluation runs at a time; a new filter change stops the current pass and
        /// starts over against the latest filters.
        /// </summary>
        private void OnFiltersUpdated(Noop noop)
        {
            // Cancel any ongoing filter transition
            if (_filterCoroutine != null)
            {
                StopCoroutine(_filterCoroutine);
            }

            // Start background filter re-evaluation
            _filterCoroutine = StartCoroutine(ApplyCurrentFilterInBackground());
        }

        /// <summary>
        /// Re-evaluates all existing blocks against the new filter criteria.
        /// Blocks that have no matching spans are flagged for destruction.
        /// Runs in background across multiple frames to avoid blocking.
        /// </summary>
        private IEnumerator ApplyCurrentFilterInBackground()
        {
            // Handles one block per frame. Blocks are only flagged through DestroyRequested and
            // never removed here, which keeps the dictionary unchanged while this loop runs over
            // it.
            foreach (var blockGo in Blocks.Values)
            {
                try
                {
                    if (blockGo == null || !blockGo.TryGetComponent<TraceBlockControl>(out var interactor))
                    {
                        continue;
                    }

                    // Destroy blocks that have no matching spans for the new filter
                    if (!HasAnyMatchingSpan(interactor))
                    {
                        interactor.DestroyRequested = true;
                    }
                }
                catch (Exception)
                {
                }

                // An exception for one block is swallowed, so one bad block does not end the pass
                // for the others.
                yield return null;
            }
        }

        /// <summary>
        /// Checks if any span in the collection matches the current filters.
        /// Empty filters means all spans match.
        /// </summary>
        private bool HasAnyMatchingSpan(TraceBlockControl interactor)
        {
            // Returns true straight away with no filters set, which avoids walking every span.
            if (!FiltersManager.Filters.TraceFilters.Any())
            {
                return true;
            }

            foreach (var span in interactor.Spans)
            {
                if (IsSpanMatchingFilters(span))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Holds trace ids already retried during this iteration, so a span that keeps failing
        /// cannot loop on the prioritized queue forever.
        /// </summary>
        private readonly HashSet<string> _visited = new HashSet<string>();

        private YieldInstruction UpdateBlockInGrid()
        {
            // Do nothing while application not configured
            if (!PreferencesManager.IsConfigured)
            {
                return WaitConstants.WaitOneSecond;
            }

            // Do nothing if next update is not due
            if (!ShouldRunPopulator())
            {
                return WaitConstants.WaitOneSecond;
            }

            // Select spans and update grid every n-seconds
            int msgCounter = 0;

            // Do prioritized messages first
            _visited.Clear();

            // The prioritized queue takes a share of the budget set by PrioritizationFactor. For
            // example, 100 consumables with a factor of 0.3 gives 30 prioritized slots.
            var budget = (int)(PreferencesManager.Value.MaxConsumablesPerIteration * PrioritizationFactor);
            while (msgCounter < budget && FpsMonitorControl.IsWithinAllowedFps)
            {
                if (!NewPrioritizedMessages.TryDequeue(out var msgModel))
                {
                    break;
                }

                // max budget reached or cycling, lets return
                if (_visited.Contains(msgModel.TraceId))
                {
                    // Hitting the same trace twice means every span left in the queue has already
                    // failed this round. The current span moves to the normal queue and the round
                    // stops.
                    NewMessages.Enqueue(msgModel);
                    _visited.Clear();
                    break;
                }

                var result = AddTrace(msgModel);

                if (result)
                {
                    msgCounter++;
                }
                else
                {
                    // A failed span is retried later in the prioritized queue and still uses up
                    // budget, so a full grid cannot hold the coroutine in this loop.
                    NewPrioritizedMessages.Enqueue(msgModel);
                    _visited.Add(msgModel.TraceId);
                    // Count as progress to avoid stalling the coroutine
                    msgCounter++;
                }
            }

            // Do actual message content next
            budget = (int)PreferencesManager.Value.MaxConsumablesPerIteration - msgCounter;
            msgCounter = 0;
            while (msgCounter < budget && FpsMonitorControl.IsWithinAllowedFps)
            {
                if (!NewMessages.TryDequeue(out var msgModel))
                {
                    break;
                }

                var result = AddTrace(msgModel);

                // mark spot as occupied
                if (result)
                {
                    msgCounter++;
                }
                else
                {
                    // A normal span that fails placement moves to the prioritized queue, so it is
                    // retried ahead of new traffic.
                    NewPrioritizedMessages.Enqueue(msgModel);
                    // Count as progress to avoid stalling the coroutine
                    msgCounter++;
                }
            }

            // Both loops end when their budget runs out, a queue empties or FPS falls too low, so
            // returning NoWait lets the next iteration start without delay.
            return WaitConstants.NoWait;
        }
    }
}
