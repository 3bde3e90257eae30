/*
 * Drives the on-screen block for one span. It keys the block by trace id and times an unfinished
 * span with a stopwatch that starts on enable and stops once the span has an end time or a
 * terminal stage. It also derives an effective stage that turns unfinished spans past the stale
 * threshold into Lost. With a parent TraceDiagnosticsManagerControl, UpdateMaterial picks a
 * highlight or stage outline material; without one it calls ApplyStageColor, which tints the Skin
 * renderer and swaps its far-state texture. ShouldBeDestroyed weighs the parent's sticky, hover
 * and minimum-lifetime preferences, and OnDestroy counts stale blocks as lost on the stage meter
 * before releasing the stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scripts.Statistics;
using UnityEngine;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    /// <summary>
    /// RequireComponent makes Unity add a SpanBlockToolTipProvider to the same GameObject whenever
    /// this component is added.
    /// </summary>
    [SuppressMessage(category: "ReSharper", checkId: "StaticMemberInGenericType")]
    [RequireComponent(typeof(SpanBlockToolTipProvider))]
    public class SpanBlockControl : GenericBlockControl<Span>
    {
        /// <summary>
        /// Started fresh in OnEnable, stopped by UpdateState once the span ends or reaches a
        /// terminal stage, and set to null in OnDestroy; ProcessTime reads it only while the span
        /// has no end time.
        /// </summary>
        private Stopwatch _processWatch;
        private TraceStageMeterProvider _stageMeter;
        private ILogger _logger;

        /// <summary>
        /// Yields null when Parent is null; casting through object lets the conversion compile from
        /// Parent's declared type, but it throws if Parent is any other type.
        /// </summary>
        private SpanHighlighterControl TraceHighlighterControl
        {
            get
            {
                TraceDiagnosticsManagerControl parent = (TraceDiagnosticsManagerControl) (object) Parent;
                return parent?.TraceHighlighter;
            }
        }

        /// <summary>
        /// A span with a recorded end reports its own duration (DurationMs 1250 gives 1.25 s).
        /// Otherwise the live stopwatch is used, and zero is returned when there is no stopwatch. A
        /// null Message makes the lifted comparison false, so it also falls through to the
        /// stopwatch.
        /// </summary>
        public TimeSpan ProcessTime =>
            Message?.EndTime > DateTime.MinValue
                ? TimeSpan.FromMilliseconds(Message.DurationMs)
                : _processWatch?.Elapsed ?? TimeSpan.Zero;

        /// <summary>
        /// Hides rather than overrides the base member, so only calls through a SpanBlockControl
        /// reference see it. A parentless block with a message measures its age from the span's
        /// EndTime against UTC now; every other case uses the base value.
        /// </summary>
        public new TimeSpan LifeTime => Parent != null || Message == null
            ? base.LifeTime
            : DateTime.UtcNow - Message.EndTime;

        /// <summary>
        /// Serialized, but OnEnable always replaces it with the scene's single
        /// PlayerControlsControl.
        /// </summary>
        [field: SerializeField]
        public PlayerControlsControl PlayerControls { get; private set; }

        /// <summary>
        /// When set, ApplyStageColor uses it in place of the stage colour for every stage except
        /// Lost.
        /// </summary>
        [field: SerializeField]
        public Color? ServiceColor { get; set; }

        /// <summary>
        /// Spans of the same trace share one key; with no message the key is the empty string.
        /// </summary>
        protected override string GetBlockKey()
        {
            return Message?.TraceId ?? string.Empty;
        }

        // Stage override as the effective stage. A span with no recorded EndTime but carried past the stale threshold
        // while still in flight reads as Lost.
        // Does not override Message.Stage: consumers statistics reporting.
        public OperationStage EffectiveStage
        {
            get
            {
                // A missing message counts as Published. Terminal stages and spans with an end
                // time keep their stage, so only unfinished Published or Inflight spans can be
                // promoted. For example, an Inflight span started 45 s ago with a 30 s threshold
                // reads as Lost.
                Span message = Message;
                OperationStage stage = message == null ? OperationStage.Published : message.GetStage();

                switch (stage)
                {
                    case OperationStage.Failed:
                    case OperationStage.Processed:
                    case OperationStage.Lost:
                        return stage;
                }

                if (Message?.EndTime > DateTime.MinValue)
                {
                    // Pragmatically completed.
                    return stage;
                }

                return IsStale() || IsSpanStale() ? OperationStage.Lost : stage;
            }
        }

        /// <summary>
        /// Each enable restarts the stopwatch from zero and resolves the logger, stage meter and
        /// player controls as single scene instances.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            _processWatch = Stopwatch.StartNew();
            _logger = this.GetLogger<SpanBlockControl>();
            _stageMeter = this.GetSingleInstanceComponent<TraceStageMeterProvider>();
            PlayerControls = this.GetSingleInstanceComponent<PlayerControlsControl>();
        }

        /// <summary>
        /// Published and Inflight leave the stopwatch running; an end time or any terminal stage
        /// stops it, and Stop on an already stopped watch has no effect. A stage outside the five
        /// handled values throws.
        /// </summary>
        protected override void UpdateState()
        {
            base.UpdateState();

            if (Message == null)
            {
                return;
            }

            if (Message.EndTime > DateTime.MinValue)
            {
                _processWatch?.Stop();
                return;
            }

            switch (Message.GetStage())
            {
                case OperationStage.Published:
                case OperationStage.Inflight:
                    break;
                case OperationStage.Processed:
                    _processWatch.Stop();
                    break;
                case OperationStage.Failed:
                    _processWatch.Stop();
                    break;
                case OperationStage.Lost:
                    _processWatch.Stop();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// A parentless block only recolours its Skin. With a parent, the renderer's material list
        /// is replaced by a single material: the highlight material when the span name is
        /// highlighted, else the stage outline, swapped for the lost outline while IsPossiblyStale
        /// holds.
        /// </summary>
        protected override void UpdateMaterial()
        {
            if (Message == null)
            {
                return;
            }

            // Trace editor example's can fail without parent, otherwise we would use UpdateMaterial() in base class.
            if (Parent == null)
            {
                ApplyStageColor();
                return;
            }

            var materials = new List<Material>();
            OperationStage stage = Message.GetStage();

            // Highlighting by span name takes precedence over every stage look.
            if (Message != null && TraceHighlighterControl.IsHighlighted(Message.SpanName))
            {
                materials.Add(Parent.HighlightMaterial);
            }
            else
            {
                var parent = (TraceDiagnosticsManagerControl) (object) Parent;

                // StatusLooks.LookOf maps the stage to one of four looks; any look outside those
                // throws.
                switch (StatusLooks.LookOf(stage))
                {
                    case OperationStage.Published:
                        // Outlines combine primitive type and stage.
                        materials.Add(IsPossiblyStale() ? parent.OutOfRangeLostMaterial : parent.OutOfRangePublishedMaterial);
                        break;
                    case OperationStage.Processed:
                        materials.Add(IsPossiblyStale() ? parent.OutOfRangeLostMaterial : parent.OutOfRangeProcessedMaterial);
                        break;
                    case OperationStage.Failed:
                        materials.Add(IsPossiblyStale() ? parent.OutOfRangeLostMaterial : parent.OutOfRangeFailedMaterial);
                        break;
                    case OperationStage.Lost:
                        materials.Add(parent.OutOfRangeLostMaterial);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            MeshRenderer.materials = materials.ToArray();
        }

        // Stage recolour and glyph swap.
        public void ApplyStageColor()
        {
            // Without a Skin that has a Renderer, nothing is recoloured or retextured.
            if (Skin == null)
            {
                return;
            }

            var renderer = Skin.GetComponent<Renderer>();
            if (renderer == null)
            {
                return;
            }

            // A missing message is drawn as Published.
            OperationStage stage = Message != null ? Message.GetStage() : OperationStage.Published;

            // A span with no recorded EndTime but carried past the stale threshold while still in flight reads as Lost, not the amber inflight tint.
            if (Message != null && Message.EndTime <= DateTime.MinValue)
            {
                if (stage == OperationStage.Published || stage == OperationStage.Inflight)
                {
                    if (IsSpanStale())
                    {
                        stage = OperationStage.Lost;
                    }
                }
            }

            // Own colour, else the stage colour.
            Color color = stage == OperationStage.Lost
                ? GetStageColor(stage)
                : ServiceColor ?? GetStageColor(stage);

            // Reading renderer.material gives this renderer its own material instance, so the tint
            // does not reach other renderers sharing the asset.
            Material material = renderer.material;
            material.color = color;

            // URP Lit exposes _BaseColor, so recolour that too.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            // Shaders exposing an emissive colour get the same colour there, so the glow matches
            // the base tint.
            if (material.HasProperty("_EmissiveColor"))
            {
                material.SetColor(
                    "_EmissiveColor",
                    color);
            }

            // Far-state glyph per stage, applied to Skin.
            string primaryTexture = stage switch
            {
                OperationStage.Processed => "TraceFar_processed",
                OperationStage.Failed => "TraceFar_failed",
                OperationStage.Lost => "TraceFar_lost",
                _ => "TraceFar_inflight"
            };

            // Published, Inflight and any other stage not matched above use the inflight glyph.
            StatusBlockMesh.ApplyTexture(Skin,
                primaryTexture);
        }

        /// <summary>
        /// Static, so other code can colour by stage without an instance. Stages are first mapped
        /// through LookOf: Failed gives red (0.9, 0.2, 0.2), Lost takes the amber tuple, and a look
        /// outside the four cases falls back to grey 0.6.
        /// </summary>
        public static Color GetStageColor(OperationStage stage)
        {
            switch (StatusLooks.LookOf(stage))
            {
                case OperationStage.Published:
                    return new Color(0.3f, 0.7f, 0.9f);
                case OperationStage.Processed:
                    return new Color(0.3f, 0.8f, 0.4f);
                case OperationStage.Failed:
                    return new Color(0.9f, 0.2f, 0.2f);
                case OperationStage.Lost:
                    return new Color(
                        StatusLooks.Amber.Item1,
                        StatusLooks.Amber.Item2,
                        StatusLooks.Amber.Item3);
                default:
                    return new Color(0.6f, 0.6f, 0.6f);
            }
        }

        // Past the stale threshold.
        private bool IsSpanStale()
        {
            // Finished spans and missing messages are never span-stale.
            if (Message == null)
            {
                return false;
            }

            if (Message.EndTime > DateTime.MinValue)
            {
                return false;
            }

            // Age is measured from StartTime to UTC now, against the parent's lost-threshold
            // preference or 30 s without a parent. The test is strict, so at a 30 s threshold a
            // span aged exactly 30 s is not stale and one aged 31 s is.
            TimeSpan age = DateTime.UtcNow - Message.StartTime;
            int threshold = Parent != null
                ? Parent.PreferencesManager.Value.StackPossiblyLostThresholdSeconds
                : 30;

            return age > TimeSpan.FromSeconds(threshold);
        }

        public override bool IsPossiblyStale()
        {
            // Finished spans are immutable.
            if (Message?.EndTime > DateTime.MinValue)
            {
                return false;
            }

            // Only unfinished spans in a non-terminal stage reach the base check; a missing
            // message counts as Published.
            OperationStage stage = Message?.GetStage() ?? OperationStage.Published;

            if (stage == OperationStage.Processed || stage == OperationStage.Failed || stage == OperationStage.Lost)
            {
                return false;
            }

            return base.IsPossiblyStale();
        }

        public override bool IsStale()
        {
            // Not once it has ended.
            if (Message?.EndTime > DateTime.MinValue)
            {
                return false;
            }

            OperationStage stage = Message?.GetStage() ?? OperationStage.Published;

            // A finished span is immutable, so a post-mortem view keeps whatever verdict it read.
            if (stage == OperationStage.Processed || stage == OperationStage.Failed || stage == OperationStage.Lost)
            {
                return false;
            }

            return base.IsStale();
        }

        /// <summary>
        /// The checks run in priority order. An explicit destroy request wins over everything, and
        /// a parentless block is never removed by itself. Sticky error or sticky lost preferences,
        /// hover and the minimum lifetime each keep the block.
        /// </summary>
        protected override bool ShouldBeDestroyed()
        {
            if (DestroyRequested)
            {
                return true;
            }

            if (Parent == null)
            {
                return false;
            }

            OperationStage stage = Message.GetStage();

            if (Message.HasError() && Parent.PreferencesManager.Value.StickyErrorBlocks)
            {
                return false;
            }

            if (IsStale() && Parent.PreferencesManager.Value.StickyLostBlocks)
            {
                return false;
            }

            if (gameObject.HasHover())
            {
                return false;
            }

            // Minimum stack duration
            TimeSpan lifeTime = TimeSpan.FromSeconds(Parent.PreferencesManager.Value.MinimumStackDurationSeconds);

            if (lifeTime > LifeTime)
            {
                return false;
            }

            if (IsStale())
            {
                // Counted as lost in OnDestroy.
                _logger.LogDebug("Block is stale/lost");
                return true;
            }

            // A live, non-stale span stays until it reaches a terminal stage.
            return stage == OperationStage.Processed || stage == OperationStage.Failed ||
                   stage == OperationStage.Lost;
        }

        protected override void OnDestroy()
        {
            // Staleness is read before base.OnDestroy runs, and each destroyed stale block adds
            // exactly one to the Lost counter.
            if (IsStale() && _stageMeter != null)
            {
                _stageMeter.Lost.Add(1);
            }

            base.OnDestroy();

            // Clearing the stopwatch makes ProcessTime read zero afterwards for a span without an
            // end time.
            if (_processWatch != null)
            {
                _processWatch.Stop();
                _processWatch = null;
            }
        }
    }
}
