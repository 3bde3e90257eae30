/*
 * Drives one span block in the trace grid: it times the span, settles the stage the block shows,
 * paints the block and decides when it is culled. ProcessTime and UpdateState use a stopwatch
 * started in OnEnable. The stopwatch runs until the span ends or reaches Stage2, Failed or Stage3.
 * EffectiveStage, ApplyStageColor and the stale checks show an unfinished Stage0 or Stage1 span as
 * Stage3 once it ages past a threshold. A block without a Parent is tinted through its Skin
 * renderer, while a parented block takes its materials from the TraceDiagnosticsManagerControl
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scripts.Statistics;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    [RequireComponent(typeof(SpanBlockToolTipProvider))]
    public class SpanBlockControl : GenericBlockControl<Span>
    {
        /// <summary>
        /// Null when there is no Parent; the cast throws if Parent is set but is not a
        /// TraceDiagnosticsManagerControl.
        /// </summary>
        private SpanHighlighterControl TraceHighlighterControl => ((TraceDiagnosticsManagerControl)Parent)?.TraceHighlighter;
        private Stopwatch              _processWatch;
        private TraceStageMeterProvider _stageMeter;
        private ILogger                 _logger;
        /// <summary>
        /// True after ShouldBeDestroyed has added this block to the Lost meter; OnEnable clears it.
        /// </summary>
        private bool                    _lostCounted;
        
        /// <summary>
        /// Uses the span's own DurationMs once EndTime is set. Until then it uses the stopwatch
        /// time since OnEnable, or zero before the first enable.
        /// </summary>
        public TimeSpan ProcessTime
        {
            get
            {
                if (Message?.EndTime > DateTime.MinValue)
                    return TimeSpan.FromMilliseconds(Message.DurationMs);

                return _processWatch?.Elapsed ?? TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Hides the base LifeTime, so callers typed as the base class still get the base value.
        /// Without a Parent it measures the time since the span's EndTime instead.
        /// </summary>
        public new TimeSpan LifeTime
        {
            get
            {
                if (Parent == null && Message is not null)
                    return DateTime.UtcNow - Message.EndTime;

                return base.LifeTime;
            }
        }

        public PlayerControlsControl PlayerControls { get; private set; }

        /// <summary>
        /// Blocks are keyed by trace id, so spans of one trace share a key; a missing message gives
        /// an empty key.
        /// </summary>
        protected override string GetBlockKey() => Message?.TraceId ?? string.Empty;

        public Color? ServiceColor { get; set; }

        /// <summary>
        /// Terminal stages and finished spans keep their reported stage. An unfinished span that
        /// either stale check flags is reported as Stage3. Example: a Stage1 span with no EndTime,
        /// started 45 seconds ago with a threshold of 30, makes IsSpanStale true and yields Stage3.
        /// </summary>
        public OperationStage EffectiveStage
        {
            get
            {
                var stage = (OperationStage)(Message?.GetStage() ?? default);
                if (stage is OperationStage.Stage2 or OperationStage.Failed or OperationStage.Stage3)
                    return stage;

                if (Message?.EndTime > DateTime.MinValue)
                    return stage;

                if (IsStale() || IsSpanStale())
                    return OperationStage.Stage3;

                return stage;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Each enable starts a fresh stopwatch and clears the lost flag, so a re-enabled block
            // is timed and counted anew.
            _processWatch = Stopwatch.StartNew();
            _lostCounted = false;
            _logger = this.GetLogger<SpanBlockControl>();

            _stageMeter = this.GetSingleInstanceComponent<TraceStageMeterProvider>();
            PlayerControls = this.GetSingleInstanceComponent<PlayerControlsControl>();
        }
        
        protected override void UpdateState()
        {
            base.UpdateState();

            if (Message is null) return;

            // A finished span freezes the stopwatch; ProcessTime then reads DurationMs instead.
            if (Message.EndTime > DateTime.MinValue)
            {
                _processWatch?.Stop();
                return;
            }

            var stage = Message.GetStage();

            // Stage0 and Stage1 keep the stopwatch running, Stage2, Failed and Stage3 stop it, and
            // any other value throws.
            switch (stage)
            {
                case OperationStage.Stage0:
                case OperationStage.Stage1:
                    break;
                case OperationStage.Stage2:
                    _processWatch.Stop();
                    break;
                case OperationStage.Failed:
                    _processWatch.Stop();
                    break;
                case OperationStage.Stage3:
                    _processWatch.Stop();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        protected override void UpdateMaterial()
        {
            if (Message is null) return;

            // Blocks without a Parent have no manager materials, so they are tinted through
            // ApplyStageColor instead.
            if (Parent == null)
            {
                ApplyStageColor();
                return;
            }

            var materials = new List<Material>();
            var stage     = Message.GetStage();
            // A highlighted span name overrides the stage material with the parent's highlight
            // material.
            if (Message is not null && TraceHighlighterControl.IsHighlighted(Message.SpanName))
            {
                materials.Add(Parent.HighlightMaterial);
            }
            else
            {
                var traceParent = (TraceDiagnosticsManagerControl)Parent;
                // Uses the OutOfRange material set. Stage0, Stage1, Stage2 and Failed switch to
                // the lost material while IsPossiblyStale holds, and Stage3 always shows it.
                var material = stage switch
                           {
                               OperationStage.Stage0 => IsPossiblyStale() ? traceParent.OutOfRangeLostMaterial : traceParent.OutOfRangePublishedMaterial,
                               OperationStage.Stage1 => IsPossiblyStale() ? traceParent.OutOfRangeLostMaterial : traceParent.OutOfRangeReceivedMaterial,
                               OperationStage.Stage2 => IsPossiblyStale() ? traceParent.OutOfRangeLostMaterial : traceParent.OutOfRangeProcessedMaterial,
                               OperationStage.Failed => IsPossiblyStale() ? traceParent.OutOfRangeLostMaterial : traceParent.OutOfRangeFailedMaterial,
                               OperationStage.Stage3 => traceParent.OutOfRangeLostMaterial,
                               _                      => throw new ArgumentOutOfRangeException()
                           };
                materials.Add(material);
            }

            // Assigning the array replaces every material on the renderer with the single chosen
            // one.
            MeshRenderer.materials = materials.ToArray();
        }

        public void ApplyStageColor()
        {
            if (Skin == null) return;

            var renderer = Skin.GetComponent<Renderer>();
            if (renderer == null) return;
            
            // A null Message is painted as Stage0.
            var stage    = Message != null ? Message.GetStage() : OperationStage.Stage0;
            var isFinal  = Message?.EndTime > DateTime.MinValue;
            // Only an unfinished Stage0 or Stage1 span can be recoloured as Stage3 by age; other
            // stages keep their own colour.
            if (Message != null && !isFinal)
            {
                if (stage == OperationStage.Stage0 || stage == OperationStage.Stage1)
                {
                    if (IsSpanStale())
                        stage = OperationStage.Stage3;
                }
            }

            // Stage3 always uses its stage colour so aged blocks look alike; every other stage
            // prefers ServiceColor when one is set.
            var color = stage == OperationStage.Stage3 ? GetStageColor(stage) : (ServiceColor ?? GetStageColor(stage));

            // Reading renderer.material gives this renderer its own material instance, so the tint
            // does not spread to other blocks sharing the material.
            var mat = renderer.material;
            mat.color = color;
            
            // The colour is also written to these shader properties when the material declares
            // them.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", color);
        }

        /// <summary>
        /// Any stage without its own case gets a neutral gray.
        /// </summary>
        public static Color GetStageColor(OperationStage stage) => stage switch
        {
            OperationStage.Stage0 => new Color(0.3f, 0.7f, 0.9f), // Light Blue
            OperationStage.Stage1 => new Color(0.9f, 0.7f, 0.2f), // Gold
            OperationStage.Stage2 => new Color(0.3f, 0.8f, 0.4f), // Green
            OperationStage.Failed => new Color(0.9f, 0.2f, 0.2f), // Red
            OperationStage.Stage3 => new Color(0.5f, 0.5f, 0.5f), // Gray
            _ => new Color(0.6f, 0.6f, 0.6f)
        };

        /// <summary>
        /// Only an unfinished span can be stale by age. Its age since StartTime is compared with
        /// StackPossiblyLostThresholdSeconds from the parent's preferences, or with 30 seconds
        /// without a Parent. Example: no Parent and a start 31 seconds ago gives true.
        /// </summary>
        private bool IsSpanStale()
        {
            if (Message == null) return false;
            if (Message.EndTime > DateTime.MinValue) return false;
            
            var age = DateTime.UtcNow - Message.StartTime;
            var threshold = Parent != null ? Parent.PreferencesManager.Value.StackPossiblyLostThresholdSeconds : 30;
            return age > TimeSpan.FromSeconds(threshold);
        }

        /// <summary>
        /// Finished spans and spans in Stage2, Failed or Stage3 are never possibly stale; only the
        /// rest defer to the base rule.
        /// </summary>
        public override bool IsPossiblyStale()
        {
            if (Message?.EndTime > DateTime.MinValue) return false;
            var stage = (OperationStage)(Message?.GetStage() ?? default);
            if (stage is OperationStage.Stage2 or OperationStage.Failed or OperationStage.Stage3) return false;
            return base.IsPossiblyStale();
        }

        /// <summary>
        /// The same exclusions as IsPossiblyStale apply before the base stale rule.
        /// </summary>
        public override bool IsStale()
        {
            if (Message?.EndTime > DateTime.MinValue) return false;
            var stage = (OperationStage)(Message?.GetStage() ?? default);
            if (stage is OperationStage.Stage2 or OperationStage.Failed or OperationStage.Stage3) return false;
            return base.IsStale();
        }

        /// <summary>
        /// Checks run in order. An explicit request always destroys, and an unparented block is
        /// otherwise kept. Then sticky errors, sticky stale blocks, hover and the minimum lifetime
        /// each keep the block. Example: MinimumStackDurationSeconds 5 with a LifeTime of 3 seconds
        /// keeps it.
        /// </summary>
        protected override bool ShouldBeDestroyed()
        {
            if (DestroyRequested)   return true;

            if (Parent == null)     return false;

            // Inverse hover cull: short lived spans / messages should remain if hovered
            var stage = Message.GetStage();
            if (Message.HasError() && Parent.PreferencesManager.Value.StickyErrorBlocks)
                return false;

            if (IsStale() && Parent.PreferencesManager.Value.StickyLostBlocks)
                return false;

            if (gameObject.HasHover()) return false;

            if (TimeSpan.FromSeconds(Parent.PreferencesManager.Value.MinimumStackDurationSeconds) > LifeTime)
                return false;

            if (IsStale())
            {
                // Counts a lost block here when removal is decided; OnDestroy counts only a stale
                // block not already counted here.
                _stageMeter.Lost.Add(1);
                _lostCounted = true;
                _logger.LogDebug("Block is stale/lost");
                return true;
            }

            // Past those checks a block that is not stale goes only once it reaches Stage2, Failed
            // or Stage3.
            return stage is OperationStage.Stage2 or OperationStage.Failed or OperationStage.Stage3;
        }

        protected override void OnDestroy()
        {
            // Skips counting when no meter was found in OnEnable.
            if (!_lostCounted && IsStale() && _stageMeter != null)
            {
                _stageMeter.Lost.Add(1);
            }
            base.OnDestroy();
            
            // The stopwatch is dropped after the base cleanup, so ProcessTime then reads zero for
            // an unfinished span.
            _processWatch?.Stop();
            _processWatch = null;
        }
    }
}
