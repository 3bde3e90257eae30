/*
 * Re-evaluates registered facilities on a fixed unscaled-time interval. Each pass copies the
 * inspector settings into the selector, feeds it the current frame rate and records the main
 * camera's position. It then builds one candidate per facility in list order and lets the selector
 * fill _granted, whose entries are pushed back through SetErrorFireGranted. Candidates, grants and
 * facilities share the same index, so the list must not change during a pass.
 */
using System;
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using IF.Unity.UX.Scripts;
using Unity.Profiling;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Scene-level authority over the fires of erroring facilities.
    ///
    /// Each pass builds a candidate per registered facility, from whether it
    /// wants the fire, whether it is on screen and how far it is from the
    /// viewer, and lets the selector grant at most <see cref="MaxBurningFires"/>
    /// of them. Below the minimum frame rate every fire goes out.
    /// </summary>
    public class FacilityFireBudgetControl : MonoBehaviour
    {
        static readonly ProfilerMarker EvaluateMarker = new ProfilerMarker("FacilityFireBudgetControl.Evaluate");

        [Tooltip("Most erroring facilities that may show the fire at once. " +
                 "The red neon and spot light show on every erroring facility regardless.")]
        [Range(0, 20)]
        public int MaxBurningFires = 3;

        [Tooltip("Below this smoothed frame rate every fire goes out.")]
        public float MinFpsForFire = 30f;

        [Tooltip("The frame rate must climb this far above MinFpsForFire before " +
                 "fires come back, so putting them out does not immediately relight them.")]
        public float ResumeFpsMargin = 10f;

        [Tooltip("Fires stay out at least this long after a frame-rate drop.")]
        public float MinSecondsWithoutFireAfterDrop = 10f;

        [Tooltip("Seconds between budget passes.")]
        [Range(0.1f, 10f)]
        public float EvaluationIntervalSeconds = 1f;

        [Tooltip("Viewport border (0.1 = 10%) still counted as on-screen, so a fire " +
                 "at the screen edge does not pop.")]
        [Range(0f, 0.5f)]
        public float OnScreenViewportMargin = 0.1f;

        readonly List<GenericFacilityControl> _facilities = new List<GenericFacilityControl>();
        readonly List<FireCandidate> _candidates = new List<FireCandidate>();
        readonly FireBudgetSelector _selector = new FireBudgetSelector();
        bool[] _granted = Array.Empty<bool>();

        Camera _viewer;
        FpsMonitorControl _fpsMonitor;

        Vector3 _viewerPosition;
        bool _hasViewerPosition;
        float _timeSinceEvaluation;

        public void Register(GenericFacilityControl facility)
        {
            // Null and already-registered facilities are ignored, so each facility appears only
            // once.
            if (facility != null && !_facilities.Contains(facility))
                _facilities.Add(facility);
        }

        public void Unregister(GenericFacilityControl facility)
        {
            _facilities.Remove(facility);
        }

        /// <summary>
        /// The viewer position taken at the last budget pass.
        /// False until a viewer has existed at least once.
        /// </summary>
        public bool TryGetViewerPosition(out Vector3 position)
        {
            // The flag is rewritten on every pass, so it is false whenever the last pass found no
            // camera; the position then keeps its previous value.
            position = _viewerPosition;
            return _hasViewerPosition;
        }

        void Update()
        {
            // Unscaled time keeps passes running while the game is paused or slowed.
            _timeSinceEvaluation += Time.unscaledDeltaTime;
            if (_timeSinceEvaluation < EvaluationIntervalSeconds)
                return;

            // The timer is reset rather than reduced, so any overshoot is dropped: with a 1 s
            // interval, a pass at 1.03 s starts the next count from zero.
            _timeSinceEvaluation = 0f;

            using (EvaluateMarker.Auto())
                Evaluate();
        }

        void Evaluate()
        {
            _selector.MaxBurning = MaxBurningFires;
            _selector.MinFps = MinFpsForFire;
            _selector.ResumeFpsMargin = ResumeFpsMargin;
            _selector.MinSecondsSuppressed = MinSecondsWithoutFireAfterDrop;

            var fpsMonitor = ResolveFpsMonitor();
            // Without an FPS monitor, the selector is given positive infinity as the frame rate.
            var fps = fpsMonitor != null ? fpsMonitor.Fps : float.PositiveInfinity;
            var frameRateOk = _selector.UpdateFrameRateGate(fps, Time.unscaledTime);

            var viewer = ResolveViewer();
            _hasViewerPosition = viewer != null;
            if (_hasViewerPosition)
                _viewerPosition = viewer.transform.position;

            _candidates.Clear();
            for (var i = 0; i < _facilities.Count; i++)
                _candidates.Add(BuildCandidate(_facilities[i], viewer));

            // The array grows by at least doubling and never shrinks, so length 3 with 5
            // candidates becomes length 6.
            if (_granted.Length < _candidates.Count)
                _granted = new bool[Math.Max(_candidates.Count, _granted.Length * 2)];

            _selector.Select(_candidates, frameRateOk, _granted);

            for (var i = 0; i < _facilities.Count; i++)
            {
                var facility = _facilities[i];
                // A destroyed facility compares equal to null under Unity's operator and stays
                // listed until Unregister, so it is skipped here.
                if (facility != null)
                    facility.SetErrorFireGranted(_granted[i]);
            }
        }

        FireCandidate BuildCandidate(GenericFacilityControl facility, Camera viewer)
        {
            // A facility that does not want fire gets an unwanted candidate at maximum distance.
            if (facility == null || !facility.WantsErrorFire)
                return new FireCandidate(false, false, float.MaxValue, false);

            // With no camera, every wanting facility counts as on screen at distance zero, and its
            // current grant is passed along.
            if (viewer == null)
                return new FireCandidate(true, true, 0f, facility.IsErrorFireGranted);

            var position = facility.transform.position;
            var point = viewer.WorldToViewportPoint(position);
            // z > 0 means the point is in front of the camera; with a margin of 0.1, x and y are
            // accepted from -0.1 to 1.1.
            var onScreen = point.z > 0f &&
                           point.x >= -OnScreenViewportMargin && point.x <= 1f + OnScreenViewportMargin &&
                           point.y >= -OnScreenViewportMargin && point.y <= 1f + OnScreenViewportMargin;

            return new FireCandidate(
                true,
                onScreen,
                (position - _viewerPosition).sqrMagnitude,
                facility.IsErrorFireGranted);
        }

        Camera ResolveViewer()
        {
            // Falls back to Camera.main whenever the cached camera is destroyed or disabled.
            if (_viewer == null || !_viewer.isActiveAndEnabled)
                _viewer = Camera.main;

            return _viewer;
        }

        FpsMonitorControl ResolveFpsMonitor()
        {
            // The monitor is looked up again on each pass until one is found, and then cached.
            if (_fpsMonitor == null)
                _fpsMonitor = this.GetSingleInstanceComponent<FpsMonitorControl>(false, false);

            return _fpsMonitor;
        }
    }
}
