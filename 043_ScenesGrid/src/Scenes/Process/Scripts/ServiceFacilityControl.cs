#nullable enable

using System;
using System.Collections.Generic;
using IF.Unity.Diagnostics.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using Scenes.Grid.Scripts.Table;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// A process facility.
    /// </summary>
    public class ServiceFacilityControl : GenericFacilityControl
    {
        public const string PhantomTag = "phantom";
        public const string NoConsumerTag = "no-consumer";
        public const string NoServerTag = "no-server";
        public const string NotConsumingTag = "not-consuming";
        public const string NotAnsweringTag = "not-answering";
        public const string UnreadTag = "unread";
        public const string UnansweredTag = "unanswered";

        // PROD-SP-060: Every renderer EXCEPT the Bubble takes the "phantom tint" material while
        // the node is a phantom. The Bubble is the one visual exception: its renderers get the
        // PhantomVoid halo material. Each renderer's original material is restored on demotion.
        [UnityEngine.Header("Phantom-State Materials")]
        [Tooltip("Original phantom tint. Applied to every child Renderer EXCEPT the Bubble while this facility is a phantom (the dark/holographic on-platform read). Each renderer's original sharedMaterial is recorded on entry and restored on demotion. Leave null to skip the tint.")]
        public Material? PhantomMaterial = null;

        [Tooltip("PROD-SP-060 halo material (PhantomVoid) applied to the Bubble renderer while phantom — the glowing dark-core corona that makes the node obviously a phantom. Leave null to leave the Bubble untouched.")]
        public Material? BubbleMaterial = null;

        [Tooltip("The node's Bubble object. While phantom, its renderer(s) get BubbleMaterial (the halo) instead of the PhantomMaterial tint. Everything else on the facility keeps rendering normally (floor, structure, ring, label, edges).")]
        public GameObject? Bubble = null;

        // The full pre-promotion tag array, so that a later demotion can hand Tags back
        // to the set it had before this phantom episode.
        private string?[]? _tagsBeforePhantom;

        private bool _instrumentedBeforePhantom;

        [Tooltip("A trace block that shows this facility's status with the distance trace materials. Left empty, nothing happens.")]
        public TraceBlockControl? StatusBlock = null;

        private TraceDiagnosticsManagerControl? _traceManager;

        private static Material? _noDataMaterial;

        private static Material? _idleMaterial;

        public DateTime PhantomEvidenceUtc { get; private set; }

        public void RefreshPhantomEvidence()
        {
            // Evidence time is only stamped while phantom; promotion resets it to default.
            if (!IsPhantom) return;
            PhantomEvidenceUtc = DateTime.UtcNow;
        }

        public bool IsPhantom => Standing != null;

        /// <summary>A live node with no telemetry evidence to justify instrumented standing.
        /// This is not a runtime ghost; phantom is exclusively KL-5 standing.</summary>
        public bool IsUninstrumentedService => !IsInstrumented && !IsPhantom;

        public bool IsInstrumentedService => IsInstrumented;

        protected override bool IsPhantomNode => IsPhantom;

        // A phantom is a place-holder for something not yet confirmed to exist; counting it as
        // if it was a real instance is exactly what phantom-mode is meant to avoid until the
        // node gets promoted.
        protected override bool ShowsInstanceCount => base.ShowsInstanceCount && !IsPhantom;

        protected override void UpdateNeon()
        {
            // The status block is refreshed before the base neon update on every call.
            ShowStatusBlock();
            base.UpdateNeon();
        }

        private Material NoDataMaterial
        {
            get
            {
                if (_noDataMaterial == null)
                    _noDataMaterial = UnityEngine.Resources.Load<Material>("FacilityNoData");
                // Falls back to the trace manager's lost material when the resource is absent;
                // only called after ShowStatusBlock has found a manager, so the null-forgiving
                // access holds.
                return _noDataMaterial != null ? _noDataMaterial : _traceManager!.OutOfRangeLostMaterial;
            }
        }

        private Material IdleMaterial
        {
            get
            {
                if (_idleMaterial == null)
                    _idleMaterial = UnityEngine.Resources.Load<Material>("FacilityIdle");
                // Same fallback pattern as NoDataMaterial, using the processed material instead.
                return _idleMaterial != null ? _idleMaterial : _traceManager!.OutOfRangeProcessedMaterial;
            }
        }

        private void ShowStatusBlock()
        {
            var skin = StatusBlock != null && StatusBlock.Skin != null
                ? StatusBlock.Skin.GetComponent<MeshRenderer>()
                : null;
            if (skin == null)
                return;

            if (_traceManager == null)
            {
                // The lookup runs only until a manager is found; with none in the scene the block
                // keeps its current material and the search repeats on the next neon update.
                _traceManager = UnityEngine.Object.FindAnyObjectByType<TraceDiagnosticsManagerControl>();
                if (_traceManager == null)
                    return;
            }

            var look = FacilityStateSource.Block(ServerLook, ShowsCallFailure, IsInstrumented, IsIdle);
            var material = look switch
            {
                FacilityBlockLook.Failed => _traceManager.OutOfRangeFailedMaterial,
                FacilityBlockLook.NoData => NoDataMaterial,
                FacilityBlockLook.Idle => IdleMaterial,
                FacilityBlockLook.Lost => _traceManager.OutOfRangeLostMaterial,
                _ => _traceManager.OutOfRangeProcessedMaterial,
            };
            // Reassigns and reapplies the mesh only on change, so repeated neon updates with an
            // unchanged look cost nothing.
            if (material != null && skin.sharedMaterial != material)
            {
                skin.sharedMaterial = material;
                StatusBlockMesh.Apply(skin.gameObject);
            }
        }

        // Paint-don't-panel: TMP texts keep their authored tint.
        private static bool DrawsText(Renderer r)
        {
            return r.GetComponent<TMPro.TMP_Text>() != null || r.GetComponent<TMPro.TMP_SubMesh>() != null;
        }

        public void MarkAsPhantom(string?[] phantomTags)
        {
            // Re-entry is ignored so the saved pre-phantom tags and meter counts are captured once
            // per episode.
            if (IsPhantom) return;

            _tagsBeforePhantom = Tags;
            // A null tag array falls back to the single phantom tag.
            Tags = phantomTags ?? new[] { PhantomTag };
            StandAsPhantom(PhantomSenders.IsQueue(null, Tags));

            // PROD-PH-008: push the original phantom tint onto every renderer. Record each
            // renderer's existing sharedMaterial so PromoteFromPhantom can restore. EXCEPT the
            // Bubble: it gets the PhantomVoid halo instead (PROD-SP-060), recorded the same way.
            if (_restoreOnDemote.Count == 0)
            {
                var bubbleTransform = Bubble != null ? Bubble.transform : null;
                foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null) continue;

                    // Paint, don't panel: TMP label keeps its authored tint.
                    if (DrawsText(renderer)) continue;

                    // A renderer counts as Bubble when it is the Bubble itself or any descendant
                    // of it.
                    var useBubbleMaterial = bubbleTransform != null
                        && (renderer.transform == bubbleTransform || renderer.transform.IsChildOf(bubbleTransform));
                    var target = useBubbleMaterial ? BubbleMaterial : PhantomMaterial;
                    // A renderer with no target material is left alone and not recorded, so
                    // demotion never touches it.
                    if (target == null) continue;

                    _restoreOnDemote.Add((renderer, renderer.sharedMaterial));
                    renderer.sharedMaterial = target;
                }
            }

            PhantomEvidenceUtc = DateTime.UtcNow;

            Parent?.LayoutEngine?.SetPhantom(gameObject, true);

            if (Parent != null && Parent.PhantomMeter != null)
            {
                // Phantom is a running gauge, raised here and lowered on promotion;
                // PhantomPromoted counts entries only.
                Parent.PhantomMeter.Phantom.Add(1);
                Parent.PhantomMeter.PhantomPromoted.Add(1);
            }
        }

        public void GoDarkInPlace(string?[] phantomTags)
        {
            if (IsPhantom) return;

            // Records the instrumented flag before MarkAsPhantom so promotion can give it back
            // after it is cleared here.
            _instrumentedBeforePhantom = IsInstrumented;
            MarkAsPhantom(phantomTags);
            IsInstrumented = false;
        }

        /// <summary>
        /// KL-5: clean demotion. Phantom standing ends and normal relevance decides the node.
        /// </summary>
        public void PromoteFromPhantom(bool touch = true)
        {
            if (!IsPhantom) return;

            Tags = PhantomStateTags.RestoredAfterPhantom(_tagsBeforePhantom, Tags);
            _tagsBeforePhantom = null;
            // OR-ed in, so promotion can restore instrumentation but never removes any gained
            // meanwhile.
            IsInstrumented |= _instrumentedBeforePhantom;
            _instrumentedBeforePhantom = false;
            PhantomEvidenceUtc = default;

            EndPhantomStanding();

            // PROD-PH-008: restore the original materials the facility came in with. Demoted nodes
            // should look exactly like any other call-mode node again - not stale ghost colour.
            foreach ((Renderer renderer, Material original) in _restoreOnDemote)
            {
                // Renderers destroyed during the phantom episode are skipped.
                if (renderer != null)
                    renderer.sharedMaterial = original;
            }
            _restoreOnDemote.Clear();

            // Callers pass false to demote without touching the node.
            if (touch)
                Touch();

            Parent?.LayoutEngine?.SetPhantom(gameObject, false);

            if (Parent != null && Parent.PhantomMeter != null)
            {
                Parent.PhantomMeter.Phantom.Add(-1);
                Parent.PhantomMeter.PhantomDemoted.Add(1);
            }
        }

        // PROD-PH-008: per-Renderer original-material log, captured on phantom entry and consumed on
        // exit.
        private readonly System.Collections.Generic.List<(Renderer renderer, Material original)> _restoreOnDemote =
            new System.Collections.Generic.List<(Renderer, Material)>();
    }
}
