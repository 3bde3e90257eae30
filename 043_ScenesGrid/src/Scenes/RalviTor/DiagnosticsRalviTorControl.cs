using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IF.Unity.RalviTor.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using IF.Unity.Avatar.Scripts;
using IF.Unity.IO.Scripts;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Portal.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Log.Scripts;
using System.Reactive;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.RalviTor
{
    using Log = IF.APM.Dto.Adx.Data.Log;
    public class DiagnosticsRalviTorControl : GenericRalviTorControl
    {
        private readonly RalviTorEntryPlanner _entryPlanner = new RalviTorEntryPlanner();

        [Header("Transitions")]
        public PortalTransition entryTransition;
        public PortalTransition exitTransition;

        private TraceDataService _traceDataService;
        private UIThreadRunner _uiThreadRunner;
        private ILogger _logger;

        // Return-point accounting. exitTransition is internal to this control; populated on entry.
        // _returnFallback = position where the avatar crossed into Process just outside its IngressZone (safety net).
        // _returnPoint (child of the facility's Ground) refines the target to where it is NOW — facility + base +
        // elevator may have moved since entry.
        private string _returnPlatformKey;
        private Transform _returnPoint;
        private Transform _returnFallback;

        // Map SpanId -> (row, subRow) so we can correctly reposition blocks when layout direction changes
        private readonly ConcurrentDictionary<string, (int row, int subRow)> _spanRowData = new ConcurrentDictionary<string, (int row, int subRow)>();

        // Dynamic row assignment: service_name -> row index
        private readonly ConcurrentDictionary<string, int> _serviceToRowIndex = new ConcurrentDictionary<string, int>();
        private int _nextRowIndex;

        [Header("Layout Direction")]

        [Tooltip("When true, Row 0 is at top and rows go downward. When false, Row 0 is at bottom and rows go upward.")]
        public bool TopToBottomLayout = true;

        [Header("Prefabs")]
        public GameObject SpanBlock;
        public GameObject LogBlock;

        [Header("Layout")]
        public Transform SpanViewAnchor;
        public Transform LogViewAnchor;

        [Header("SpanView Settings")]
        public float SpanBaseY = 0.5f; // Row 0 center Y position

        // Layout constants for rows with overlapping spans
        private const float SubRowHeight = 1.2f; // Vertical spacing between sub-rows (block height 1.0 + 0.2 gap)
        private const float VisualBlockHeight = 1.0f; // Actual visual height of blocks (scaled)
        private const float RowPadding = 0.3f; // Gap between rows (to prevent adjacent rows from looking adjacent)
        private const float FallbackRowHeight = 3.5f;

        // Track which sub-row each span is in for each service/row
        private readonly ConcurrentDictionary<int, List<(float startX, float endX, int subRow)>> _rowTimeRanges = new ConcurrentDictionary<int, List<(float, float, int)>>();
        private readonly ConcurrentDictionary<int, int> _rowMaxSubRow = new ConcurrentDictionary<int, int>();

        // Track cumulative Y offset for each row (row 0 = 0, row 1 = row 0 height, etc.)
        private readonly ConcurrentDictionary<int, float> _rowYOffset = new ConcurrentDictionary<int, float>();

        // Store created blocks for updates (concurrent — accessed from both worker and main threads)
        private readonly ConcurrentDictionary<string, GameObject> _spanBlocks = new ConcurrentDictionary<string, GameObject>();
        private readonly ConcurrentDictionary<string, GameObject> _logBlocks = new ConcurrentDictionary<string, GameObject>();
        private readonly ConcurrentDictionary<int, GameObject> _rowLabels = new ConcurrentDictionary<int, GameObject>();

        // Track the root SpanId so we can resize it after all spans are loaded (keyed by SpanBlock key)
        private string _rootSpanKey;

        // Track time layout
        private DateTime? _traceStartTime;
        private float _calculatedTimeScale;
        public float TargetTraceWidth = 47f; // Will be auto-calculated from Room bounds
        public float MinTimeScale = 0.001f;
        public float MaxTimeScale = 0.1f;
        public float MinSpanWidth = 2f; // Minimum width for very short spans
        public float BlockScale = 1f;

        [Header("LogView Settings")]
        public float LogBaseY = 0.5f; // Y offset from spanBaseY for LogView
        public float LogBlockWidth = 20f;
        public float LogBlockHeight = 0.5f;
        public float LogBlockSpacing;
        public float LogColumnMaxHeight = 1000f; // Max height per column before wrapping
        public float LogColumnSpacing = 1f; // Horizontal spacing between columns

        // LogView layout
        private float _nextLogY = 0f; // Track Y position for next log in current column
        private float _currentLogColumn = 0f; // X offset for current column

        [Header("Service Colors")]
        public Color[] ServiceColors = new Color[]
        {
            new Color(0.2f, 0.6f, 0.9f),  // Blue
            new Color(0.3f, 0.8f, 0.4f),  // Green
            new Color(0.9f, 0.6f, 0.2f),  // Orange
            new Color(0.8f, 0.3f, 0.8f),  // Purple
            new Color(0.9f, 0.9f, 0.3f),  // Yellow
            new Color(0.3f, 0.8f, 0.8f),  // Cyan
            new Color(0.9f, 0.4f, 0.4f),  // Red
            new Color(0.6f, 0.6f, 0.9f),  // Light blue
            // Additional high-contrast dark/saturated colors
            new Color(0.1f, 0.4f, 0.7f),  // Dark blue
            new Color(0.2f, 0.6f, 0.3f),  // Dark green
            new Color(0.7f, 0.4f, 0.1f),  // Dark orange
            new Color(0.6f, 0.2f, 0.6f),  // Dark purple
            new Color(0.7f, 0.7f, 0.2f),  // Dark yellow
            new Color(0.2f, 0.6f, 0.6f),  // Dark cyan
            new Color(0.7f, 0.2f, 0.2f),  // Dark red
            new Color(0.4f, 0.4f, 0.7f),  // Dark periwinkle
            // Light/muted colors
            new Color(0.5f, 0.8f, 1.0f),  // Sky blue
            new Color(0.5f, 0.9f, 0.6f),  // Mint green
            new Color(1.0f, 0.8f, 0.5f),  // Peach
            new Color(0.9f, 0.5f, 0.9f),  // Light magenta
            new Color(1.0f, 1.0f, 0.6f),  // Light yellow
            new Color(0.5f, 0.9f, 0.9f),  // Light cyan
            new Color(1.0f, 0.6f, 0.6f),  // Light red/salmon
            new Color(0.8f, 0.8f, 1.0f),  // Lavender
        };

        // Row background settings
        [Header("Row Background")]
        [Tooltip("Base material for row backgrounds. Must be HDRP/Lit with Surface Type = Transparent. Color will be set per-row.")]
        public Material RowBackgroundMaterial;

        // Track whether we have loaded initial data
        private bool _initialDataLoaded;

        // The running layout coroutine, if any
        private Coroutine _loadViewsCoroutine;

        public TraceDataService TraceDataService => _traceDataService ??= GetComponentInChildren<TraceDataService>(true);

        /// <summary>
        /// Chooses a local context span for drilled-in discovery deep links using local/loaded data only.
        /// </summary>
        public bool TryEnterTrace(string traceId, Span tapped)
        {
            TemporaryStorageProviderControl tempStorage = this.GetSingleInstanceComponent<TemporaryStorageProviderControl>();
            IReadOnlyCollection<Span> loadedSpans = tempStorage != null ? tempStorage.GetRepository<Span>().Items : null;

            Span context = _entryPlanner.ChooseContextSpan(traceId, tapped, loadedSpans);
            if (context == null)
            {
                return false;
            }

            EnterTrace(context);
            return true;
        }

        public void EnterTrace(Span contextSpan)
        {
            AvatarManagerControl avatarManager = this.GetSingleInstanceComponent<AvatarManagerControl>();
            if (avatarManager == null || contextSpan == null)
            {
                return;
            }

            SetReturnPoint(avatarManager);

            // SetTrace resets the data layer and begins loading this trace. The view attaches once the data
            // layer reports load completion, so the cube rebuilds as one coherent trace rather than accreting
            // spans from several traces shown "at once" behind still, sliding doors.
            this.TraceDataService.SetTrace(contextSpan);

            avatarManager.Teleport(entryTransition.exitPlane);
        }

        private void SetReturnPoint(AvatarManagerControl avatarManager)
        {
            if (!avatarManager.TryGetAvatarPose(out Vector3 avatarPosition, out Quaternion avatarRotation,
                out Transform localAnchor))
            {
                return;
            }

            // A cheap fallback: the pose captured at doorway-crossing time (already just outside the IngressZone).
            if (_returnFallback == null)
            {
                _returnFallback = new GameObject("RalviTor return point (fallback)").transform;
            }

            _returnFallback.SetPositionAndRotation(avatarPosition, avatarRotation);

            // The real target: a child of the facility's Ground (via the cached local anchor), so it tracks
            // elevator/base motion. Created once and reused on later entries.
            if (_returnPoint == null)
            {
                _returnPoint = new GameObject("RalviTor return point").transform;
            }

            _returnPoint.SetParent(localAnchor, false);
            _returnPoint.SetPositionAndRotation(avatarPosition, avatarRotation);

            exitTransition.exitPlane = _returnPoint;
            exitTransition.fallbackExitPlane = _returnFallback;

            ServiceDiagnosticsManagerControl diagnosticsManager =
                this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>();

            GenericFacilityControl facility = localAnchor != null ? localAnchor.GetComponentInParent<GenericFacilityControl>() : null;
            _returnPlatformKey = diagnosticsManager != null && facility != null
                ? diagnosticsManager.GetFacilityKey(facility.gameObject)
                : null;
            exitTransition.plainExitResolver = ReturnTarget;
        }

        private Transform ReturnTarget()
        {
            Transform platformTarget = ReturnPlatformTarget();
            if (platformTarget != null)
            {
                return platformTarget;
            }

            if (_returnPoint != null)
            {
                return _returnPoint;
            }

            return _returnFallback != null ? _returnFallback : null;
        }

        private Transform ReturnPlatformTarget()
        {
            if (string.IsNullOrEmpty(_returnPlatformKey))
            {
                return null;
            }

            ServiceDiagnosticsManagerControl diagnosticsManager =
                this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>();

            if (diagnosticsManager == null ||
                !diagnosticsManager.TryGetFacilityOrSuccessor(_returnPlatformKey, out GameObject facilityObject) ||
                facilityObject == null)
            {
                return null;
            }

            GenericFacilityControl facility = facilityObject.GetComponent<GenericFacilityControl>();
            if (facility != null && facility.EntryTeleportTarget != null)
            {
                return facility.EntryTeleportTarget;
            }

            return facilityObject.transform;
        }


        protected override void OnEnable()
        {
            base.OnEnable();
            _traceDataService = GetComponentInChildren<TraceDataService>(true);
            LoggerFactoryControl loggerFactory = this.GetSingleInstanceComponent<LoggerFactoryControl>(true, true);
            _logger = loggerFactory.CreateLogger<DiagnosticsRalviTorControl>();
            _uiThreadRunner = this.GetSingleInstanceComponent<UIThreadRunner>(true, true);
            _calculatedTimeScale = MaxTimeScale; // Initialize

            // Subscribe to data streams after enable
            if (_traceDataService == null)
            {
                _logger.LogWarning("TraceDataService not found in children");
                return;
            }

            _traceDataService.OnSpanAdded.Subscribe(OnSpanReceived).DisposeWith(this);
            _traceDataService.OnLogAdded.Subscribe(OnLogReceived).DisposeWith(this);
            _traceDataService.OnDataCleared.Subscribe(_ => OnDataCleared()).DisposeWith(this);
            _traceDataService.OnInitialDataLoaded.Subscribe(_ => OnInitialDataLoaded()).DisposeWith(this);
        }

        private void OnSpanReceived(Span span)
        {
            // Only handle live span additions here (after initial load)
            // Initial spans are handled in OnInitialDataLoaded
            if (_initialDataLoaded)
            {
                _logger.LogInformation("OnSpanReceived (live): {SpanName}, queuing AddSpanBlock", span.SpanName);
                _uiThreadRunner.Execute(() => AddSpanBlock(span));
            }
            else
            {
                _logger.LogDebug("OnSpanReceived (initial load): {SpanName}, skipping", span.SpanName);
            }
        }

        private void OnLogReceived(Log log)
        {
            // Only handle live log additions here (after initial load)
            if (_initialDataLoaded)
            {
                _uiThreadRunner.Execute(() => AddLogBlock(log));
            }
        }

        private void OnInitialDataLoaded()
        {
            // Load all data at once when initial storage is complete
            if (_loadViewsCoroutine != null)
            {
                StopCoroutine(_loadViewsCoroutine);
            }
            _loadViewsCoroutine = StartCoroutine(LoadViewsCoroutine());
        }

        /// <summary>
        /// Runs as a coroutine and yields often, so a large trace is laid out over many frames
        /// instead of stalling one. The flag is set before the first yield; spans and logs that
        /// arrive while this runs are skipped by the live handlers rather than handled twice.
        /// Anything that arrives after the snapshot below is taken but before the flag is seen is
        /// not in the snapshot, so it never gets a block.
        /// </summary>
        private System.Collections.IEnumerator LoadViewsCoroutine()
        {
            // Mark as loaded to prevent duplicate processing from subscriptions
            _initialDataLoaded = true;

            // Derive the corridor width from the room BEFORE laying anything out, so rows
            // fit this trace/room rather than the static TargetTraceWidth default.
            ComputeTraceWidthFromRoom();

            // Get all spans and logs
            IReadOnlyList<Span> spans = _traceDataService.Spans;
            IReadOnlyList<Log> logs = _traceDataService.Logs;

            // Yield to let UI breathe before heavy processing
            yield return null;

            // Sort spans by time for consistent layout
            List<Span> sortedSpans = spans.OrderBy(s => s.StartTime).ToList();

            // Yield after sorting
            yield return null;

            // Calculate trace start time and time scale
            if (sortedSpans.Count > 0)
            {
                // After sorting, the first span has the earliest start, so every span's X offset
                // is zero or positive.
                _traceStartTime = sortedSpans[0].StartTime;
                CalculateTimeScale(sortedSpans);
            }

            // Yield after time scale calculation
            yield return null;

            // PASS 1: Build all layout data without creating prefabs
            // This allows us to calculate row heights before positioning blocks
            List<(Span span, int row, int subRow, float xPos, float width)> spanLayoutData = new List<(Span, int, int, float, float)>();

            for (int i = 0; i < sortedSpans.Count; i++)
            {
                var span = sortedSpans[i];

                string serviceName = GetServiceName(span);
                int row = GetOrCreateServiceRow(serviceName);

                // Calculate X position and width based on time
                float xPos = 0f;
                if (_traceStartTime.HasValue)
                {
                    TimeSpan offset = span.StartTime - _traceStartTime.Value;
                    // Example: a span that starts 500 ms after the trace start, at a scale of
                    // 0.0235, begins at x = 11.75.
                    xPos = (float)offset.TotalMilliseconds * _calculatedTimeScale;
                }

                // Spans with zero or negative duration still get MinSpanWidth, so they stay
                // visible and clickable.
                float width = MinSpanWidth;
                if (span.DurationMs > 0)
                {
                    // All durations are in milliseconds, convert to scaled units
                    double durationMs = span.DurationMs;
                    width = Mathf.Max(MinSpanWidth, (float)durationMs * _calculatedTimeScale);
                }

                // Ensure span doesn't exceed maximum width
                if (xPos + width > TargetTraceWidth)
                {
                    // If span would exceed max width, cap it at max width
                    width = TargetTraceWidth - xPos;
                    if (width < MinSpanWidth)
                    {
                        // If remaining width is too small, position it before the end
                        xPos = TargetTraceWidth - MinSpanWidth;
                        width = MinSpanWidth;
                    }
                }

                float endX = xPos + width;

                // Determine sub-row for this span (handles overlapping spans in same row)
                int subRow = GetSubRowForSpan(row, xPos, endX);

                // Track max sub-row for this service row
                _rowMaxSubRow.AddOrUpdate(row, subRow, (_, existing) => Mathf.Max(existing, subRow));

                // Store layout data with the final subRow.
                spanLayoutData.Add((span, row, subRow, xPos, width));

                // Yield every 20 spans during layout calculation
                if (i % 20 == 0)
                {
                    yield return null;
                }
            }

            // Yield before Y-offset calculations
            yield return null;

            // Calculate Y offsets for each row based on their height (max subRow)
            CalculateRowYOffsets();

            // Yield after row calculations
            yield return null;

            // Create row labels FIRST (before spans)
            // Row backgrounds are centered on rows, so they can be created before spans
            foreach (string serviceName in _serviceToRowIndex.Keys)
            {
                int row = _serviceToRowIndex[serviceName];
                if (!_rowLabels.ContainsKey(row))
                {
                    CreateRowLabel(serviceName, row);
                }
            }

            // Yield after row label creation
            yield return null;

            // PASS 2: Now create the actual blocks with correct Y positions
            for (int i = 0; i < spanLayoutData.Count; i++)
            {
                var (span, row, subRow, xPos, width) = spanLayoutData[i];
                CreateSpanBlockWithLayout(span, row, subRow, xPos, width);

                // Yield every 5 blocks for better frame distribution
                if (i % 5 == 0)
                {
                    yield return null;
                }
            }

            // Yield after span block creation
            yield return null;

            // Resize the root span (no parent) now that all spans are loaded
            // Only do this if we have spans and found a root
            if (sortedSpans.Count > 0)
            {
                // Root span: has no parent (it wraps to the end of the trace)
                List<Span> rootSpans = sortedSpans.Where(s => string.IsNullOrEmpty(s.ParentSpanId)).ToList();
                _logger.LogInformation("Root span detection: {RootCount} root spans found out of {TotalCount} total. _spanBlocks has {BlockCount} entries",
                    rootSpans.Count, sortedSpans.Count, _spanBlocks.Count);

                if (rootSpans.Count == 0)
                {
                    // Fallback: use first span as wrapper if no root found
                    Span rootSpan = sortedSpans[0];
                    _logger.LogWarning("No root span found (ParentUniqueConsumableId != Empty/null for all spans). Falling back to first span: Type={Type}, ParentId={ParentId}, Key={Key}",
                        rootSpan.SpanName, rootSpan.ParentSpanId, rootSpan.SpanId);
                    ResizeRootSpanBlock(rootSpan);
                }
                else
                {
                    // Resize all root spans
                    foreach (Span rootSpan in rootSpans)
                    {
                        _logger.LogInformation("Resizing root span: Type={Type}, Key={Key}, Stage={Stage}",
                            rootSpan.SpanName, rootSpan.SpanId, rootSpan.StatusCode);
                        ResizeRootSpanBlock(rootSpan);
                    }
                }
            }

            // Create blocks for the initial logs, in timestamp order
            List<Log> sortedLogs = logs.OrderBy(l => l.Timestamp).ToList();
            _logger.LogDebug("Log loading: {Count} logs to create blocks for. LogBlock={HasBlock}, LogViewAnchor={HasAnchor}",
                sortedLogs.Count, LogBlock != null, LogViewAnchor != null);

            // Yield after sorting logs
            yield return null;

            for (int i = 0; i < sortedLogs.Count; i++)
            {
                var log = sortedLogs[i];
                AddLogBlock(log);

                // Yield every 5 logs for better frame distribution
                if (i % 5 == 0)
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Calculate Y offset for each row based on the height needed for that row.
        /// Row height = (maxSubRow + 1) * SubRowHeight + RowPadding (each sub-row needs space + gap)
        /// </summary>
        private void CalculateRowYOffsets()
        {
            float cumulativeY = 0f;
            // Rows with no span recorded in _rowMaxSubRow default to a single sub-row, 1.5 high.
            for (int i = 0; i < _nextRowIndex; i++)
            {
                _rowYOffset[i] = cumulativeY;
                // Row height = (maxSubRow + 1) sub-rows * height per sub-row + padding for gap
                int maxSubRow = _rowMaxSubRow.GetValueOrDefault(i, 0);
                float rowHeight = (maxSubRow + 1) * SubRowHeight + RowPadding;
                cumulativeY += rowHeight;
                _logger.LogDebug("Row {Row}: maxSubRow={MaxSubRow}, rowHeight={RowHeight:F2}, cumulativeY={CumulativeY:F2}", i, maxSubRow, rowHeight, cumulativeY);
            }
        }

        /// <summary>
        /// Get total height of all rows combined.
        /// </summary>
        private float GetTotalRowsHeight()
        {
            float totalHeight = 0f;
            foreach (int row in _rowYOffset.Keys)
            {
                int maxSubRow = _rowMaxSubRow.GetValueOrDefault(row, 0);
                float rowHeight = (maxSubRow + 1) * SubRowHeight + RowPadding;
                totalHeight = Mathf.Max(totalHeight, _rowYOffset.GetValueOrDefault(row, 0f) + rowHeight);
            }
            return totalHeight;
        }

        /// <summary>
        /// Calculate Y position for a span in a row and sub-row.
        /// Position is the center of the block, so blocks extend VisualBlockHeight/2 above and below their Y position.
        /// Respects the TopToBottomLayout setting.
        /// </summary>
        private float GetSpanYPosition(int row, int subRow)
        {
            // Before offsets have been computed, rows fall back to a fixed 3.5 spacing. This keeps
            // rows apart but may not match the final layout.
            float rowYOffset = _rowYOffset.GetValueOrDefault(row, row * FallbackRowHeight); // Fallback if not calculated yet

            if (TopToBottomLayout)
            {
                // Top-to-bottom: Row 0 at top
                // Total height minus row offset gives our base Y
                float totalHeight = GetTotalRowsHeight();
                // SubRow 0 is at the top of the row, subRow 1 below, etc.
                return SpanBaseY + totalHeight - rowYOffset - (subRow * SubRowHeight);
            }
            else
            {
                // Row 0 at bottom (original layout)
                return SpanBaseY + rowYOffset + (subRow * SubRowHeight);
            }
        }

        /// <summary>
        /// Toggle the layout direction between top-to-bottom and bottom-to-top.
        /// Repositions all existing span blocks and row labels.
        /// </summary>
        public void ToggleLayoutDirection()
        {
            SetLayoutDirection(!TopToBottomLayout);
        }

        /// <summary>
        /// Set the layout direction and reposition all existing blocks.
        /// </summary>
        public void SetLayoutDirection(bool topToBottom)
        {
            // Setting the current direction again does nothing, so no repositioning happens.
            if (TopToBottomLayout == topToBottom) return;

            TopToBottomLayout = topToBottom;
            RearrangeBlocks();

            _logger.LogInformation("Layout direction changed to {Direction}",
                topToBottom ? "top-to-bottom" : "bottom-to-top");
        }

        /// <summary>
        /// Rearrange all existing blocks to match the current layout direction.
        /// </summary>
        private void RearrangeBlocks()
        {
            // Reposition all existing span blocks
            foreach (var kvp in _spanBlocks)
            {
                string spanKey = kvp.Key;
                GameObject block = kvp.Value;
                if (block == null) continue;

                // Look up stored row AND subRow info
                if (_spanRowData.TryGetValue(spanKey, out (int row, int subRow) rowData))
                {
                    float yPos = GetSpanYPosition(rowData.row, rowData.subRow);
                    Vector3 currentPos = block.transform.localPosition;
                    block.transform.localPosition = new Vector3(currentPos.x, yPos, currentPos.z);
                }
            }

            // Reposition row labels
            float totalHeight = GetTotalRowsHeight();
            foreach (var kvp in _rowLabels)
            {
                int row = kvp.Key;
                GameObject label = kvp.Value;
                if (label == null) continue;

                // Recalculate row height (max subRow determines it)
                int maxSubRow = _rowMaxSubRow.GetValueOrDefault(row, 0);
                float rowHeight = (maxSubRow + 1) * SubRowHeight + RowPadding;
                float rowOffset = _rowYOffset.GetValueOrDefault(row, 0f);

                // Position centered on the row's blocks
                // In top-to-bottom, row 0's block area spans from (totalHeight - rowOffset) down to (totalHeight - rowOffset - rowHeight)
                // Center of blocks is at (totalHeight - rowOffset - rowHeight/2)
                // In bottom-to-top, row 0's block area spans from rowOffset up to (rowOffset + rowHeight)
                // Center of blocks is at (rowOffset + rowHeight/2)
                float yPos;
                if (TopToBottomLayout)
                {
                    yPos = SpanBaseY + totalHeight - rowOffset - rowHeight / 2f;
                }
                else
                {
                    yPos = SpanBaseY + rowOffset + rowHeight / 2f;
                }
                Vector3 currentPos = label.transform.localPosition;
                label.transform.localPosition = new Vector3(currentPos.x, yPos, currentPos.z);
            }
        }

        /// <summary>
        /// Called when clearing a trace - destroys all blocks and resets layout state.
        /// </summary>
        private void OnDataCleared()
        {
            // Blocks are destroyed before the layout is reset, because the destroy helpers also
            // clear the maps of rows and keys. Once the layout is reset, the next initial load can
            // run.
            if (_loadViewsCoroutine != null)
            {
                StopCoroutine(_loadViewsCoroutine);
                _loadViewsCoroutine = null;
            }
            DestroyAllSpanBlocks();
            DestroyAllLogBlocks();
            ResetLayoutState();
        }

        /// <summary>
        /// Resets all layout state variables to prepare for a new trace.
        /// </summary>
        private void ResetLayoutState()
        {
            _nextLogY = 0f;
            _currentLogColumn = 0f;
            _traceStartTime = null;
            _calculatedTimeScale = MaxTimeScale;
            // Without this reset, spans of the next trace would be treated as live and placed one
            // at a time.
            _initialDataLoaded = false; // Reset so subsequent traces can load initial data
        }

        /// <summary>
        /// Create span block with pre-calculated layout data.
        /// </summary>
        private void CreateSpanBlockWithLayout(Span span, int row, int subRow, float xPosition, float width)
        {
            if (SpanBlock == null || SpanViewAnchor == null)
            {
                _logger.LogWarning("SpanBlock or SpanViewAnchor not configured");
                return;
            }

            // Use SpanId as key
            string spanKey = span.SpanId ?? Guid.NewGuid().ToString();

            if (_spanBlocks.ContainsKey(spanKey))
            {
                return;
            }

            // Instantiate block at SpanViewAnchor position
            GameObject block = Instantiate(SpanBlock, SpanViewAnchor);
            block.transform.localScale = Vector3.one * BlockScale;
            block.name = $"SpanBlock_{span.SpanName}";

            // Another thread may have added the same key between the check and this call. In that
            // case the extra instance is destroyed and the first one is kept.
            if (!_spanBlocks.TryAdd(spanKey, block))
            {
                Destroy(block);
                return;
            }

            // This is stored so RearrangeBlocks can later reposition the block without packing it
            // again.
            _spanRowData[spanKey] = (row, subRow);

            // Set span message
            var spanBlockControl = block.GetComponent<SpanBlockControl>();
            if (spanBlockControl != null)
            {
                spanBlockControl.Message = span;
                if (IsGenAiSpan(span))
                {
                    // Gen AI spans get a fixed gold colour instead of the service colour.
                    spanBlockControl.ServiceColor = new Color(1f, 0.84f, 0f);
                }
            }

            var enrichmentControl = block.GetComponentInChildren<SpanBlockEnrichmentControl>();
            if (enrichmentControl != null)
            {
                enrichmentControl.AddMessage(span);
            }

            // Use pre-calculated layout values
            // Y position determined by row, sub-row, and layout direction
            float yPos = GetSpanYPosition(row, subRow);

            // Position block: xPosition is left edge
            block.transform.localPosition = new Vector3(xPosition, yPos, 0f);

            // Adjust BoxCollider to match block size
            // For horizontal blocks, center should be at width/2 from the left edge
            Vector3 blockSize = new Vector3(width, VisualBlockHeight, 1f);
            Vector3 blockCenter = new Vector3(width / 2f, VisualBlockHeight / 2f, 0f);

            var boxCollider = block.GetComponent<BoxCollider>();
            if (boxCollider != null)
            {
                boxCollider.center = blockCenter;
                boxCollider.size = blockSize;
            }

            // Adjust skin rendering
            // The Skin is a Cube child - need to move it so it aligns with the block's left edge
            if (spanBlockControl?.Skin != null)
            {
                Vector3 skinLocalPos = spanBlockControl.Skin.transform.localPosition;
                // Skin pivot is centered, so x = width/2 - 0.5 (offset by half cube size to align edges)
                spanBlockControl.Skin.transform.localPosition = new Vector3(width / 2f - 0.5f, VisualBlockHeight / 2f, skinLocalPos.z);
                // Scale skin to match block dimensions
                spanBlockControl.Skin.transform.localScale = new Vector3(width, VisualBlockHeight, 1f);
                // Apply stage color (overrides color from AddMessage -> SetColorPerStatusCode)
                spanBlockControl.ApplyStageColor();
            }

            // Disable physics
            var rigidbody = block.GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                // Made kinematic so the blocks do not fall or get pushed around by physics.
                rigidbody.isKinematic = true;
            }
        }

        /// <summary>
        /// Resize the root span (no parent) to fill the entire trace width.
        /// The root span wraps to the end of the full trace, so it should appear at X=0.
        /// Width expands from 0 to TargetTraceWidth to represent the full trace duration.
        /// </summary>
        private void ResizeRootSpanBlock(Span rootSpan)
        {
            // Only a SpanId that is present can match. With no id, the random key always misses
            // and only a warning is logged.
            string spanKey = rootSpan.SpanId ?? Guid.NewGuid().ToString();
            _rootSpanKey = spanKey;

            if (!_spanBlocks.TryGetValue(spanKey, out var block) || block == null)
            {
                _logger.LogWarning("Root span block not found for key {Key}. _spanBlocks has {Count} entries. Keys: [{Keys}]",
                    spanKey, _spanBlocks.Count, string.Join(", ", _spanBlocks.Keys.Take(10)));
                return;
            }

            // The root span starts at sequence 0 and reaches full TargetTraceWidth
            float xPosition = 0f;
            float width = TargetTraceWidth;

            // Y position stays the same (keep current Y, just adjust X)
            Vector3 currentPos = block.transform.localPosition;

            // Capture BEFORE state for comparison
            var spanControl = block.GetComponent<SpanBlockControl>();
            Vector3 skinBefore = spanControl?.Skin != null ? spanControl.Skin.transform.localScale : Vector3.zero;
            _logger.LogInformation("ResizeRootSpanBlock: key={Key}, BEFORE pos=({X:F2},{Y:F2},{Z:F2}), skinScale=({SX:F2},{SY:F2},{SZ:F2})",
                spanKey, currentPos.x, currentPos.y, currentPos.z, skinBefore.x, skinBefore.y, skinBefore.z);

            // Update block position and size
            block.transform.localPosition = new Vector3(xPosition, currentPos.y, currentPos.z);

            Vector3 blockSize = new Vector3(width, VisualBlockHeight, 1f);
            Vector3 blockCenter = new Vector3(width / 2f, VisualBlockHeight / 2f, 0f);

            var boxCollider = block.GetComponent<BoxCollider>();
            if (boxCollider != null)
            {
                boxCollider.center = blockCenter;
                boxCollider.size = blockSize;
            }

            if (spanControl?.Skin != null)
            {
                Vector3 skinLocalPos = spanControl.Skin.transform.localPosition;
                // Match the same alignment as CreateSpanBlockWithLayout
                spanControl.Skin.transform.localPosition = new Vector3(width / 2f - 0.5f, VisualBlockHeight / 2f, skinLocalPos.z);
                spanControl.Skin.transform.localScale = new Vector3(width, VisualBlockHeight, 1f);
                spanControl.ApplyStageColor();
            }
            else
            {
                _logger.LogWarning("Root span block Skin is null — visual resize skipped. SpanBlockControl={HasControl}", spanControl != null);
            }

            _logger.LogInformation("ResizeRootSpanBlock: key={Key}, AFTER pos=({X:F2},{Y:F2},{Z:F2}), width={Width:F2}",
                spanKey, xPosition, currentPos.y, currentPos.z, width);
        }

        /// <summary>
        /// Live path after the initial load. It runs on the UI thread through _uiThreadRunner and
        /// uses the same time scale and trace start as the initial layout. Spans that start before
        /// the initial start get a negative X.
        /// </summary>
        private void AddSpanBlock(Span span)
        {
            if (SpanBlock == null || SpanViewAnchor == null)
            {
                _logger.LogWarning("SpanBlock or SpanViewAnchor not configured");
                return;
            }

            // Use SpanId as key
            string spanKey = span.SpanId ?? Guid.NewGuid().ToString();

            // Check if span already exists
            if (_spanBlocks.ContainsKey(spanKey))
            {
                return;
            }

            // Determine service/row for this span
            string serviceName = GetServiceName(span);
            int row = GetOrCreateServiceRow(serviceName);

            // Calculate X position and width based on time
            float xPosition = 0f;
            if (_traceStartTime.HasValue)
            {
                TimeSpan offset = span.StartTime - _traceStartTime.Value;
                xPosition = (float)offset.TotalMilliseconds * _calculatedTimeScale;
            }

            float width = MinSpanWidth;
            if (span.DurationMs > 0)
            {
                double durationMs = span.DurationMs; // Already in milliseconds
                width = Mathf.Max(MinSpanWidth, (float)durationMs * _calculatedTimeScale);
            }

            // Ensure span doesn't exceed maximum width
            if (xPosition + width > TargetTraceWidth)
            {
                width = TargetTraceWidth - xPosition;
                if (width < MinSpanWidth)
                {
                    xPosition = TargetTraceWidth - MinSpanWidth;
                    width = MinSpanWidth;
                }
            }

            float endX = xPosition + width;

            // Determine sub-row for this span
            int subRow = GetSubRowForSpan(row, xPosition, endX);

            // Update max sub-row for this service row
            int previousMaxSubRow = _rowMaxSubRow.GetValueOrDefault(row, 0);
            _rowMaxSubRow.AddOrUpdate(row, subRow, (_, existing) => Mathf.Max(existing, subRow));

            // If row height changed, recalculate Y offsets for all rows
            if (subRow > previousMaxSubRow)
            {
                // Only the offsets are recalculated. Blocks that already exist are not moved, and
                // neither are row backgrounds. A new service's row gets no background on this
                // path.
                CalculateRowYOffsets();
            }

            CreateSpanBlockWithLayout(span, row, subRow, xPosition, width);

            // If this is the root span, resize it to fill the entire trace width
            if (string.IsNullOrEmpty(span.ParentSpanId))
            {
                ResizeRootSpanBlock(span);
            }

            _logger.LogInformation("Span (live) '{SpanType}': row={Row}, subRow={SubRow}, yPos={YPos:F2}",
                span.SpanName, row, subRow, GetSpanYPosition(row, subRow));
        }

        /// <summary>
        /// Find the lowest sub-row where this span doesn't overlap with existing spans.
        /// </summary>
        private int GetSubRowForSpan(int row, float startX, float endX)
        {
            // Get or create time ranges for this row
            var ranges = _rowTimeRanges.GetOrAdd(row, _ => new List<(float, float, int)>());

            // The list is shared per row, so locking it keeps the check and the add atomic if
            // spans are packed from more than one thread.
            lock (ranges)
            {
                int subRow = 0;
                bool foundFit = false;

                while (!foundFit)
                {
                    foundFit = true;

                    // After an overlap, the scan starts again at a higher sub-row. The loop ends,
                    // because only a finite number of sub-rows are in use.
                    foreach (var (rangeStart, rangeEnd, existingSubRow) in ranges)
                    {
                        if (existingSubRow == subRow)
                        {
                            // Check for overlap: new span overlaps if it ends after range start AND starts before range end
                            if (startX < rangeEnd && endX > rangeStart)
                            {
                                foundFit = false;
                                subRow++;
                                break;
                            }
                        }
                    }
                }

                // Record this span's time range at the found subRow
                ranges.Add((startX, endX, subRow));

                return subRow;
            }
        }

        /// <summary>
        /// Spans are grouped into rows by service name. host.name is used next, and then "Unknown",
        /// so spans with neither share a single row.
        /// </summary>
        private string GetServiceName(Span span)
        {
            // Use service_name as primary grouping key for consistent row layout
            // Service name is the semantic identifier; host.name can vary per instance
            if (!string.IsNullOrEmpty(span.ServiceName))
            {
                return span.ServiceName;
            }

            // Fallback to host.name if service_name not available
            if (span.ResourceAttributes is IDictionary<string, object> resourceAttributes &&
                resourceAttributes.TryGetValue("host.name", out object hostName))
            {
                return hostName?.ToString() ?? "Unknown";
            }

            return "Unknown";
        }

        /// <summary>
        /// Get or create a row index for a service. Row 0 = first service, 1 = second, etc.
        /// </summary>
        private int GetOrCreateServiceRow(string serviceName)
        {
            // GetOrAdd can run the factory more than once under contention. A losing call still
            // increments the counter and leaves a row index unused.
            return _serviceToRowIndex.GetOrAdd(serviceName, _ => Interlocked.Increment(ref _nextRowIndex) - 1);
        }

        private void CreateRowLabel(string serviceName, int row)
        {
            GameObject labelPlane = GameObject.CreatePrimitive(PrimitiveType.Quad);
            labelPlane.name = $"RowLabel_{serviceName}";
            labelPlane.transform.SetParent(SpanViewAnchor);

            // Calculate row height: (maxSubRow + 1) sub-rows + padding for gap
            int maxSubRow = _rowMaxSubRow.GetValueOrDefault(row, 0);
            float rowHeight = (maxSubRow + 1) * SubRowHeight + RowPadding;

            // Row offset and total height determine the label position (respects layout direction)
            float rowYOffset = _rowYOffset.GetValueOrDefault(row, 0f);
            // Needs the offsets from CalculateRowYOffsets. A label made before them would get a
            // total height of zero.
            float totalHeight = GetTotalRowsHeight();
            float yPos;
            float labelCenterY;

            if (TopToBottomLayout)
            {
                // Top edge of the row; the label is centered below it
                yPos = SpanBaseY + totalHeight - rowYOffset;
                labelCenterY = yPos - rowHeight / 2f;
            }
            else
            {
                // Bottom edge of the row; the label is centered above it
                yPos = SpanBaseY + rowYOffset;
                labelCenterY = yPos + rowHeight / 2f;
            }

            // Center the plane horizontally across the trace width
            float targetCenterX = TargetTraceWidth / 2f;
            // Z = 0.5 puts the plane half a unit off the blocks along Z. It is centred on X
            // because a Unity quad's pivot is at its centre.
            labelPlane.transform.localPosition = new Vector3(targetCenterX, labelCenterY, 0.5f);
            labelPlane.transform.localRotation = Quaternion.identity;

            // Scale adjusted to match new row height
            labelPlane.transform.localScale = new Vector3(TargetTraceWidth, rowHeight, 1f);

            _logger.LogDebug("RowLabel '{ServiceName}': row={Row}, yPos={YPos:F2}, rowYOffset={RowYOffset:F2}, rowHeight={RowHeight:F2}", serviceName, row, yPos, rowYOffset, rowHeight);

            // Color the row based on its index
            int colorIndex = row % ServiceColors.Length;
            MeshRenderer renderer = labelPlane.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                // Create a new material instance with transparent background
                if (RowBackgroundMaterial != null)
                {
                    Material rowMat = new Material(RowBackgroundMaterial);
                    // Example: a Blue of (0.2, 0.6, 0.9) lerped halfway to white gives (0.6, 0.8,
                    // 0.95), at alpha 0.5.
                    Color rowColor = Color.Lerp(ServiceColors[colorIndex], Color.white, 0.5f); // 50% whiter
                    rowColor.a = 0.5f; // 50% transparency
                    rowMat.SetColor("_BaseColor", rowColor);
                    renderer.material = rowMat;
                }
                else
                {
                    _logger.LogWarning("RowBackgroundMaterial not assigned - row backgrounds will use default material. Assign a transparent HDRP/Lit material to avoid runtime shader compilation.");
                }
            }

            // Remove the collider since it's just a visual background
            Collider collider = labelPlane.GetComponent<Collider>();
            if (collider != null)
            {
                // The background has no collider, so it does not intercept rays meant for the span
                // blocks.
                Destroy(collider);
            }

            _rowLabels.TryAdd(row, labelPlane);
        }

        /// <summary>
        /// Width is measured from the anchor to the room's right wall, taken from the renderer
        /// bounds on world X. A result of 10 or less is treated as bad and the current width is
        /// kept.
        /// </summary>
        private void ComputeTraceWidthFromRoom()
        {
            if (SpanViewAnchor == null)
            {
                return;
            }

            // Log the full anchor chain to detect inherited scale issues
            for (Transform t = SpanViewAnchor; t != null; t = t.parent)
            {
                _logger.LogInformation("ComputeTraceWidthFromRoom CHAIN: '{Name}' pos={Pos} lossyScale={Scale} localScale={LocalScale}",
                    t.name, t.position, t.lossyScale, t.localScale);
            }

            // Find the Room child object on this control
            Transform roomTransform = transform.Find("Room");
            if (roomTransform == null)
            {
                _logger.LogWarning("ComputeTraceWidthFromRoom: 'Room' child not found. Using default TargetTraceWidth={Width}", TargetTraceWidth);
                return;
            }

            // Get all renderers in Room hierarchy to find floor/wall bounds
            Renderer[] renderers = roomTransform.GetComponentsInChildren<Renderer>();
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            int wallCount = 0;

            foreach (Renderer renderer in renderers)
            {
                Bounds bounds = renderer.bounds;
                // Skip renderers that are too thin along X
                if (bounds.size.x > 0.1f)
                {
                    minX = Mathf.Min(minX, bounds.min.x);
                    maxX = Mathf.Max(maxX, bounds.max.x);
                    wallCount++;
                }
            }

            _logger.LogInformation("ComputeTraceWidthFromRoom: Found {Count} renderers. World X range: [{MinX:F2}, {MaxX:F2}], worldWidth={Width:F2}",
                wallCount, minX, maxX, maxX - minX);

            if (wallCount == 0 || minX >= maxX)
            {
                _logger.LogWarning("ComputeTraceWidthFromRoom: No valid wall renderers found. Using default TargetTraceWidth={Width}", TargetTraceWidth);
                return;
            }

            // Convert world-space walls to SpanViewAnchor-local space. SpanViewAnchor may have a
            // parent with non-uniform/scaled transform, so world-Min/ToLocal-Max would be wrong.
            Vector3 minLocal = SpanViewAnchor.InverseTransformPoint(new Vector3(minX, 0f, 0f));
            Vector3 maxLocal = SpanViewAnchor.InverseTransformPoint(new Vector3(maxX, 0f, 0f));

            float localLeft = Mathf.Min(minLocal.x, maxLocal.x);
            float localRight = Mathf.Max(minLocal.x, maxLocal.x);

            // Span blocks should start near x=0 (geometric center alignment).
            // Pushing the start to an outer wall would push blocks into the opposite wall.
            float availableWidth = localRight;
            if (availableWidth <= 0f)
            {
                availableWidth = Mathf.Abs(localLeft);
            }

            // Leaves a one-unit margin before the wall.
            float computedWidth = availableWidth - 1f;

            _logger.LogInformation("ComputeTraceWidthFromRoom: localLeft={Left:F2}, localRight={Right:F2}, availableWidth={Available:F2}, computedWidth={Computed:F2}, previous TargetTraceWidth={Previous:F2}",
                localLeft, localRight, availableWidth, computedWidth, TargetTraceWidth);

            if (computedWidth > 10f)
            {
                TargetTraceWidth = computedWidth;
            }
            else
            {
                _logger.LogWarning("ComputeTraceWidthFromRoom: Computed width {Width:F2} seems too small, keeping default {Default:F2}", computedWidth, TargetTraceWidth);
            }
        }

        private void CalculateTimeScale(List<Span> spans)
        {
            if (spans.Count == 0 || !_traceStartTime.HasValue)
            {
                _calculatedTimeScale = MaxTimeScale;
                return;
            }

            // Find the latest span end time
            DateTime? lastTime = null;
            foreach (Span span in spans)
            {
                // Each span ends at its start plus its duration. Spans with zero or negative
                // duration end at their start.
                DateTime endTime = span.StartTime;
                if (span.DurationMs > 0)
                {
                    endTime = endTime.AddMilliseconds(span.DurationMs); // All durations in milliseconds
                }

                if (!lastTime.HasValue || endTime > lastTime.Value)
                {
                    lastTime = endTime;
                }
            }

            if (!lastTime.HasValue)
            {
                _calculatedTimeScale = MaxTimeScale;
                return;
            }

            TimeSpan totalDuration = lastTime.Value - _traceStartTime.Value;
            double totalMs = totalDuration.TotalMilliseconds;

            // A zero span of time, for example a single instant span, would divide by zero, so the
            // maximum scale is used instead.
            if (totalMs <= 0)
            {
                _calculatedTimeScale = MaxTimeScale;
                return;
            }

            // Calculate scale to fit everything within TargetTraceWidth
            // No clamping - use raw calculation so blocks fill the Room
            _calculatedTimeScale = TargetTraceWidth / (float)totalMs;
        }

        /// <summary>
        /// This also resets all the row mappings, so row indices restart at 0 for the next trace.
        /// </summary>
        private void DestroyAllSpanBlocks()
        {
            foreach (GameObject block in _spanBlocks.Values)
            {
                if (block != null)
                {
                    Destroy(block);
                }
            }
            _spanBlocks.Clear();
            _spanRowData.Clear();
            _rootSpanKey = null;

            // Destroy row labels
            foreach (GameObject label in _rowLabels.Values)
            {
                if (label != null)
                {
                    Destroy(label);
                }
            }
            _rowLabels.Clear();

            // Reset row mappings
            _serviceToRowIndex.Clear();
            _rowTimeRanges.Clear();
            _rowMaxSubRow.Clear();
            _rowYOffset.Clear();
            _nextRowIndex = 0;
            _traceStartTime = null;
            _calculatedTimeScale = MaxTimeScale;
        }

        private void AddLogBlock(Log log)
        {
            if (LogBlock == null || LogViewAnchor == null)
            {
                _logger.LogWarning("LogBlock or LogViewAnchor not configured");
                return;
            }

            // Use timestamp + body hash as unique key
            string logKey = $"{log.Timestamp.Ticks}_{log.Body?.GetHashCode() ?? 0}";

            if (_logBlocks.ContainsKey(logKey))
            {
                return;
            }

            GameObject block = Instantiate(LogBlock, LogViewAnchor);
            block.name = $"LogBlock_{log.SeverityText ?? log.SeverityNumber.ToString()}";

            // A block that loses the race for the key is destroyed, so only one block per key
            // remains.
            if (!_logBlocks.TryAdd(logKey, block))
            {
                Destroy(block);
                return;
            }

            block.transform.localScale = Vector3.one * BlockScale;

            LogBlockControl logBlockControl = block.GetComponent<LogBlockControl>();
            logBlockControl?.AddLog(log);

            LogBlockEnrichmentControl logEnrichmentControl = block.GetComponentInChildren<LogBlockEnrichmentControl>();
            logEnrichmentControl?.AddMessage(log);

            // Calculate position in column layout (wrap when too tall)
            float visualHeight = LogBlockHeight * BlockScale; // Actual visual height of block
            float visualWidth = LogBlockWidth * BlockScale; // Actual visual width of block

            // Check if adding this block would exceed the max column height
            if (_nextLogY + visualHeight > LogColumnMaxHeight)
            {
                _logger.LogInformation("Log column wrap: _nextLogY={NextLogY:F2} + visualHeight={VisualHeight:F2} > LogColumnMaxHeight={MaxHeight:F2}, wrapping to column {Column:F2}",
                    _nextLogY, visualHeight, LogColumnMaxHeight, _currentLogColumn + visualWidth + LogColumnSpacing);
                // Start new column - move to next X position and reset Y
                _nextLogY = 0f;
                _currentLogColumn += visualWidth + LogColumnSpacing;
            }

            // Position at current column with Y offset from bottom of spans
            float yPos = LogBaseY + _nextLogY;
            float xPos = _currentLogColumn;

            // Update next Y position for this column (add current block height + spacing)
            _nextLogY += visualHeight + LogBlockSpacing;

            block.transform.localPosition = new Vector3(xPos, yPos, 0f);

            // Adjust BoxCollider to match block size
            // Offset center so left edge of block aligns with anchor (x=0)
            Vector3 blockSize = new Vector3(LogBlockWidth, LogBlockHeight, 1f);
            Vector3 blockCenter = new Vector3(LogBlockWidth / 2f, LogBlockHeight / 2f, 0f);

            var boxCollider = block.GetComponent<BoxCollider>();
            if (boxCollider != null)
            {
                boxCollider.center = blockCenter;
                boxCollider.size = blockSize;
            }

            // Adjust skin rendering
            // The Skin is a Cube child - position offset moves visual alignment (like span blocks)
            if (logBlockControl?.Skin != null)
            {
                Vector3 skinLocalPos = logBlockControl.Skin.transform.localPosition;
                // Skin pivot is centered, so x = width/2 - 0.5 (offset by half cube size to align edges)
                logBlockControl.Skin.transform.localPosition = new Vector3(LogBlockWidth / 2f - 0.5f, skinLocalPos.y, skinLocalPos.z);
                // Scale skin to match block width
                Vector3 skinLocalScale = logBlockControl.Skin.transform.localScale;
                logBlockControl.Skin.transform.localScale = new Vector3(LogBlockWidth, skinLocalScale.y, skinLocalScale.z);
            }

            // Disable physics
            var rigidbody = block.GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                rigidbody.isKinematic = true;
            }
        }

        private void DestroyAllLogBlocks()
        {
            foreach (GameObject block in _logBlocks.Values)
            {
                if (block != null)
                {
                    Destroy(block);
                }
            }
            _logBlocks.Clear();
            _nextLogY = 0f;
            _currentLogColumn = 0f;
        }

        protected override void OnDisable()
        {
            // DisposeWith handles subscription cleanup automatically
            base.OnDisable();
        }

        private static bool IsGenAiSpan(Span span)
        {
            if (span.Attributes is IDictionary<string, object> attrs)
            {
                if (attrs.ContainsKey("gen_ai.request.model") ||
                    attrs.ContainsKey("gen_ai.operation.name"))
                {
                    return true;
                }
            }

            if (span.ResourceAttributes is IDictionary<string, object> res)
            {
                if (res.ContainsKey("gen_ai.provider.name") ||
                    res.ContainsKey("gen_ai.system"))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
