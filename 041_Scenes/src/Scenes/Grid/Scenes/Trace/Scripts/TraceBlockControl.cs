using System;
using System.Collections.Generic;
using System.Diagnostics;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.RalviTor;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scripts.Statistics;
using Unity.Cinemachine;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts;

/// <summary>
/// A block for one trace that collects the trace's spans; stage, root span, total duration and
/// error flag are all updated as each span arrives, not recomputed.
/// </summary>
[RequireComponent(typeof(TraceBlockToolTipProvider))]
public class TraceBlockControl : GenericBlockControl<Span>
{
    // Cached fields for fast calculations
    private Span _cachedRootSpan;
    private long _cachedCombinedDurationMs;
    private OperationStage _cachedHighestStage;
    private bool _cachedHasErrors;
    private int _publishedCount;

    private readonly List<Span> _spans = new();
    private Stopwatch _processWatch;
    private TraceStageMeterProvider _stageMeter;

    private ILogger _logger;

    private SpanHighlighterControl TraceHighlighterControl => (Parent as TraceDiagnosticsManagerControl)?.TraceHighlighter;

    public string TraceIdKey { get; private set; }

    protected override string GetBlockKey() => TraceIdKey;

    public int SpanCount => _spans.Count;

    public IReadOnlyCollection<Span> Spans => _spans;

    public Span RootSpan => _cachedRootSpan;

    public long CombinedDurationMs => _cachedCombinedDurationMs;

    public TimeSpan CombinedDuration => TimeSpan.FromMilliseconds(_cachedCombinedDurationMs);

    /// <summary>
    /// Failed and Lost always win. Otherwise, one Published span is enough to report Published,
    /// unless a Processed span has been seen.
    /// </summary>
    public OperationStage HighestStage =>
        _cachedHighestStage is not OperationStage.Failed and not OperationStage.Lost
            ? _publishedCount > 0 && _cachedHighestStage < OperationStage.Processed
                ? OperationStage.Published
                : _cachedHighestStage
            : _cachedHighestStage;

    /// <summary>
    /// Same as HighestStage, except that a non-terminal trace that has gone possibly stale is
    /// reported as Lost.
    /// </summary>
    public OperationStage EffectiveStage
    {
        get
        {
            var highest = HighestStage;
            if (highest is OperationStage.Processed or OperationStage.Failed or OperationStage.Lost)
            {
                return highest;
            }

            return IsPossiblyStale() ? OperationStage.Lost : highest;
        }
    }

    /// <summary>
    /// Summed span durations plus the wall time this block has been open while pending; for example
    /// 1500 ms of spans plus 2 s elapsed gives 3.5 s.
    /// </summary>
    public TimeSpan ProcessTime => CombinedDuration + (_processWatch?.Elapsed ?? TimeSpan.Zero);

    private DiagnosticsRalviTorControl _cachedRalviTor;
    private bool _ralviTorLookedUp;
    private AvatarTeleportControl _cachedAvatarTeleport;
    private bool _avatarTeleportLookedUp;

    /// <summary>
    /// True while the ralvitor's exit leads back to this block. The lookups are cached, including
    /// when nothing is found, so they are not repeated each frame.
    /// </summary>
    private bool IsUsedByRalviTor()
    {
        if (!_ralviTorLookedUp)
        {
            _cachedRalviTor = this.GetSingleInstanceComponent<DiagnosticsRalviTorControl>(false, false);
            _ralviTorLookedUp = true;
        }

        if (_cachedRalviTor == null || _cachedRalviTor.exitTransition == null ||
            _cachedRalviTor.exitTransition.exitPlane == null)
        {
            return false;
        }

        if (!_avatarTeleportLookedUp)
        {
            _cachedAvatarTeleport = GetComponent<AvatarTeleportControl>();
            _avatarTeleportLookedUp = true;
        }

        if (_cachedAvatarTeleport == null || _cachedAvatarTeleport.exit == null)
        {
            return false;
        }

        return _cachedRalviTor.exitTransition.exitPlane == _cachedAvatarTeleport.exit;
    }

    public PlayerControlsControl PlayerControls { get; private set; }

    public void AddSpan(Span spanMessage)
    {
        // The key comes from the first span that carries a trace id and is never changed
        // afterwards.
        if (string.IsNullOrEmpty(TraceIdKey) && !string.IsNullOrEmpty(spanMessage.TraceId))
        {
            TraceIdKey = spanMessage.TraceId;
        }

        _spans.Add(spanMessage);
        var spanStage = spanMessage.GetStage();
        if (spanStage == OperationStage.Published)
        {
            _publishedCount++;
        }

        // Failed or Lost is sticky: once recorded, later spans cannot lower it, and between the
        // two the most recent one is kept.
        if (spanStage is OperationStage.Failed or OperationStage.Lost)
        {
            _cachedHighestStage = spanStage;
        }
        else if (_cachedHighestStage is not OperationStage.Failed and not OperationStage.Lost &&
                 spanStage > _cachedHighestStage)
        {
            _cachedHighestStage = spanStage;
        }

        // Update combined duration incrementally
        _cachedCombinedDurationMs += spanMessage.DurationMs > 0 ? spanMessage.DurationMs : 0;

        // Determine root span: the one with empty ParentSpanId or earliest StartTime
        if (_cachedRootSpan == null ||
            (string.IsNullOrEmpty(spanMessage.ParentSpanId) &&
             (!string.IsNullOrEmpty(_cachedRootSpan.ParentSpanId) ||
              spanMessage.StartTime < _cachedRootSpan.StartTime)))
        {
            _cachedRootSpan = spanMessage;
        }

        if (!_cachedHasErrors)
        {
            _cachedHasErrors = spanMessage.HasError();
        }

        // The block shows the root span, so tooltips and highlights follow the root and not the
        // newest span.
        Message = RootSpan;

        UpdateProcessWatchState();

        SpawnFallingBlock(spanStage);
    }

    private void SpawnFallingBlock(OperationStage stage)
    {
        var diagParent = Parent as TraceDiagnosticsManagerControl;
        if (diagParent == null || !diagParent.EnableFallingBlocks)
        {
            return;
        }

        Material mat = GetMaterialForStage(stage, diagParent);

        if (mat == null)
        {
            return;
        }

        // Spawn 20 meters above the grid
        var gridCenter = diagParent.BlockGrid.transform.position;
        // The Y position is taken from the grid and X/Z from this block, so the block drops onto
        // its own column.
        var startPt = new Vector3(transform.position.x, gridCenter.y + 20f, transform.position.z);

        FallingBlockPool.Get(startPt, 0.3f, mat, diagParent.BlockGrid.transform);
    }

    private Material GetMaterialForStage(OperationStage stage,
        TraceDiagnosticsManagerControl parent)
    {
        switch (stage)
        {
            case OperationStage.Published:
                return parent.PublishedMaterial;
            case OperationStage.Received:
                return parent.ReceivedMaterial;
            case OperationStage.Processed:
                return parent.ProcessedMaterial;
            case OperationStage.Failed:
                return parent.FailedMaterial;
            case OperationStage.Lost:
                return parent.LostMaterial;
            // Unknown stages fall back to the Published colour.
            default:
                return parent.PublishedMaterial;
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

        _processWatch = Stopwatch.StartNew();


        _logger = this.GetLogger<TraceBlockControl>();
        _stageMeter = this.GetSingleInstanceComponent<TraceStageMeterProvider>(false, true);
        PlayerControls =
            this.GetSingleInstanceComponent<PlayerControlsControl>(false, true);
    }

    /// <summary>
    /// Height grows one unit for every 10 s of ProcessTime on top of a base of 1; 25 s gives a
    /// height of 3.5. The centre is lifted by half the height so the base stays on the grid.
    /// </summary>
    protected override void UpdateSize()
    {
        base.UpdateSize();

        // Growth stops while playback is paused.
        if (PlayerControls != null && PlayerControls.IsPlaying == false)
        {
            return;
        }

        if (IsDestroying)
        {
            return;
        }

        var baseScale = 1 + Convert.ToSingle(ProcessTime.TotalSeconds / 10d);

        var center = new Vector3(0f, baseScale / 2f, 0f);
        var size = new Vector3(1f, 1f * baseScale, 1f);

        if (CachedBoxCollider != null)
        {
            CachedBoxCollider.center = center;
            CachedBoxCollider.size = size;
        }

        if (Skin != null)
        {
            Skin.transform.localPosition = center;
            Skin.transform.localScale = size;
        }

        AdjustForOverlappingBlocks();
    }

    private void UpdateProcessWatchState()
    {
        // Timer should stop when operation has reached a terminal stage
        // (Processed, Failed, or Lost) because the duration is fixed at that point
        // - Means the operation is complete
        var highest = HighestStage;
        if (highest is OperationStage.Processed or OperationStage.Failed or OperationStage.Lost)
        {
            _processWatch?.Stop();
            return;
        }

        // Timer should only run while operation is in Published or Received stage
        if (highest == OperationStage.Published || highest == OperationStage.Received)
        {
            if (_processWatch is { IsRunning: false })
            {
                _processWatch.Start();
            }
        }
    }

    protected override void UpdateState()
    {
        base.UpdateState();

        if (_spans.Count == 0)
        {
            return;
        }

        UpdateProcessWatchState();
    }

    private Material _lastMaterial;
    protected override void UpdateMaterial()
    {
        if (_cachedRootSpan == null || Parent == null)
            return;

        Material newMat;

        // highlight takes highest priority
        if (TraceHighlighterControl != null && TraceHighlighterControl.IsHighlighted(_cachedRootSpan.SpanName))
        {
            newMat = Parent.HighlightMaterial;
        }
        else
        {
            var diagParent = (TraceDiagnosticsManagerControl)Parent;
            // Material is chosen from the raw _cachedHighestStage, not HighestStage, so a trace
            // that has reached Processed is coloured Processed even when Published spans are
            // present.
            switch (_cachedHighestStage)
            {
                case OperationStage.Published:
                    newMat = IsPossiblyStale()
                        ? diagParent.OutOfRangeLostMaterial
                        : diagParent.OutOfRangePublishedMaterial;
                    break;
                case OperationStage.Received:
                    newMat = IsPossiblyStale()
                        ? diagParent.OutOfRangeLostMaterial
                        : diagParent.OutOfRangeReceivedMaterial;
                    break;
                case OperationStage.Processed:
                    newMat = IsPossiblyStale()
                        ? diagParent.OutOfRangeLostMaterial
                        : diagParent.OutOfRangeProcessedMaterial;
                    break;
                case OperationStage.Failed:
                    newMat = IsPossiblyStale()
                        ? diagParent.OutOfRangeLostMaterial
                        : diagParent.OutOfRangeFailedMaterial;
                    break;
                case OperationStage.Lost:
                    newMat = diagParent.OutOfRangeLostMaterial;
                    break;
                default:
                    // Any enum value not handled above throws instead of silently picking a
                    // colour.
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Only touch the renderer if the material actually changed.
        // This keeps the per-frame cost to a reference comparison.
        if (newMat != _lastMaterial)
        {
            MeshRenderer.sharedMaterial = newMat;
            _lastMaterial = newMat;
        }
    }

    /// <summary>
    /// Terminal traces are never stale, so a finished trace is never shown or counted as lost.
    /// </summary>
    public override bool IsPossiblyStale()
    {
        var highest = HighestStage;
        if (highest == OperationStage.Processed ||
            highest == OperationStage.Failed ||
            highest == OperationStage.Lost)
        {
            return false; // terminal stage - already handled
        }

        return base.IsPossiblyStale();
    }


    public override bool IsStale()
    {
        var highest = HighestStage;
        if (highest == OperationStage.Processed ||
            highest == OperationStage.Failed ||
            highest == OperationStage.Lost)
        {
            return false; // terminal stage - not "stale" in the old sense
        }

        return base.IsStale();
    }

    /// <summary>
    /// The order matters. Ralvitor use and hover always protect the block; an explicit request
    /// overrides the sticky rules and the minimum lifetime; after that come sticky errors, sticky
    /// lost blocks and the minimum stack time; only then do staleness or completion allow
    /// destruction.
    /// </summary>
    protected override bool ShouldBeDestroyed()
    {
        if (IsUsedByRalviTor())
        {
            return false;
        }

        if (gameObject.HasHover())
        {
            return false;
        }

        if (DestroyRequested)
        {
            return true; // Allow destruction if explicitly requested
        }

        // Sticky mode: keep blocks around past the normal lifetime so
        // operators can linger on red failures or orange lost blocks at
        // the exit. MinimumStackDurationSeconds is still honored as a
        // lower bound - if set higher than LifeTime (e.g., 20s), the
        // block survives past stickiness too.
        if (HasErrors() && Parent.PreferencesManager.Value.StickyErrorBlocks)
        {
            return false;
        }

        if (IsStale() && Parent.PreferencesManager.Value.StickyLostBlocks)
        {
            return false;
        }

        // Restore lifetime check to prevent instant destruction
        if (TimeSpan.FromSeconds(Parent
                .PreferencesManager.Value.MinimumStackDurationSeconds) > LifeTime)
        {
            return false;
        }

        // Keep lost blocks until they timeout
        if (IsStale())
        {
            // A stale block is counted as Lost in OnDestroy.
            _logger.LogDebug("Block is stale/lost");
            return true;
        }

        // Consider the block as processed if the highest stage is Processed, Failed, or Lost
        var hs = HighestStage;
        return hs == OperationStage.Processed || hs == OperationStage.Failed || hs == OperationStage.Lost;
    }

    protected override void OnDestroy()
    {
        if (IsStale())
        {
            _stageMeter.Lost.Add(1);
        }

        base.OnDestroy();

        _processWatch?.Stop();
        _processWatch = null;
    }


    /// <summary>
    /// Points the ralvitor's exit at this block's teleport exit before teleporting in.
    /// IsUsedByRalviTor depends on that link, and it keeps the block alive while the user is
    /// inside.
    /// </summary>
    public void TeleportToDiagnosticsRalviTor()
    {
        var diagnosticsRalviTor =
            this.GetSingleInstanceComponent<DiagnosticsRalviTorControl>(false, false);
        var avatarManager = this.GetSingleInstanceComponent<AvatarManagerControl>(false, true);
        var avatarTeleport = GetComponent<AvatarTeleportControl>();

        if (diagnosticsRalviTor == null)
        {
            UnityEngine.Debug.LogError("DiagnosticsRalviTorControl not found in scene");
            return;
        }

        if (avatarTeleport == null)
        {
            UnityEngine.Debug.LogError("AvatarTeleportControl not found on TraceBlock");
            return;
        }

        diagnosticsRalviTor.exitTransition.exitPlane = avatarTeleport.exit;
        // Hands over the root span, not the whole span list.
        diagnosticsRalviTor.TraceDataService.SetTrace(RootSpan);
        avatarManager.Teleport(diagnosticsRalviTor.entryTransition.exitPlane);
    }
}
