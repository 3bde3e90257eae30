/*
 * Shows the detail panel for a span block: the collected Span messages, the newest of them, its
 * text labels and the primary block's material. AddMessage stores a span in a bag and marks the
 * labels invalid. Message picks the latest span by StartTime, then by highest StatusCode. When a
 * Parent is set, each Update repaints the primary SpanBlockControl's material and refreshes the
 * stopwatch label. The remaining labels are rewritten only after an AddMessage. Stage-dependent
 * choices read PrimaryControl.EffectiveStage, so an aged unfinished span shows as Stage3 here too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;
using Scenes.Grid.Scenes.Scripts;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    public class SpanBlockEnrichmentControl : GenericBlockEnrichmentControl<Span, SpanBlockControl>
    {
        /// <summary>
        /// Span names longer than this many characters are cut in GetContent.
        /// </summary>
        public int                      MaxContentLength = 150;
        public TextMeshPro              ContentValue;
        public TextMeshPro              TrackedOnValue;
        public TextMeshPro              ConsumableTypeValue;
        public TextMeshPro              StopWatchValue;
        public TextMeshPro              MachineNameValue;
        public TextMeshPro              ShardKeyValue;
        public TextMeshPro              EnvironmentValue;
        public TextMeshPro              StageValue;
        /// <summary>
        /// The bag accepts adds from several threads at once and is read only through Message.
        /// </summary>
        private ConcurrentBag<Span> _messages  = new ConcurrentBag<Span>();
        private bool                    _invalidated;
        
        /// <summary>
        /// Sorts the whole bag on every read, and Update reads it several times per frame. Example:
        /// two spans sharing a StartTime with StatusCode 0 and 2 yield the one with 2. Null when
        /// the bag is empty.
        /// </summary>
        public Span Message => _messages
                              .OrderByDescending(m => m.StartTime)
                              .ThenByDescending(m => m.StatusCode)
                              .FirstOrDefault();

        public void AddMessage(Span message)
        {
            _messages.Add(message);
            // Makes the next Update rewrite the text labels for the newly chosen message.
            _invalidated = true;
        }

        protected override void Update()
        {
            if (Message is null) return;
            
            // Material and stopwatch need the parent manager, so they refresh every frame only
            // when one is set.
            if (Parent != null)
            {
                UpdateMaterial();
                UpdateStopWatchValueLabel();
            }

            // The static labels are rewritten only after AddMessage, and the flag is cleared once
            // they are done.
            if (!_invalidated) return;
            
            UpdateContentValueLabel();
            UpdateTrackedOnValueLabel();
            UpdateMessageTypeValueLabel();
            UpdateMachineNameValueLabel();
            UpdateEnvironmentValueLabel();
            UpdateShardKeyValueLabel();

            _invalidated = false;
        }
        
        protected override void UpdateMaterial()
        {
            if (Message is null) return;

            var materials = new List<Material>();
            var traceParent = (TraceDiagnosticsManagerControl)Parent;
            // Uses the in-range materials and takes the stage from EffectiveStage, so an aged
            // unfinished span already arrives as Stage3 and shows the lost material.
            var material = PrimaryControl.EffectiveStage switch
                           {
                               OperationStage.Stage0 => PrimaryControl.IsPossiblyStale() ? traceParent.LostMaterial : traceParent.PublishedMaterial,
                               OperationStage.Stage1 => PrimaryControl.IsPossiblyStale() ? traceParent.LostMaterial : traceParent.ReceivedMaterial,
                               OperationStage.Stage2 => traceParent.ProcessedMaterial,
                               OperationStage.Failed => traceParent.FailedMaterial,
                               OperationStage.Stage3 => traceParent.LostMaterial,
                               _                      => throw new ArgumentOutOfRangeException()
                           };
            materials.Add(material);

            PrimaryControl.MeshRenderer.materials = materials.ToArray();
        }

        private void UpdateContentValueLabel()                            => ContentValue.text        = GetContent(Message);
        
        private void UpdateTrackedOnValueLabel()
        {
            TrackedOnValue.text = Message.StartTime.ToLocalTime().ToLongTimeString();
            // The stage label is set here, so it changes only when a new message invalidates the
            // labels, not every frame.
            StageValue.text     = PrimaryControl.EffectiveStage.ToString();
        }
        
        private void UpdateMessageTypeValueLabel()                        => ConsumableTypeValue.text = GetConsumableTypeValue(Message.SpanName);

        private void UpdateStopWatchValueLabel()
        {
            var control                                     = PrimaryControl;
            // At Stage2, Failed or Stage3 the label keeps its last value instead of ticking on.
            if (control.EffectiveStage is OperationStage.Stage2 or OperationStage.Failed or OperationStage.Stage3) return;
            // The format shows days, hours, minutes, seconds and hundredths; 1.5 seconds shows as
            // 00.00:00:01:50.
            StopWatchValue.text = PrimaryControl.ProcessTime.ToString(@"dd\.hh\:mm\:ss\:ff");
        }

        private void UpdateMachineNameValueLabel()                        => MachineNameValue.text    = Message.GetHostName();
        
        private void UpdateEnvironmentValueLabel()
        {
            // Empty when the span has no resource attributes, no deployment.environment entry, or
            // a null value there.
            var environment = Message.ResourceAttributes != null && Message.ResourceAttributes.TryGetValue("deployment.environment", out var val) ? val?.ToString() : string.Empty;
            EnvironmentValue.text = environment ?? string.Empty;
        }

        private void UpdateShardKeyValueLabel()                           => ShardKeyValue.text       = Message.GetPartitionKey();
        
        private string GetConsumableTypeValue(string originalValue)
        {
            if (string.IsNullOrWhiteSpace(originalValue)) return string.Empty;

            return originalValue;
        }
        
        private string GetContent(Span message)
        {
            var content = message.SpanName;
            if (string.IsNullOrWhiteSpace(content)) return string.Empty;

            // Example: with the default MaxContentLength, a 200-character name keeps its first 150
            // characters.
            if (content.Length > MaxContentLength)
                content = content.Substring(0, MaxContentLength);

            return content;
        }
        
        protected override void OnDestroy()
        {
            // Clears the references this control holds to the bag, parent and labels.
            _messages                = null;
            Parent                   = null;
            ContentValue         = null;
            TrackedOnValue        = null;
            ConsumableTypeValue = null;
            StopWatchValue        = null;
            MachineNameValue     = null;
            EnvironmentValue     = null;
            StageValue           = null;
        }
    }
}
