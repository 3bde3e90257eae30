/*
 * Drives the text labels and the material of a log block from the aggregates held by its primary
 * LogBlockControl. AddMessage only marks the labels as stale. Update then redraws them once on the
 * next frame, which batches any number of arrivals into one refresh. The material is re-evaluated
 * every frame while the block has a parent. Labels show the newest log's body, time, level, scope
 * name and partition key, plus the total log count.
 */
using System.Collections.Generic;
using IF.APM.Dto.Adx.Data;
using Scenes.Grid.Scenes.Scripts;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scripts;
using IF.APM.OpenTelemetry.Conventions;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.Log.Scripts
{
    using Log = IF.APM.Dto.Adx.Data.Log;

    [RequireComponent(typeof(LogBlockToolTipProvider))]
    public class LogBlockEnrichmentControl : GenericBlockEnrichmentControl<Log, LogBlockControl>, IUpdateBehaviour
    {
        /// <summary>
        /// Set by AddMessage and cleared at the end of Update, so each label is rewritten at most
        /// once per frame.
        /// </summary>
        private bool _invalidated;
        /// <summary>
        /// Null until the base class supplies a primary control. The properties below then fall
        /// back to defaults: severity 9 and a count of 0.
        /// </summary>
        private LogBlockControl? LogBlock => PrimaryControl;

        /// <summary>
        /// Longest body, in characters, that GetContent passes to the content label.
        /// </summary>
        public int MaxContentLength = 150;

        public TextMeshPro? ContentValue;
        public TextMeshPro? TrackedOnValue;
        public TextMeshPro? ConsumableTypeValue;
        public TextMeshPro? StopWatchValue;
        public TextMeshPro? MachineNameValue;
        public TextMeshPro? EnvironmentValue;
        public TextMeshPro? LevelValue;
        public TextMeshPro? ShardKeyValue;
        public TextMeshPro? LogCountValue;

        /// <summary>
        /// Gets the latest log message for enrichment updates (tooltip, labels, materials).
        /// </summary>
        public Log? Message => LogBlock?.LatestLog;

        /// <summary>
        /// Gets all log messages that were consumed by this block.
        /// </summary>
        public IReadOnlyCollection<Log>? AllLogs => LogBlock?.Logs;

        /// <summary>
        /// Gets the highest severity number among all consumed logs.
        /// </summary>
        public int HighestSeverity => LogBlock?.HighestSeverity ?? 9;

        /// <summary>
        /// Gets the total count of consumed logs.
        /// </summary>
        public int LogCount => LogBlock?.LogCount ?? 0;

        /// <summary>
        /// The message itself is not read here, because the label data comes from LogBlock's cached
        /// newest log.
        /// </summary>
        public void AddMessage(Log message)
        {
            _invalidated = true;
        }

        public void Update()
        {
            // Until the primary block has a latest log there is nothing to show, and the dirty
            // flag stays set.
            if (Message == null) return;

            if (Parent != null)
            {
                // Runs every frame, before the dirty check, so severity changes reach the material
                // even when the labels are unchanged.
                UpdateMaterial();
            }

            if (!_invalidated) return;

            UpdateContentValueLabel();
            UpdateTrackedOnValueLabel();
            UpdateMessageTypeValueLabel();
            UpdateShardKeyValueLabel();
            UpdateLogCountValueLabel();

            // Cleared only after every label update has finished.
            _invalidated = false;
        }

        protected override void UpdateMaterial()
        {
            if (Message == null) return;

            var parent = (LogDiagnosticsManagerControl)Parent;
            var severityNumber = HighestSeverity;

            Material? newMaterial;
            // Uses the same severity thresholds as LogBlockControl, picking the parent's regular
            // materials by the highest severity.
            if (severityNumber >= 17)
                newMaterial = parent.ErrorMaterial;
            else if (severityNumber >= 13)
                newMaterial = parent.WarningMaterial;
            else if (severityNumber >= 9)
                newMaterial = parent.InformationMaterial;
            else if (severityNumber >= 5)
                newMaterial = parent.DebugMaterial;
            else
                newMaterial = parent.VerboseMaterial;

            // Writing only on change avoids reassigning sharedMaterial every frame.
            if (PrimaryControl.MeshRenderer.sharedMaterial != newMaterial)
            {
                PrimaryControl.MeshRenderer.sharedMaterial = newMaterial;
            }
        }

        private void UpdateContentValueLabel()
        {
            // These label fields are assumed to be assigned. If one is left unset, the dereference
            // throws during Update.
            ContentValue!.text = GetContent(Message!);
        }

        private void UpdateTrackedOnValueLabel()
        {
            TrackedOnValue!.text = Message!.Timestamp.ToLocalTime().ToLongTimeString();
            // The log's own SeverityText wins. Only when it is empty does the label come from the
            // highest severity number. So the label can show the newest log's level while the
            // colour reflects an older, worse log.
            var severityText = !string.IsNullOrEmpty(Message.SeverityText)
                ? Message.SeverityText
                : GetSeverityLabel(HighestSeverity);

            LevelValue!.text = severityText;
        }

        private void UpdateMessageTypeValueLabel()
        {
            ConsumableTypeValue!.text = GetConsumableTypeValue(Message!.ScopeName);
        }

        private void UpdateShardKeyValueLabel()
        {
            // Empty when there are no resource attributes or no if.partition_key entry. A stored
            // null also becomes empty through the ?? below.
            var shardKeyValue = Message!.ResourceAttributes != null &&
                                Message.ResourceAttributes.TryGetValue("if.partition_key", out var sk)
                ? sk?.ToString()
                : string.Empty;
            ShardKeyValue!.text = shardKeyValue ?? string.Empty;
        }

        private void UpdateLogCountValueLabel()
        {
            if (LogCountValue != null)
            {
                LogCountValue.text = $"{LogCount} logs";
            }
        }

        private string GetConsumableTypeValue(string? originalValue)
        {
            // Whitespace-only scope names show as empty.
            if (string.IsNullOrWhiteSpace(originalValue)) return string.Empty;
            return originalValue;
        }

        private string GetContent(Log message)
        {
            var content = message.Body;
            if (string.IsNullOrWhiteSpace(content)) return string.Empty;

            // With the default of 150, a 400-character body is cut to its first 150 characters,
            // with no ellipsis added.
            if (content.Length > MaxContentLength)
            {
                content = content.Substring(0, MaxContentLength);
            }

            return content;
        }

        private static string GetSeverityLabel(int severityNumber) => OtelSeverity.ToLabel(severityNumber);

        /// <summary>
        /// Clears the references on destroy, including Parent.
        /// </summary>
        protected override void OnDestroy()
        {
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
}
