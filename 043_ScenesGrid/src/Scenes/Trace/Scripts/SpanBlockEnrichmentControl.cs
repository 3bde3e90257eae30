/*
 * Shows the details panel for one span block. Span messages are added from outside into a
 * concurrent bag, and the newest by StartTime, ties broken by the highest StatusCode, is treated
 * as the current message. Each Update refreshes the outline material and stopwatch label while a
 * parent exists, and rewrites the remaining text labels only after AddMessage has flagged a
 * change. Stage, timing and staleness are read from PrimaryControl, the SpanBlockControl.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Scripts;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    public class SpanBlockEnrichmentControl :
        GenericBlockEnrichmentControl<Span, SpanBlockControl>,
        IUpdateBehaviour
    {
        /// <summary>
        /// Longer span names are cut to this many characters in the content label.
        /// </summary>
        public int MaxContentLength = 150;

        public TextMeshPro ContentValue;
        public TextMeshPro TrackedOnValue;
        public TextMeshPro ConsumableTypeValue;
        public TextMeshPro StopWatchValue;
        public TextMeshPro MachineNameValue;
        public TextMeshPro EnvironmentValue;
        public TextMeshPro StageValue;
        public TextMeshPro ShardKeyValue;

        /// <summary>
        /// AddMessage may be called from other threads; readers sort a snapshot of the bag.
        /// </summary>
        private ConcurrentBag<Span> _messages = new ConcurrentBag<Span>();
        /// <summary>
        /// Set by AddMessage and cleared once the text labels have been rewritten.
        /// </summary>
        private bool _invalidated;

        /// <summary>
        /// Sorts the whole bag on every read and returns null when it is empty. Two spans with the
        /// same StartTime and status codes 0 and 2 resolve to the one with 2.
        /// </summary>
        public Span Message => _messages
           .OrderByDescending(m => m.StartTime)
           .ThenByDescending(m => m.StatusCode)
           .FirstOrDefault();

        public void AddMessage(Span message)
        {
            _messages.Add(message);
            _invalidated = true;
        }

        /// <summary>
        /// The stage label is written with the tracked-on label, so it follows EffectiveStage only
        /// when a new message arrives, while material and stopwatch follow it every frame.
        /// </summary>
        public void Update()
        {
            if (Message == null)
            {
                return;
            }

            if (Parent != null)
            {
                UpdateMaterial();
                UpdateStopWatchValueLabel();
            }

            if (!_invalidated)
            {
                return;
            }

            UpdateContentValueLabel();
            UpdateTrackedOnValueLabel();
            UpdateMessageTypeValueLabel();
            UpdateMachineNameValueLabel();
            UpdateEnvironmentValueLabel();
            UpdateShardKeyValueLabel();

            _invalidated = false;
        }

        /// <summary>
        /// Uses the plain stage materials rather than the outline ones, applied to the same
        /// renderer SpanBlockControl.UpdateMaterial writes to. Only the Published look is swapped
        /// for the lost material while possibly stale.
        /// </summary>
        protected override void UpdateMaterial()
        {
            if (Message == null)
            {
                return;
            }

            var materials = new List<Material>();
            var parent = (TraceDiagnosticsManagerControl) (object) Parent;

            // Outlines combine primitive type and stage.
            switch (StatusLooks.LookOf(PrimaryControl.EffectiveStage))
            {
                case OperationStage.Published:
                    materials.Add(PrimaryControl.IsPossiblyStale() ? parent.LostMaterial : parent.PublishedMaterial);
                    break;
                case OperationStage.Processed:
                    materials.Add(parent.ProcessedMaterial);
                    break;
                case OperationStage.Failed:
                    materials.Add(parent.FailedMaterial);
                    break;
                case OperationStage.Lost:
                    materials.Add(parent.LostMaterial);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            PrimaryControl.MeshRenderer.materials = materials.ToArray();
        }

        private void UpdateContentValueLabel()
        {
            ContentValue!.text = GetContent(Message);
        }

        private void UpdateTrackedOnValueLabel()
        {
            TrackedOnValue!.text = $"{Message.StartTime.ToLocalTime().ToLongTimeString()}";
            StageValue!.text = $"{PrimaryControl.EffectiveStage}";
        }

        private void UpdateMessageTypeValueLabel()
        {
            ConsumableTypeValue!.text = GetConsumableTypeValue(Message.SpanName);
        }

        /// <summary>
        /// Once the effective stage is terminal the label is left at its last value. For example,
        /// 83.5 s shows as 00.00:01:23:50, with hundredths after the last colon.
        /// </summary>
        private void UpdateStopWatchValueLabel()
        {
            SpanBlockControl control = PrimaryControl;
            switch (control.EffectiveStage)
            {
                case OperationStage.Processed:
                case OperationStage.Failed:
                case OperationStage.Lost:
                    return;
            }

            StopWatchValue!.text = $"{control.ProcessTime:dd\\.hh\\:mm\\:ss\\:ff}";
        }

        private void UpdateMachineNameValueLabel()
        {
            MachineNameValue!.text = Message.GetHostName();
        }

        /// <summary>
        /// A missing attribute dictionary, a missing key or a null value all show as empty text.
        /// </summary>
        private void UpdateEnvironmentValueLabel()
        {
            string environment =
                Message.ResourceAttributes != null &&
                Message.ResourceAttributes.TryGetValue("deployment.environment", out var value)
                    ? value?.ToString()
                    : string.Empty;

            EnvironmentValue!.text = environment ?? string.Empty;
        }

        private void UpdateShardKeyValueLabel()
        {
            ShardKeyValue!.text = Message.GetPartitionKey();
        }

        /// <summary>
        /// Null or whitespace-only names become empty; anything else passes through unchanged.
        /// </summary>
        private string GetConsumableTypeValue(string originalValue)
        {
            if (string.IsNullOrWhiteSpace(originalValue))
            {
                return string.Empty;
            }

            return originalValue;
        }

        /// <summary>
        /// A whitespace-only name becomes empty; a 200-character name with the default limit keeps
        /// its first 150 characters.
        /// </summary>
        private string GetContent(Span message)
        {
            var content = message.SpanName;

            if (string.IsNullOrWhiteSpace(content))
            {
                return string.Empty;
            }

            if (content.Length > MaxContentLength)
            {
                content = content.Substring(startIndex: 0, MaxContentLength);
            }

            return content;
        }

        protected override void OnDestroy()
        {
            // Drops the bag, parent and label references held by this component.
            _messages = null;
            Parent = null;
            ContentValue = null;
            TrackedOnValue = null;
            ConsumableTypeValue = null;
            StopWatchValue = null;
            MachineNameValue = null;
            EnvironmentValue = null;
            StageValue = null;
        }
    }
}
