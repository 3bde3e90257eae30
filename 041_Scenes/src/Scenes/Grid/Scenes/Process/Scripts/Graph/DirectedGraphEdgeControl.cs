/*
 * Stretches an edge visual between two transforms each frame. The casing sits at their midpoint
 * facing the start, and the fiber's length follows their distance while its thickness follows a
 * weight plus a count of spans in flight. Callers raise and lower the weight through Strengthen
 * and Weaken, and the edge also weakens itself on a timer, so an edge nobody strengthens sinks to
 * zero. MarkError swaps in an error material that Update puts back after a quiet period. All
 * per-frame work, including both timers, stops while a player-controls component exists and is not
 * playing.
 */
using UnityEngine;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    public class DirectedGraphEdgeControl : StrictMonoBehaviour
    {
        public Transform StartTarget;
        public Transform EndTarget;

        public Transform Casing;
        public Transform Fiber;

        [Header("Fiber")]
        public float MinScale = 0.25f;
        public float MaxScale = 2f;
        /// <summary>
        /// With the default 0.001, the weight must pass 250 before the thickness rises above the
        /// 0.25 floor.
        /// </summary>
        public float SpringMultiplier = 0.001f;

        [Header("In-Flight")]
        [Tooltip("Additional scale per in-flight span")]
        public float InFlightScaleMultiplier = 0.3f;

        [Tooltip("Seconds after last error before edge reverts to normal")]
        public float ErrorDuration = 15f;

        [Header("Self-Decay")]
        [Tooltip("Seconds between self-weakening ticks")]
        public float DecayIntervalSeconds = 10f;

        [Header("Error Visual")]
        public Material ErrorMaterial;
        public Material NormalMaterial;

        /// <summary>
        /// Never negative, because Weaken clamps at zero, while Strengthen adds with no upper
        /// limit.
        /// </summary>
        private float _visualWeight;
        private int _inFlightCount;
        private Renderer _fiberRenderer;
        private bool _hasError;
        private float _errorTimer;
        private float _decayAccumulator;
        private PlayerControlsControl _playerControls;

        public float VisualWeight => _visualWeight;

        protected override void OnEnable()
        {
            base.OnEnable();
            // If Fiber or its renderer is missing, MarkError and the later revert change no
            // material.
            if (Fiber != null) _fiberRenderer = Fiber.GetComponent<Renderer>();
            // Capturing the current shared material gives the error revert something to restore
            // when none was assigned.
            if (_fiberRenderer != null && NormalMaterial == null)
                NormalMaterial = _fiberRenderer.sharedMaterial;
            // May be null, and Update then runs every frame as if playing.
            _playerControls = this.GetSingleInstanceComponent<PlayerControlsControl>(false, false);
        }

        protected override void Update()
        {
            if (_playerControls != null && !_playerControls.IsPlaying) return;
            if (StartTarget == null || EndTarget == null) return;

            var midpoint = StartTarget.position + (EndTarget.position - StartTarget.position) / 2;
            var edgeDistance = (EndTarget.position - StartTarget.position).magnitude;

            Casing.position = midpoint;
            Casing.LookAt(StartTarget.position);

            // Scale: weight-based plus a share per active span, then clamped to max
            var weightScale = Mathf.Clamp(_visualWeight * SpringMultiplier, MinScale, MaxScale);
            var inFlightScale = _inFlightCount * InFlightScaleMultiplier;
            // Example: weight 50 gives 0.05, which is raised to 0.25. Three spans in flight add
            // 0.9, for 1.15, which stays inside the 0.25 to 8 range.
            var targetScale = Mathf.Clamp(weightScale + inFlightScale, MinScale, MaxScale * 4f);
            // X and Z carry the thickness, and Y is half the distance between the targets.
            Fiber.localScale = new Vector3(targetScale, edgeDistance / 2, targetScale);

            // Self-weaken over time
            _decayAccumulator += Time.deltaTime;
            if (_decayAccumulator >= DecayIntervalSeconds)
            {
                _decayAccumulator = 0f;
                // Decay removes a tenth of the weight but at least 1. Weight 50 loses 5, weight 5
                // loses 1, and Weaken stops it at zero.
                var decrement = Mathf.Max(1f, _visualWeight * 0.1f);
                Weaken(decrement);
            }

            // Error flash countdown
            if (_hasError)
            {
                _errorTimer += Time.deltaTime;
                if (_errorTimer >= ErrorDuration)
                {
                    _hasError = false;
                    if (_fiberRenderer != null && NormalMaterial != null)
                        _fiberRenderer.sharedMaterial = NormalMaterial;
                }
            }
        }

        public void Strengthen(float increment = 1f)
        {
            _visualWeight += increment;
        }

        public void Weaken(float decrement = 1f)
        {
            _visualWeight = Mathf.Max(0f, _visualWeight - decrement);
        }

        /// <summary>
        /// Called when a span starts traveling along this edge.
        /// Causes the edge to temporarily enlarge.
        /// </summary>
        public void IncrementInFlight()
        {
            _inFlightCount++;
        }

        /// <summary>
        /// Called when a span finishes traveling along this edge.
        /// </summary>
        public void DecrementInFlight()
        {
            // Extra decrements are ignored, so the count never goes below zero.
            if (_inFlightCount > 0) _inFlightCount--;
        }

        /// <summary>
        /// Called when a span on this edge has an error.
        /// Switches the fiber material to the error material and resets the clear timer.
        /// </summary>
        public void MarkError()
        {
            // Each call restarts the countdown, so the error look lasts ErrorDuration seconds
            // after the most recent error.
            _hasError = true;
            _errorTimer = 0f;
            if (_fiberRenderer != null && ErrorMaterial != null)
                _fiberRenderer.sharedMaterial = ErrorMaterial;
        }

        /// <summary>
        /// Unity compares destroyed objects as null, so an edge whose target node was destroyed
        /// counts as orphaned and Update stops moving it.
        /// </summary>
        public bool IsOrphaned => StartTarget == null || EndTarget == null;
    }
}
