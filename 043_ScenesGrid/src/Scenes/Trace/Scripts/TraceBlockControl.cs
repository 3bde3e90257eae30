/*
 * Represents one trace as a single grid block that collects every span sharing its trace id.
 * AddSpan folds each span into cached aggregates (highest stage, published count, summed duration,
 * root span and error flag), points Message at the root span, updates the process stopwatch and
 * may drop a coloured falling block. The base-class hooks UpdateSize, UpdateState, UpdateMaterial
 * and ShouldBeDestroyed then read those caches to set height, material and removal. The Parent is
 * cast to TraceDiagnosticsManagerControl for materials, highlighting and falling-block settings.
 * OnEnable must run before ShouldBeDestroyed or OnDestroy count a Lost block, because it sets the
 * logger and stage meter they use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Camera.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scripts.Statistics;
using Unity.Cinemachine;
using UnityEngine;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.RalviTor;

namespace Scenes.Grid.Scenes.Trace.Scripts;

[RequireComponent(typeof(TraceBlockToolTipProvider))]
public class TraceBlockControl : GenericBlockControl<Span>
{
    /// <summary>
    /// Every span added, in arrival order; nothing in this class removes spans.
    /// </summary>
    private readonly List<Span> _spans = new();

    /// <summary>
    /// Created in OnEnable, stopped once the trace reaches a terminal stage and restarted while it
    /// is Published or Processing; its elapsed time is added into ProcessTime.
    /// </summary>
    private Stopwatch _processWatch;

    private TraceStageMeterProvider _stageMeter;

    /// <summary>
    /// A null Parent yields null here, and UpdateMaterial then skips highlighting.
    /// </summary>
    private SpanHighlighterControl TraceHighlighterControl =>
        ((TraceDiagnosticsManagerControl)Parent)?.TraceHighlighter;

    /// <summary>
    /// Taken from the first span that carries a non-empty TraceId and never changed afterwards.
    /// </summary>
    public string TraceIdKey { get; private set; }

    protected override string GetBlockKey() => TraceIdKey;
    private ILogger _logger;

    public int SpanCount => _spans.Count;
    public IReadOnlyCollection<Span> Spans => _spans;

    // Cached computed properties
    private OperationStage _cachedHighestStage;
    /// <summary>
    /// Counts spans whose own stage was Published; HighestStage uses it to keep the trace reading
    /// as Published.
    /// </summary>
    private int _publishedCount;
    private Span _cachedRootSpan;
    private long _cachedCombinedDurationMs;
    private bool _cachedHasErrors;
    private Material _lastMaterial;
    /// <summary>
    /// Set when ShouldBeDestroyed records a Lost, so OnDestroy does not count the same block a
    /// second time.
    /// </summary>
    private bool _lostCounted;

    public Span RootSpan => _cachedRootSpan;

    public long CombinedDurationMs => _cachedCombinedDurationMs;

    public TimeSpan CombinedDuration => TimeSpan.FromMilliseconds(_cachedCombinedDurationMs);

    /// <summary>
    /// Failed and Lost take priority; otherwise any Published span makes the whole trace read as
    /// Published, unless another span reached Processed.
    /// </summary>
    public OperationStage HighestStage
    {
        get
        {
            if (_cachedHighestStage is OperationStage.Failed or OperationStage.Lost)
            {
                return _cachedHighestStage;
            }

            // For example, one Published span plus a Processing span reads as Published whenever
            // the cached stage ranks below Processed in enum order.
            if (_publishedCount > 0 && _cachedHighestStage < OperationStage.Processed)
            {
                return OperationStage.Published;
            }

            return _cachedHighestStage;
        }
    }

    /// <summary>
    /// If the trace has no terminal status (Processed/Failed) and is considered stale
    /// (no updates within Lifetime), the effective stage is Lost.
    /// Keeps HighestStage untouched for diagnostics.
    /// </summary>
    public OperationStage EffectiveStage
    {
        get
        {
            OperationStage highest = HighestStage;
            if (highest == OperationStage.Processed ||
                highest == OperationStage.Failed ||
                highest == OperationStage.Lost)
            {
                return highest;
            }

            if (IsPossiblyStale())
            {
                return OperationStage.Lost;
            }

            return highest;
        }
    }

    /// <summary>
    /// Summed span durations plus wall-clock time from the stopwatch; for example, spans of 200 ms
    /// and 300 ms with 1.5 s elapsed give 2.0 s.
    /// </summary>
    public TimeSpan ProcessTime => CombinedDuration + (_processWatch?.Elapsed ?? TimeSpan.Zero);

    public PlayerControlsControl PlayerControls { get; private set; }

    public void AddSpan(Span spanMessage)
    {
        // Only the first non-empty TraceId is kept, so a later span with a different id still
        // joins this block.
        if (string.IsNullOrEmpty(TraceIdKey) && !string.IsNullOrEmpty(spanMessage.TraceId))
        {
            TraceIdKey = spanMessage.TraceId;
        }

        _spans.Add(spanMessage);

        OperationStage spanStage = spanMessage.GetStage();

        // Track publishing count for "publishing" detection
        if (spanStage == OperationStage.Published)
        {
            _publishedCount++;
        }

        // Update highest stage
        if (spanStage == OperationStage.Failed || spanStage == OperationStage.Lost)
        {
            // Failed and Lost are terminal findings (Lost reserved for explicit/aged states).
            // UI can surface Lost as "stale" based on lifetime; no capacity eviction here.
            _cachedHighestStage = spanStage;
        }
        else if (_cachedHighestStage != OperationStage.Failed &&
                 _cachedHighestStage != OperationStage.Lost &&
                 spanStage > _cachedHighestStage)
        {
            _cachedHighestStage = spanStage;
        }

        // Update combined duration
        _cachedCombinedDurationMs += spanMessage.DurationMs > 0 ? spanMessage.DurationMs : 0;

        // Update root span (earliest without parent, or first span)
        if (_cachedRootSpan == null ||
            (string.IsNullOrEmpty(spanMessage.ParentSpanId) && (!string.IsNullOrEmpty(_cachedRootSpan.ParentSpanId) || spanMessage.StartTime < _cachedRootSpan.StartTime)))
        {
            _cachedRootSpan = spanMessage;
        }

        // Check for errors
        if (!_cachedHasErrors)
        {
            // Once any span reports an error, the flag stays true for the block's life.
            _cachedHasErrors = spanMessage.HasError();
        }

        // The block's Message is always the root span, so tooltips and the base class describe the
        // root rather than the latest span.
        Message = RootSpan;

        UpdateProcessWatchState();

        // The falling block uses this span's own stage, not the aggregated trace stage.
        SpawnFallingBlock(spanStage);
    }

    private void SpawnFallingBlock(OperationStage stage)
    {
        TraceDiagnosticsManagerControl parent = (TraceDiagnosticsManagerControl)Parent;

        // Skip if falling blocks are disabled
        if (parent == null || !parent.EnableFallingBlocks)
        {
            return;
        }

        // Check FPS limit
        if (parent.FpsMonitorControl != null && !parent.FpsMonitorControl.IsWithinAllowedFps)
        {
            return;
        }

        // Check if this block is visible to the camera
        if (!CameraVisibility.IsPointVisible(transform.position, 0.1f))
        {
            return;
        }

        // Get material for stage
        Material fallingBlockMaterial = GetMaterialForStage(stage, parent);
        if (fallingBlockMaterial == null)
        {
            return;
        }

        // Spawn above the block grid
        Vector3 blockGridPosition = parent.BlockGrid.transform.position;
        // The block drops from 20 units above the grid at this block's x and z, with size 0.3 and
        // the grid as its parent.
        FallingBlockPool.Get(
            new Vector3(
                transform.position.x,
                blockGridPosition.y + 20f,
                transform.position.z
            ),
            0.3f,
            fallingBlockMaterial,
            parent.BlockGrid.transform
        );
    }

    private Material GetMaterialForStage(OperationStage stage, TraceDiagnosticsManagerControl parent)
    {
        // Stages are first mapped to one of four looks; any other look falls back to the Published
        // material.
        switch (StatusLooks.LookOf(stage))
        {
            case OperationStage.Published: return parent.PublishedMaterial;
            case OperationStage.Processed: return parent.ProcessedMaterial;
            case OperationStage.Failed: return parent.FailedMaterial;
            case OperationStage.Lost: return parent.LostMaterial;
            default: return parent.PublishedMaterial;
        }
    }

    public bool HasMatchingSpan()
    {
        return _spans.Count > 0;
    }

    public bool HasErrors()
    {
        return _cachedHasErrors;
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // The watch starts on enable, so ProcessTime also counts time before the first span
        // arrives.
        _processWatch = Stopwatch.StartNew();
        _logger = this.GetLogger<TraceBlockControl>();
        _stageMeter = this.GetSingleInstanceComponent<TraceStageMeterProvider>();

        PlayerControls = this.GetSingleInstanceComponent<PlayerControlsControl>();
    }

    protected override void UpdateSize()
    {
        base.UpdateSize();

        // Don't update size if paused
        if (PlayerControls != null && !PlayerControls.IsPlaying)
        {
            return;
        }

        if (IsDestroying)
        {
            return;
        }

        if (Parent == null)
        {
            return;
        }

        // Height grows by one unit per 10 seconds of process time; for example, 25 s gives 3.5.
        float height = 1f + Convert.ToSingle(ProcessTime.TotalSeconds / 10);
        ApplyBlockHeight(height);
        AdjustForOverlappingBlocks();
    }

    private void UpdateProcessWatchState()
    {
        OperationStage stage = HighestStage;
        if (stage == OperationStage.Processed ||
            stage == OperationStage.Failed ||
            stage == OperationStage.Lost)
        {
            _processWatch?.Stop();
        }
        else if (stage == OperationStage.Published || stage == OperationStage.Processing)
        {
            if (_processWatch != null && !_processWatch.IsRunning)
            {
                _processWatch.Start();
            }
        }
    }

    protected override void UpdateState()
    {
        base.UpdateState();

        // With no spans there is no stage yet, so the watch is left as it is.
        if (_spans.Count == 0)
        {
            return;
        }

        UpdateProcessWatchState();
    }

    public override void InvalidateMaterial()
    {
        // Clearing the cached material forces the next UpdateMaterial to reassign it even if the
        // choice has not changed.
        _lastMaterial = null;
        base.InvalidateMaterial();
    }

    protected override void UpdateMaterial()
    {
        if (_cachedRootSpan == null || Parent == null)
        {
            return;
        }

        Material material;
        // Highlighting is keyed by the root span's name and takes precedence over the stage
        // colour.
        if (TraceHighlighterControl != null && TraceHighlighterControl.IsHighlighted(_cachedRootSpan.SpanName))
        {
            material = Parent.HighlightMaterial;
        }
        else
        {
            TraceDiagnosticsManagerControl parent = (TraceDiagnosticsManagerControl)Parent;
            // EffectiveStage is used here, so a stale, unfinished trace shows the Lost material; a
            // look outside the four cases throws.
            material = StatusLooks.LookOf(EffectiveStage) switch
            {
                OperationStage.Published => parent.OutOfRangePublishedMaterial,
                OperationStage.Processed => parent.OutOfRangeProcessedMaterial,
                OperationStage.Failed => parent.OutOfRangeFailedMaterial,
                OperationStage.Lost => parent.OutOfRangeLostMaterial,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        // The renderer is only touched when the chosen material changes.
        if (material != _lastMaterial)
        {
            MeshRenderer.sharedMaterial = material;
            _lastMaterial = material;
        }
    }

    public override bool IsPossiblyStale()
    {
        // Don't consider terminal states as stale
        OperationStage highest = HighestStage;
        // A trace that reached Processed, Failed or Lost never counts as stale, so EffectiveStage
        // keeps its terminal value.
        if (highest == OperationStage.Processed ||
            highest == OperationStage.Failed ||
            highest == OperationStage.Lost)
        {
            return false;
        }

        // Use base class implementation which checks for inactivity
        return base.IsPossiblyStale();
    }

    public override bool IsStale()
    {
        // Don't consider terminal states as stale
        OperationStage highest = HighestStage;
        if (highest == OperationStage.Processed ||
            highest == OperationStage.Failed ||
            highest == OperationStage.Lost)
        {
            return false;
        }

        // Use base class implementation
        return base.IsStale();
    }

    protected override bool ShouldBeDestroyed()
    {
        if (Parent == null)
        {
            return false;
        }

        // Always show if user is hovering (must check first)
        if (this.HasHover())
        {
            return false;
        }

        // Always destroy if requested
        if (DestroyRequested)
        {
            return true;
        }

        // Keep if sticky preferences are set
        if (HasErrors() &&
            Parent.PreferencesManager.Value.StickyErrorBlocks)
        {
            return false;
        }

        if (IsStale() &&
            Parent.PreferencesManager.Value.StickyLostBlocks)
        {
            return false;
        }

        // Minimum visibility duration
        TimeSpan minDuration = TimeSpan.FromSeconds(Parent.PreferencesManager.Value.MinimumStackDurationSeconds);
        // For example, with a 5 s minimum and a lifetime of 3 s the block is kept.
        if (minDuration > LifeTime)
        {
            return false;
        }

        // Lost state
        if (IsStale())
        {
            // Lost is recorded at this point and flagged so OnDestroy does not add it again.
            _stageMeter.Lost.Add(1);
            _lostCounted = true;
            _logger.LogDebug("Block is stale/lost");
            return true;
        }

        // Terminal states: Processed, Failed, Lost
        OperationStage highest = HighestStage;
        // A block that is neither stale nor terminal stays alive.
        return highest == OperationStage.Processed || highest == OperationStage.Failed || highest == OperationStage.Lost;
    }

    protected override void OnDestroy()
    {
        // This covers blocks removed by other paths, such as DestroyRequested, while still stale
        // and not yet counted.
        if (!_lostCounted && IsStale())
        {
            _stageMeter.Lost.Add(1);
        }

        base.OnDestroy();

        _processWatch?.Stop();
        _processWatch = null;
    }

    public void TeleportToDiagnosticsRalviTor()
    {
        DiagnosticsRalviTorControl control =
            this.GetSingleInstanceComponent<DiagnosticsRalviTorControl>(includeInactive: false);

        if (control == null)
        {
            UnityEngine.Debug.LogError("DiagnosticsRalviTorControl not found in scene");
            return;
        }

        // The root span is what the other control receives, not the most recent span.
        control.EnterTrace(RootSpan);
    }
}
