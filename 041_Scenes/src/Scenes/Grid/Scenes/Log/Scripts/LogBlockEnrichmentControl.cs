/*
 * Shows the newest record of a log block and tints the block by its worst severity. It stores no
 * logs itself: every value comes from the LogBlockControl it is paired with as PrimaryControl.
 * AddMessage only marks the labels as stale. Update then checks the material every frame while a
 * parent is set, and rewrites the text labels once per invalidation. The severity thresholds are
 * the same ones LogBlockControl uses for falling blocks: error, warning, info, debug, and anything
 * lower as verbose.
 */
using IF.APM.Dto.Adx.Data;
using IF.APM.OpenTelemetry.Conventions;
using Scenes.Grid.Scenes.Scripts;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.Log.Scripts;

[RequireComponent(typeof(LogBlockToolTipProvider))]
public class LogBlockEnrichmentControl : GenericBlockEnrichmentControl<IF.APM.Dto.Adx.Data.Log, LogBlockControl>
{
    /// <summary>
    /// Upper limit on the characters shown in ContentValue; a 200-character body shows only its
    /// first 150.
    /// </summary>
    public int MaxContentLength = 150;

    public TextMeshPro ContentValue;
    public TextMeshPro TrackedOnValue;
    public TextMeshPro ConsumableTypeValue;
    public TextMeshPro StopWatchValue;
    public TextMeshPro MachineNameValue;
    public TextMeshPro EnvironmentValue;
    public TextMeshPro LevelValue;

    // Shard key value label (queue shard identifier)
    public TextMeshPro ShardKeyValue;

    // Log count label showing total logs in the block
    public TextMeshPro LogCountValue;

    /// <summary>
    /// Every other property reads through this, so each returns null, 0 or the info default until a
    /// primary block is attached.
    /// </summary>
    private LogBlockControl LogBlock => PrimaryControl;

    /// <summary>
    /// Gets the latest log message from the block.
    /// </summary>
    public IF.APM.Dto.Adx.Data.Log Message => LogBlock?.LatestLog;

    /// <summary>
    /// Gets all logs in the block.
    /// </summary>
    public System.Collections.Generic.IReadOnlyCollection<IF.APM.Dto.Adx.Data.Log> AllLogs => LogBlock?.Logs;

    /// <summary>
    /// Gets the highest severity in the block.
    /// </summary>
    public int HighestSeverity => LogBlock?.HighestSeverity ?? OtelSeverity.SeverityNumbers.SeverityNumberInfo;

    /// <summary>
    /// Gets the log count in the block.
    /// </summary>
    public int LogCount => LogBlock?.LogCount ?? 0;

    /// <summary>
    /// Set by AddMessage and cleared once the labels are rewritten, so the text is rebuilt once per
    /// change rather than every frame.
    /// </summary>
    private bool _invalidated;
    /// <summary>
    /// Remembers the material last written, so sharedMaterial is reassigned only when the severity
    /// bucket changes.
    /// </summary>
    private Material _lastEnrichmentMaterial;

    /// <summary>
    /// The argument is not read, because the record already lives in the primary block; this only
    /// flags the labels for refresh.
    /// </summary>
    public void AddMessage(IF.APM.Dto.Adx.Data.Log message)
    {
        _invalidated = true;
    }

    protected override void Update()
    {
        // Nothing is drawn until the primary block holds at least one log.
        if (Message == null)
        {
            return;
        }

        if (Parent != null)
        {
            // Runs every frame regardless of the invalidation flag, so a block whose highest
            // severity rises is recoloured even before its labels refresh.
            UpdateMaterial();
        }

        if (!_invalidated)
        {
            return;
        }

        UpdateContentValueLabel();
        UpdateTrackedOnValueLabel();
        UpdateMessageTypeValueLabel();
        UpdateShardKeyValueLabel();
        UpdateLogCountValueLabel();
        _invalidated = false;
    }

    /// <summary>
    /// Updates the enrichment material based on the highest severity in the block.
    /// Uses the same severity-to-material mapping as LogBlockControl.
    /// </summary>
    protected override void UpdateMaterial()
    {
        if (Message == null)
        {
            return;
        }

        // Treats the parent as a LogDiagnosticsManagerControl; Update calls this only when Parent
        // is set.
        var parent = (LogDiagnosticsManagerControl)Parent;
        var severity = HighestSeverity;

        Material material;
        // Checked from the highest threshold down, so a severity of 14 fails the error test and
        // takes WarningMaterial.
        if (severity >= OtelSeverity.SeverityNumbers.SeverityNumberError)
        {
            material = parent.ErrorMaterial;
        }
        else if (severity >= OtelSeverity.SeverityNumbers.SeverityNumberWarn)
        {
            material = parent.WarningMaterial;
        }
        else if (severity >= OtelSeverity.SeverityNumbers.SeverityNumberInfo)
        {
            material = parent.InformationMaterial;
        }
        else if (severity >= OtelSeverity.SeverityNumbers.SeverityNumberDebug)
        {
            material = parent.DebugMaterial;
        }
        else
        {
            material = parent.VerboseMaterial;
        }

        if (material != _lastEnrichmentMaterial)
        {
            // Writes into the primary block's renderer, not into one owned by this component.
            PrimaryControl.MeshRenderer.sharedMaterial = material;
            _lastEnrichmentMaterial = material;
        }
    }

    private void UpdateContentValueLabel()
    {
        ContentValue.text = GetContent(Message);
    }

    private void UpdateTrackedOnValueLabel()
    {
        TrackedOnValue.text = Message.Timestamp.ToLocalTime().ToLongTimeString();

        // Uses the latest record's own severity text first; when that is empty, the label falls
        // back to the block's highest severity, which may come from an older record.
        var severityText = !string.IsNullOrEmpty(Message.SeverityText)
            ? Message.SeverityText
            : GetSeverityLabel(HighestSeverity);

        LevelValue.text = severityText;
    }

    private void UpdateMessageTypeValueLabel()
    {
        ConsumableTypeValue.text = GetConsumableTypeValue(Message.ScopeName);
    }

    private void UpdateShardKeyValueLabel()
    {
        // Extract queue shard key from attributes
        var shardKey = Message.ResourceAttributes != null &&
                       ((System.Collections.Generic.IDictionary<string, object>)Message.ResourceAttributes).TryGetValue("if.partition_key", out var value)
            ? value?.ToString()
            : string.Empty;

        // A null attribute set, a missing key and a null value all end as an empty label.
        ShardKeyValue.text = shardKey ?? string.Empty;
    }

    private void UpdateLogCountValueLabel()
    {
        // Only this label is null-checked; the other labels are used as if always assigned.
        if (LogCountValue != null)
        {
            LogCountValue.text = $"{LogCount} logs";
        }
    }

    private string GetConsumableTypeValue(string originalValue)
    {
        if (string.IsNullOrWhiteSpace(originalValue))
        {
            return string.Empty;
        }

        return originalValue;
    }

    private string GetContent(IF.APM.Dto.Adx.Data.Log message)
    {
        var body = message.Body;
        // A body that is null, empty or only whitespace shows as an empty label.
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        if (body.Length > MaxContentLength)
        {
            body = body.Substring(0, MaxContentLength);
        }

        return body;
    }

    /// <summary>
    /// Maps a severity number to a human-readable label.
    /// Delegates to the shared OTel utility.
    /// </summary>
    private static string GetSeverityLabel(int severityNumber)
    {
        return OtelSeverity.ToLabel(severityNumber);
    }

    /// <summary>
    /// Clean up resources when the component is destroyed.
    /// Nulls references.
    /// </summary>
    protected override void OnDestroy()
    {
        // Clears the parent and label references when the component goes away.
        Parent = null;

        ContentValue = null;
        TrackedOnValue = null;
        ConsumableTypeValue = null;
        StopWatchValue = null;
        MachineNameValue = null;
        EnvironmentValue = null;
        LevelValue = null;
        LogCountValue = null;
    }
}
