/*
 * Groups log records into one grid block per trace and keeps running aggregates for them: the
 * highest severity number, the newest log and whether any log is an error. AddLog is the only way
 * in. It sets the block key from the first trace id it sees, updates the cached values, publishes
 * the newest log as the block's Message and may drop a small falling block coloured by severity.
 * The base block control calls back into UpdateSize, UpdateMaterial and ShouldBeDestroyed, and
 * these read the cached values instead of scanning the list again. Severity decisions use
 * OpenTelemetry severity-number thresholds of 17, 13, 9 and 5.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using IF.APM.Dto.Adx.Data;
using Scenes.Grid.Scenes.Scripts;
using IF.Unity.Camera.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.Preferences.Scripts;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Renderer = UnityEngine.Renderer;
using Object = UnityEngine.Object;

namespace Scenes.Grid.Scenes.Log.Scripts
{
    using Log = IF.APM.Dto.Adx.Data.Log;

    [RequireComponent(typeof(LogBlockToolTipProvider))]
    public class LogBlockControl : GenericBlockControl<Log>
    {
        /// <summary>
        /// Set only while it is still empty, from the first log that has a non-empty TraceId.
        /// GetBlockKey returns it, so it acts as the block's identity.
        /// </summary>
        public string TraceIdKey { get; private set; }
        protected override string? GetBlockKey() => TraceIdKey;
        private readonly List<Log> _logs = new();
        private Log? _cachedLatestLog;
        private bool _cachedHasErrors;
        /// <summary>
        /// Starts at 9, the Information threshold, so HighestSeverity never reports less than 9.
        /// For example, a block holding only severity-5 Debug logs still reports 9.
        /// </summary>
        private int _cachedHighestSeverity = 9;
        /// <summary>
        /// Holds the material last assigned in UpdateMaterial, so sharedMaterial is written only
        /// when the chosen material changes.
        /// </summary>
        private Material? _lastMaterial;

        public int LogCount => _logs.Count;
        public IReadOnlyCollection<Log> Logs => _logs;
        public Log? LatestLog => _cachedLatestLog;
        public int HighestSeverity => _cachedHighestSeverity;

        public void AddLog(Log logMessage)
        {
            // The first non-empty trace id wins. Later logs carrying a different id are still
            // added, but they leave the key unchanged.
            if (string.IsNullOrEmpty(TraceIdKey) && !string.IsNullOrEmpty(logMessage.TraceId))
            {
                TraceIdKey = logMessage.TraceId;
            }

            _logs.Add(logMessage);

            // Update cached highest severity
            var severityNumber = logMessage.SeverityNumber;
            if (severityNumber > _cachedHighestSeverity)
            {
                _cachedHighestSeverity = severityNumber;
            }

            // Update cached latest log
            if (_cachedLatestLog == null || logMessage.Timestamp > _cachedLatestLog.Timestamp)
            {
                _cachedLatestLog = logMessage;
            }

            // Update cached error flag (Error = 17, Critical = 21)
            if (!_cachedHasErrors && logMessage.SeverityNumber >= 17)
            {
                _cachedHasErrors = true;
            }

            // Assigned after the caches are updated, so Message is always the newest log by
            // timestamp, not necessarily the one just added.
            Message = LatestLog;
            SpawnFallingBlock(logMessage.SeverityNumber);
        }

        /// <summary>
        /// Spawns a decorative falling block that rains down from above.
        /// Colored by the log's severity, non-interactive.
        /// </summary>
        private void SpawnFallingBlock(int severityNumber)
        {
            // The cast assumes the parent is a LogDiagnosticsManagerControl. The null check that
            // follows covers a block with no parent.
            var parent = (LogDiagnosticsManagerControl)Parent;
            if (parent == null || !parent.EnableFallingBlocks) return;

            // FPS gate: skip entirely if the frame rate is outside the allowed range
            if (parent.FpsMonitorControl != null && !parent.FpsMonitorControl.IsWithinAllowedFps) return;

            // Skip falling blocks for logs that are off-camera
            if (!CameraVisibility.IsPointVisible(transform.position, 0.1f)) return;
            
            var material = GetMaterialForSeverity(severityNumber, parent);
            if (material == null) return;

            // The spawn point uses the block's own x and z but sits 20 units above the grid's y. A
            // grid at y=0 spawns the block at y=20.
            var gridPos = parent.BlockGrid.transform.position;
            var spawnPos = new Vector3(
                transform.position.x,
                gridPos.y + 20f,
                transform.position.z
            );

            // The block comes from FallingBlockPool and is parented under the grid transform, so
            // it moves with the grid.
            FallingBlockPool.Get(spawnPos, scale: 0.3f, material: material, parent: parent.BlockGrid.transform);
        }

        /// <summary>
        /// Thresholds follow the OpenTelemetry ranges: 17 and up is error, 13–16 warning, 9–12
        /// information, 5–8 debug, and anything lower falls through to verbose.
        /// </summary>
        private Material? GetMaterialForSeverity(int severityNumber, LogDiagnosticsManagerControl parent)
        {
            // Error = 17, Critical = 21
            if (severityNumber >= 17) return parent.ErrorMaterial;
            // Warning = 13
            if (severityNumber >= 13) return parent.WarningMaterial;
            // Information = 9
            if (severityNumber >= 9) return parent.InformationMaterial;
            // Debug = 5
            if (severityNumber >= 5) return parent.DebugMaterial;
            // Verbose = 1, Trace = 1, default to Verbose
            return parent.VerboseMaterial;
        }

        public bool HasMatchingLog()
        {
            return _logs.Count > 0;
        }

        public bool HasErrors()
        {
            return _cachedHasErrors;
        }

        protected override bool RecheckOverlap => true;

        protected override void UpdateSize()
        {
            base.UpdateSize();
            if (IsDestroying) return;
            
            if (Parent == null)
            {
                return;
            }

            // Height grows by 0.1 for each log with no upper limit. Five logs give 1.5, and twenty
            // give 3.0.
            var newHeight = 1.0f + (LogCount * 0.1f);
            ApplyBlockHeight(newHeight);
            // Runs after the height change because a taller block may now intersect its
            // neighbours.
            AdjustForOverlappingBlocks();
        }

        /// <summary>
        /// Applies a color to the Skin renderer based on the highest log level.
        /// </summary>
        public void ApplyLogLevelColor()
        {
            // Reached from UpdateMaterial only when the block has no parent. It colours the skin
            // directly instead of swapping in a shared material.
            if (Skin == null) return;

            var skinRenderer = Skin.GetComponent<Renderer>();
            if (skinRenderer == null) return;

            var color = GetSeverityColor(HighestSeverity);
            // Reading Renderer.material gives this renderer its own material instance, so the
            // colour change does not affect other blocks that share the asset.
            var material = skinRenderer.material;
            material.color = color;

            // Update URP BaseColor if available
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            // Update emissive color so the block glows with its severity color
            if (material.HasProperty("_EmissiveColor"))
            {
                material.SetColor("_EmissiveColor", color);
            }

            // Apply severity texture with standardized naming
            var textureName = HighestSeverity >= 17
                ? "LogFar_error"        // Error
                : HighestSeverity >= 13
                    ? "LogFar_warning"  // Warning
                    : "LogFar_info";    // Info
            // Only three texture tiers exist, so debug and verbose blocks also get the info
            // texture.
            StatusBlockMesh.ApplyTexture(Skin, textureName);
        }

        /// <summary>
        /// Gets the color for a given SeverityNumber.
        /// </summary>
        public static Color GetSeverityColor(int severityNumber)
        {
            // Error = 17, Critical = 21
            if (severityNumber >= 17)
                return new Color(0.9f, 0.2f, 0.2f);           // Red
            // Warning = 13
            if (severityNumber >= 13)
                return new Color(StatusLooks.Amber.R, StatusLooks.Amber.G, StatusLooks.Amber.B);          // Orange
            // Information = 9
            if (severityNumber >= 9)
                return new Color(StatusLooks.InfoBlue.R, StatusLooks.InfoBlue.G, StatusLooks.InfoBlue.B);     // Blue
            // Debug = 5, Verbose/Trace = 1
            if (severityNumber >= 5)
                return new Color(0.5f, 0.5f, 0.5f);           // Silver
            // Anything below 5, including zero or negative values, falls through to this gray.
            return new Color(0.4f, 0.4f, 0.4f);               // Gray (Verbose/Trace)
        }

        /// <inheritdoc />
        public override void InvalidateMaterial()
        {
            // Clearing the remembered material makes the next UpdateMaterial reassign it even if
            // the severity has not changed.
            _lastMaterial = null;
            base.InvalidateMaterial();
        }

        protected override void UpdateMaterial()
        {
            // A block that has received no logs yet keeps whatever material it already has.
            if (_cachedLatestLog == null) return;
            if (Parent == null)
            {
                ApplyLogLevelColor();
                return;
            }
            var parent = (LogDiagnosticsManagerControl)Parent;
            // The material is chosen by the highest severity seen, not by the latest log, so one
            // old error keeps the block on the error material.
            var newMaterial = GetOutOfRangeMaterialForSeverity(_cachedHighestSeverity, parent);
            if (newMaterial != _lastMaterial)
            {
                MeshRenderer.sharedMaterial = newMaterial;
                _lastMaterial = newMaterial;
            }
        }

        private Material GetOutOfRangeMaterialForSeverity(int severityNumber, LogDiagnosticsManagerControl parent)
        {
            // Error = 17, Critical = 21
            if (severityNumber >= 17) return parent.OutOfRangeErrorMaterial;
            // Warning = 13
            if (severityNumber >= 13) return parent.OutOfRangeWarningMaterial;
            // Information = 9
            if (severityNumber >= 9) return parent.OutOfRangeInformationMaterial;
            // Debug = 5
            if (severityNumber >= 5) return parent.OutOfRangeDebugMaterial;
            // Verbose = 1, Trace = 1, default to Verbose
            return parent.OutOfRangeVerboseMaterial;
        }

        protected override bool ShouldBeDestroyed()
        {
            // The checks run in order. Hovering beats everything, even an explicit destroy
            // request, so a block under the pointer is never removed.
            if (gameObject.HasHover()) return false;
            if (DestroyRequested) return true;
            if (Parent == null) return false;

            // When the StickyErrorBlocks preference is on, a block with any error log survives
            // regardless of its age.
            if (HasErrors() && Parent.PreferencesManager.Value.StickyErrorBlocks)
            {
                return false;
            }

            var minimumStackDuration =
                TimeSpan.FromSeconds(Parent.PreferencesManager.Value.MinimumStackDurationSeconds);
            // The block is kept until it has lived the minimum duration. With a 30-second minimum,
            // a block with a LifeTime of 10 seconds stays.
            if (minimumStackDuration > LifeTime)
            {
                return false;
            }

            // Reached only when there is no hover, no destroy request, a parent exists, the
            // error-stickiness rule does not apply and the minimum lifetime has passed.
            return true;
        }

    }
}
