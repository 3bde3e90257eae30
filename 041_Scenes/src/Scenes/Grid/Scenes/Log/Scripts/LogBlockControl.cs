using System.Collections.Generic;
using IF.APM.Dto.Adx.Data;
using IF.APM.OpenTelemetry.Conventions;
using IF.Unity.UI.Input.Scripts;
using Scenes.Grid.Scenes.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Log.Scripts;

/// <summary>
/// A block that represents one or more log records grouped by trace id.
/// Displays the most recent log message and stays alive while hovered.
/// </summary>
[RequireComponent(typeof(LogBlockToolTipProvider))]
public class LogBlockControl : GenericBlockControl<IF.APM.Dto.Adx.Data.Log>
{
    /// <summary>
    /// Records are only ever appended here, so LogCount, and with it the block height, only grows
    /// over the block's life.
    /// </summary>
    private readonly List<IF.APM.Dto.Adx.Data.Log> _logs = new();
    private IF.APM.Dto.Adx.Data.Log _cachedLatestLog;
    /// <summary>
    /// Starts at Info and is only raised, so HighestSeverity never reports below Info, even for a
    /// block holding only Debug or Verbose records.
    /// </summary>
    private int _cachedHighestSeverity = OtelSeverity.SeverityNumbers.SeverityNumberInfo;
    private bool _cachedHasErrors;
    private Material _lastMaterial;

    public string TraceIdKey { get; private set; }

    protected override string GetBlockKey() => TraceIdKey;

    /// <summary>
    /// Gets the total number of logs in this block.
    /// </summary>
    public int LogCount => _logs.Count;

    /// <summary>
    /// Gets the collection of logs in this block.
    /// </summary>
    public IReadOnlyCollection<IF.APM.Dto.Adx.Data.Log> Logs => _logs;

    /// <summary>
    /// Gets the most recent log (cached).
    /// </summary>
    public IF.APM.Dto.Adx.Data.Log LatestLog => _cachedLatestLog;

    /// <summary>
    /// Gets the highest severity level among all logs (cached).
    /// </summary>
    public int HighestSeverity => _cachedHighestSeverity;

    /// <summary>
    /// Adds a log to this block and spawns a falling block animation.
    /// </summary>
    public void AddLog(IF.APM.Dto.Adx.Data.Log logMessage)
    {
        // The key comes from the first record that carries a trace id. Later records never change
        // it, even if their TraceId differs.
        if (string.IsNullOrEmpty(TraceIdKey) && !string.IsNullOrEmpty(logMessage.TraceId))
        {
            TraceIdKey = logMessage.TraceId;
        }

        _logs.Add(logMessage);

        // Update cached values - highest severity and the most recent log for display
        if (logMessage.SeverityNumber > _cachedHighestSeverity)
        {
            _cachedHighestSeverity = logMessage.SeverityNumber;
        }

        // Track the latest log by timestamp
        if (_cachedLatestLog == null || logMessage.Timestamp > _cachedLatestLog.Timestamp)
        {
            _cachedLatestLog = logMessage;
        }

        if (!_cachedHasErrors && logMessage.SeverityNumber >= OtelSeverity.SeverityNumbers.SeverityNumberError)
        {
            _cachedHasErrors = true;
        }

        // Assigned after the caches are updated, so Message is the newest record by timestamp, not
        // necessarily the one just added.
        Message = LatestLog;

        // Spawn falling block for new log arrival
        SpawnFallingBlock(logMessage.SeverityNumber);
    }

    private void SpawnFallingBlock(int severityNumber)
    {
        // This is a direct cast, so a non-null Parent of another type throws. A null Parent casts
        // to null and is caught below.
        var diagnostics = (LogDiagnosticsManagerControl)Parent;
        if (diagnostics == null || !diagnostics.EnableFallingBlocks)
        {
            return;
        }

        var material = GetMaterialForSeverity(severityNumber, diagnostics);
        if (material == null)
        {
            return;
        }

        var gridCenter = diagnostics.BlockGrid.transform.position;
        // Drops from 20 units above the grid centre, straight down onto this block's x/z position.
        var spawnPosition = new Vector3(
            transform.position.x,
            gridCenter.y + 20f,
            transform.position.z);

        FallingBlockPool.Get(spawnPosition, 0.3f, material, diagnostics.BlockGrid.transform);
    }

    private Material GetMaterialForSeverity(int severityNumber, LogDiagnosticsManagerControl parent)
    {
        if (severityNumber >= OtelSeverity.SeverityNumbers.SeverityNumberError)
        {
            return parent.ErrorMaterial;
        }

        if (severityNumber >= OtelSeverity.SeverityNumbers.SeverityNumberWarn)
        {
            return parent.WarningMaterial;
        }

        if (severityNumber >= OtelSeverity.SeverityNumbers.SeverityNumberInfo)
        {
            return parent.InformationMaterial;
        }

        if (severityNumber >= OtelSeverity.SeverityNumbers.SeverityNumberDebug)
        {
            return parent.DebugMaterial;
        }

        return parent.VerboseMaterial;
    }

    public bool HasMatchingLog() => _logs.Count > 0;

    public bool HasErrors() => _cachedHasErrors;

    /// <summary>
    /// Updates the size of the log diagnostics block based on the number of logs.
    /// More logs result in a taller block.
    /// </summary>
    protected override void UpdateSize()
    {
        base.UpdateSize();

        // The base resize runs first. A block being destroyed keeps its current shape.
        if (IsDestroying)
        {
            return;
        }

        if (Parent == null)
        {
            return;
        }

        // Height increases with log count for visual differentiation
        // Base height of 1 + 0.1 extra per log
        var heightMultiplier = 1.0f + (LogCount * 0.1f); // Small increment per log count
        var newHeight = 1 * heightMultiplier;

        // The centre sits at half the height, so the collider and skin grow upward from the base
        // instead of sinking below the grid.
        var center = new Vector3(0, newHeight / 2, 0);
        var size = new Vector3(1, newHeight, 1);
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

    public void ApplyLogLevelColor()
    {
        if (Skin == null)
        {
            return;
        }

        var meshRenderer = Skin.GetComponent<Renderer>();
        if (meshRenderer == null)
        {
            return;
        }

        var color = GetSeverityColor(HighestSeverity);

        // Reading Renderer.material gives this renderer its own material instance, so the tint
        // changes only this block.
        var material = meshRenderer.material;
        material.color = color;

        // Set HDRP-specific diffuse color property for URP/HDRP shaders
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        if (material.HasProperty("_EmissiveColor"))
        {
            material.SetColor("_EmissiveColor", color);
        }
    }

    /// <summary>
    /// The cases run from the highest threshold down, because each `&gt;=` also matches every
    /// higher severity.
    /// </summary>
    public static Color GetSeverityColor(int severityNumber)
    {
        switch (severityNumber)
        {
            // Error/Critical/Alert/Emergency: 17+
            case >= OtelSeverity.SeverityNumbers.SeverityNumberError:
                return new Color(0.9f, 0.2f, 0.2f);
            // Warning: 13+
            case >= OtelSeverity.SeverityNumbers.SeverityNumberWarn:
                return new Color(0.9f, 0.7f, 0.2f);
            // Info: 9+
            case >= OtelSeverity.SeverityNumbers.SeverityNumberInfo:
                return new Color(0.3f, 0.7f, 0.9f);
            // Debug: 5+
            case >= OtelSeverity.SeverityNumbers.SeverityNumberDebug:
                return new Color(0.5f, 0.5f, 0.5f);
            // Verbose/Trace: 1+
            default:
                return new Color(0.4f, 0.4f, 0.4f);
        }
    }

    /// <summary>
    /// Updates the material of the log diagnostics block based on its highest severity.
    /// </summary>
    protected override void UpdateMaterial()
    {
        // With no record yet there is no severity to show, so the current material stays.
        if (_cachedLatestLog == null)
        {
            return;
        }

        // Null check for editor placement case where grid isn't set yet
        if (Parent == null)
        {
            // With no parent there are no materials to pick from, so the skin is tinted instead.
            ApplyLogLevelColor();
            return;
        }

        var parent = (LogDiagnosticsManagerControl)Parent;
        var material = GetOutOfRangeMaterialForSeverity(_cachedHighestSeverity, parent);
        // sharedMaterial is assigned only when the chosen material changes, not on every call.
        if (material != _lastMaterial)
        {
            MeshRenderer.sharedMaterial = material;
            _lastMaterial = material;
        }
    }

    /// <summary>
    /// Maps severity numbers to out-of-range material variants.
    /// </summary>
    private Material GetOutOfRangeMaterialForSeverity(int severityNumber, LogDiagnosticsManagerControl parent)
    {
        if (severityNumber >= OtelSeverity.SeverityNumbers.SeverityNumberError)
        {
            return parent.OutOfRangeErrorMaterial;
        }

        if (severityNumber >= OtelSeverity.SeverityNumbers.SeverityNumberWarn)
        {
            return parent.OutOfRangeWarningMaterial;
        }

        if (severityNumber >= OtelSeverity.SeverityNumbers.SeverityNumberInfo)
        {
            return parent.OutOfRangeInformationMaterial;
        }

        if (severityNumber >= OtelSeverity.SeverityNumbers.SeverityNumberDebug)
        {
            return parent.OutOfRangeDebugMaterial;
        }

        return parent.OutOfRangeVerboseMaterial;
    }

    protected override bool ShouldBeDestroyed()
    {
        // Hover takes priority over everything, including an explicit destroy request.
        if (gameObject.HasHover())
        {
            return false;
        }

        if (DestroyRequested)
        {
            return true;
        }

        if (Parent == null)
        {
            return false;
        }

        // Blocks with an Error-or-higher record stay while the StickyErrorBlocks preference is on.
        if (HasErrors() && Parent.PreferencesManager.Value.StickyErrorBlocks)
        {
            return false;
        }

        // Blocks younger than the minimum stack duration are kept.
        if (System.TimeSpan.FromSeconds(Parent.PreferencesManager.Value.MinimumStackDurationSeconds) > LifeTime)
        {
            return false;
        }

        return true;
    }
}
