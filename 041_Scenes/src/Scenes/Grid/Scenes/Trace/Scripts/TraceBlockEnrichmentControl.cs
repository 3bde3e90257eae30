/*
 * Keeps a trace block's text labels and its colour in step with the block's root span. The
 * diagnostics manager calls AddMessage each time a span joins the block, and that call only sets a
 * dirty flag. Update runs every frame: it first refreshes the material, the stopwatch and the
 * stage, since these change over time without any new span. It then rewrites the span-derived
 * labels only while the flag is set, and clears the flag afterwards. The stage materials come from
 * Parent, which UpdateMaterial casts to TraceDiagnosticsManagerControl, and a material is assigned
 * only when it differs from the last one.
 */
using IF.APM.App.Http.Api.Client;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;
using Scenes.Grid.Scenes.Scripts;
using System;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    public class TraceBlockEnrichmentControl : GenericBlockEnrichmentControl<Span, TraceBlockControl>
    {
        public TextMeshPro ContentValue;
        public TextMeshPro TrackedOnValue;
        public TextMeshPro ConsumableTypeValue;
        public TextMeshPro StopWatchValue;
        public TextMeshPro MachineNameValue;
        public TextMeshPro EnvironmentValue;
        public TextMeshPro StageValue;
        public TextMeshPro ShardKeyValue;
        public TextMeshPro SpanCountValue;
        /// <summary>
        /// Character cap for the ContentValue label; GetContent cuts a 200-character span name to
        /// its first 150 characters and adds no ellipsis.
        /// </summary>
        public int MaxContentLength = 150;
        /// <summary>
        /// Dirty flag: AddMessage sets it and Update clears it after the label refresh, so the
        /// labels stay empty until the first AddMessage.
        /// </summary>
        private bool _invalidated;
        /// <summary>
        /// Remembers the material last written to the renderer, so that sharedMaterial is assigned
        /// only when the chosen material changes.
        /// </summary>
        private Material _lastEnrichmentMaterial;

        /// <summary>
        /// Primary message for this trace block (root span).
        /// </summary>
        public Span Message => PrimaryControl?.RootSpan;

        /// <summary>
        /// Marks the labels for refresh. Called by the diagnostics manager when
        /// a new span is added to the block.
        /// </summary>
        public void AddMessage(Span message)
        {
            // The passed span is ignored; the refreshed labels always read Message, the root span
            // of PrimaryControl, not the span that just arrived.
            _invalidated = true;
        }

        protected override void Update()
        {
            // OnDestroy sets Parent to null, so after destruction every later Update call returns
            // here.
            if (Parent == null)
                return;

            if (PrimaryControl == null || Message == null)
                return;

            // These three run on every frame because the elapsed time and the effective stage can
            // change while no span arrives.
            UpdateMaterial();
            UpdateStopWatchValueLabel();
            UpdateStageLabel();

            // Skips the string building and text writes on frames without a new span.
            if (!_invalidated)
                return;

            UpdateContentValueLabel();
            UpdateTrackedOnValueLabel();
            UpdateMessageTypeValueLabel();
            UpdateMachineNameValueLabel();
            UpdateEnvironmentValueLabel();
            UpdateShardKeyValueLabel();
            UpdateSpanCountValueLabel();

            // Cleared only after all seven updaters finish, so if one of them throws, the flag
            // stays set and the labels are retried on the next frame.
            _invalidated = false;
        }

        protected override void UpdateMaterial()
        {
            if (PrimaryControl == null)
                return;

            // Hard cast: a Parent of any other type throws InvalidCastException here.
            var manager = (TraceDiagnosticsManagerControl)Parent;

            var stage = PrimaryControl.EffectiveStage;
            Material targetMaterial;

            // Published and Received use LostMaterial while IsPossiblyStale is true, e.g. a stale
            // Published trace is drawn with LostMaterial. Processed, Failed and Lost ignore
            // staleness. Any other enum value throws.
            switch (stage)
            {
                case OperationStage.Published:
                    targetMaterial = PrimaryControl.IsPossiblyStale()
                        ? manager.LostMaterial
                        : manager.PublishedMaterial;
                    break;

                case OperationStage.Received:
                    targetMaterial = PrimaryControl.IsPossiblyStale()
                        ? manager.LostMaterial
                        : manager.ReceivedMaterial;
                    break;

                case OperationStage.Processed:
                    targetMaterial = manager.ProcessedMaterial;
                    break;

                case OperationStage.Failed:
                    targetMaterial = manager.FailedMaterial;
                    break;

                case OperationStage.Lost:
                    targetMaterial = manager.LostMaterial;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Reference comparison. Writing sharedMaterial rather than material avoids Unity
            // creating a per-renderer material copy.
            if (targetMaterial != _lastEnrichmentMaterial)
            {
                PrimaryControl.MeshRenderer.sharedMaterial = targetMaterial;
                _lastEnrichmentMaterial = targetMaterial;
            }
        }

        #region Property label updaters

        private void UpdateContentValueLabel()
        {
            if (Message == null)
                return;
            ContentValue.text = GetContent(Message);
        }

        private void UpdateTrackedOnValueLabel()
        {
            if (Message == null)
                return;
            // Shows only the local time of day; the date is dropped.
            TrackedOnValue.text = Message.StartTime.ToLocalTime().ToLongTimeString();
        }

        /// <summary>
        /// Updates the stage label based on the current effective stage of this trace.
        /// </summary>
        private void UpdateStageLabel()
        {
            // Unlike most other label updaters, this one tolerates an unassigned StageValue field.
            if (PrimaryControl == null || StageValue == null)
                return;
            StageValue.text = PrimaryControl.EffectiveStage.ToString();
        }

        private void UpdateMessageTypeValueLabel()
        {
            if (Message == null)
                return;
            ConsumableTypeValue.text = GetConsumableTypeValue(Message.SpanName);
        }

        private void UpdateStopWatchValueLabel()
        {
            if (PrimaryControl == null)
                return;

            var stage = PrimaryControl.EffectiveStage;

            // Terminal stages — show frozen total journey time
            if (stage == OperationStage.Processed
             || stage == OperationStage.Failed
             || stage == OperationStage.Lost)
            {
                // Terminal stages show the frozen total CombinedDuration, while other stages show
                // the running ProcessTime. In this format, 1 day, 2 h, 3 min and 4.56 s renders as
                // "01.02:03:04:56", where the last field is hundredths of a second.
                StopWatchValue.text = PrimaryControl.CombinedDuration.ToString(@"dd\.hh\:mm\:ss\:ff");
            }
            else
            {
                StopWatchValue.text = PrimaryControl.ProcessTime.ToString(@"dd\.hh\:mm\:ss\:ff");
            }
        }

        private void UpdateMachineNameValueLabel()
        {
            if (Message == null)
                return;
            MachineNameValue.text = Message.GetHostName();
        }

        private void UpdateEnvironmentValueLabel()
        {
            if (Message == null)
                return;
            // A null attribute map or a missing key gives an empty string. A key with a null value
            // gives null, which the next line turns into an empty string.
            var value = Message.ResourceAttributes != null && Message.ResourceAttributes.TryGetValue("deployment.environment", out var resourceAttribute)
                ? resourceAttribute?.ToString()
                : string.Empty;
            EnvironmentValue.text = value ?? string.Empty;
        }

        private void UpdateShardKeyValueLabel()
        {
            if (Message == null)
                return;
            ShardKeyValue.text = Message.GetPartitionKey();
        }

        private void UpdateSpanCountValueLabel()
        {
            if (SpanCountValue == null || PrimaryControl == null)
                return;
            // For example, a block holding three spans shows "3 spans".
            SpanCountValue.text = $"{PrimaryControl.SpanCount} spans";
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Whitespace-only or null values become an empty string; any other value is returned
        /// unchanged.
        /// </summary>
        private string GetConsumableTypeValue(string originalValue)
        {
            if (string.IsNullOrWhiteSpace(originalValue))
                return string.Empty;

            return originalValue;
        }

        private string GetContent(Span message)
        {
            var content = message.SpanName;
            if (string.IsNullOrWhiteSpace(content))
                return string.Empty;

            if (content.Length > MaxContentLength)
                return content.Substring(0, MaxContentLength);

            return content;
        }

        #endregion

        /// <summary>
        /// Drops the references to the labels and to Parent; clearing Parent makes Update return at
        /// its first check.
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
            StageValue = null;
            SpanCountValue = null;
        }
    }
}
