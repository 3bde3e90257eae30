/*
 * Abstract base for a scene block that carries a message of type T and belongs to a diagnostics
 * manager (Parent). Each frame, Update either continues a running destroy animation or resizes the
 * block and mirrors the parent's pause state onto its rigidbody; when not paused, it also
 * refreshes material and state through subclass hooks and checks for destruction. Destruction
 * releases the map position and removes the block from the parent once. It then either destroys
 * the object at once or shrinks and sinks it over half a second.
 */
using System;
using System.Diagnostics;
using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UI.Tooltip.Scripts;
using Unity.Profiling;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Scenes.Grid.Scenes.Scripts
{
    public abstract class GenericBlockControl<T> : InteractableControl, IUpdateBehaviour where T : class
    {
        public GameObject Skin;

        private static readonly ProfilerMarker UpdateMarker = new ProfilerMarker("GenericBlockControl.Update");
        /// <summary>
        /// Once set, this is never cleared; from then on Update only advances the destroy
        /// animation.
        /// </summary>
        protected bool IsDestroying { get; private set; } = false;
        protected Rigidbody CachedRigidbody { get; private set; }
        protected BoxCollider CachedBoxCollider { get; private set; }

        protected abstract string GetBlockKey();

        private Stopwatch _lifeTimeWatch;
        private float _nextOverlapCheck = 0;
        private bool _overlapChecked;
        private readonly ValueChangeTracker<float> _appliedHeight = new();
        private const float OverlapCheckSeconds = 1.0f;
        private const float DestroyAnimationDuration = 0.5f;
        private const int DefaultPossiblyLostThresholdSeconds = 30;
        private const int DefaultLostThresholdSeconds = 60;
        private float _destroyTimer;
        private Vector3 _destroyStartScale;

        private T _message;

        public T Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public MeshRenderer MeshRenderer { get; private set; }

        public Vector3 MapPosition { get; set; }

        public GenericDiagnosticsManagerControl<T> Parent { get; set; }
        /// <summary>
        /// Zero before Start has run, and frozen once destruction begins because the stopwatch is
        /// stopped.
        /// </summary>
        public TimeSpan LifeTime => _lifeTimeWatch?.Elapsed ?? TimeSpan.Zero;

        protected override void Start()
        {
            base.Start();
            MeshRenderer = Skin.GetComponent<MeshRenderer>();
            CachedRigidbody = GetComponent<Rigidbody>();
            CachedBoxCollider = GetComponent<BoxCollider>();
            _lifeTimeWatch = Stopwatch.StartNew();
        }

        public bool DestroyRequested;

        public void Update()
        {
            using (UpdateMarker.Auto())
            {
                // Destroying blocks must keep animating regardless of pause state;
                // otherwise they freeze mid-metamorphosis when the user pauses.
                if (IsDestroying)
                {
                    DestroyIfNeeded();
                    return;
                }

                UpdateSize();

                if (Parent != null)
                {
                    // Paused blocks become kinematic so physics stops moving them, and the early
                    // return means they neither update nor start destroying.
                    var isPaused = !Parent.PlayerControls.IsPlaying;
                    
                    if (CachedRigidbody != null && CachedRigidbody.isKinematic != isPaused)
                    {
                        CachedRigidbody.isKinematic = isPaused;
                    }
                    
                    if (isPaused) return;
                }

                UpdateMaterial();
                UpdateState();
                DestroyIfNeeded();
            }
        }

        protected virtual void UpdateSize()
        {
        }

        protected void ApplyBlockHeight(float height)
        {
            // Inputs are quantized by subclasses, so the float is stable across
            // frames — gate the writeback at the actual sink to skip the
            // property-changed cascade on identical layouts.
            if (!_appliedHeight.TryUpdate(height)) return;

            // Example: height 2 gives centre y 1 and size (1, 2, 1), so the collider and skin span
            // local y 0 to 2 and the block grows upward from its base.
            var center = new Vector3(0, height / 2, 0);
            var size = new Vector3(1, height, 1);

            if (CachedBoxCollider != null)
            {
                CachedBoxCollider.center = center;
                CachedBoxCollider.size = size;
            }

            if (Skin != null)
            {
                Skin.transform.localPosition = center;
                Skin.transform.localScale = size;
                StatusBlockMesh.Apply(Skin);
            }
        }

        protected virtual bool RecheckOverlap => false;

        protected void AdjustForOverlappingBlocks()
        {
            // Skips the first half second of life and runs at most once per OverlapCheckSeconds;
            // after the first run it repeats only if a subclass sets RecheckOverlap.
            if (LifeTime.TotalSeconds < 0.5f) return;
            if (Time.time < _nextOverlapCheck) return;
            if (_overlapChecked && !RecheckOverlap) return;
            // Marked before the Parent and collider checks, so a run that exits there still counts
            // as done.
            _overlapChecked = true;
            _nextOverlapCheck = Time.time + OverlapCheckSeconds;
            if (Parent == null || IsDestroying) return;
            if (CachedBoxCollider == null) return;

            var bounds = CachedBoxCollider.bounds;
            // Shrinking the probe to 90% keeps blocks whose faces merely touch from counting as
            // overlaps.
            var checkSize = bounds.extents * 0.9f;
            var hits = Physics.OverlapBox(bounds.center, checkSize, transform.rotation);
            float maxY = 0;
            foreach (var hit in hits)
            {
                if (hit.gameObject == gameObject) continue;
                var otherBlock = hit.GetComponentInParent<InteractableControl>();
                if (otherBlock == null) continue;
                var otherBounds = hit.bounds;
                var otherTop = otherBounds.max.y;
                if (otherTop > maxY) maxY = otherTop;
            }

            if (maxY > 0 && bounds.min.y < maxY)
            {
                var localPos = transform.localPosition;
                // Example: own bottom at 1.0 and highest neighbour top at 1.5 give a lift of 0.6,
                // leaving a 0.1 gap above the neighbour.
                var adjustment = maxY - bounds.min.y + 0.1f;
                transform.localPosition = new Vector3(localPos.x, localPos.y + adjustment, localPos.z);
            }
        }

        protected virtual void UpdateState()
        {
        }

        protected virtual void UpdateMaterial()
        {
        }

        public virtual void InvalidateMaterial()
        {
            UpdateMaterial();
        }

        private void DestroyIfNeeded()
        {
            if (!IsDestroying && ShouldBeDestroyed())
            {
                _lifeTimeWatch.Stop();
                IsDestroying = true;
                
                // Done once, before the animation, so the parent stops tracking the block and can
                // reuse its position while it shrinks.
                Parent.TryReleasePosition(MapPosition);
                Parent.RemoveBlock(GetBlockKey());
                // When the frame rate is outside the allowed range, the animation is skipped and
                // the object is destroyed at once.
                if (Parent.FpsMonitorControl != null && !Parent.FpsMonitorControl.IsWithinAllowedFps)
                {
                    Destroy(gameObject);
                    return;
                }

                _destroyTimer = 0;
                _destroyStartScale = gameObject.transform.localScale;
                
                // A disabled collider keeps the dying block out of overlap probes, and a kinematic
                // rigidbody keeps physics from fighting the scripted sink.
                if (CachedBoxCollider != null) CachedBoxCollider.enabled = false;
                if (CachedRigidbody != null) CachedRigidbody.isKinematic = true;
            }

            if (IsDestroying)
            {
                _destroyTimer += Time.deltaTime;
                // Example: 0.25 s in, t is 0.5 and the scale is half the start scale; over the
                // full 0.5 s the block sinks about 1 unit.
                float t = Mathf.Clamp01(_destroyTimer / DestroyAnimationDuration);
                
                gameObject.transform.localScale = Vector3.Lerp(_destroyStartScale, Vector3.zero, t);
                gameObject.transform.localPosition += Vector3.down * (Time.deltaTime * 2.0f); // Slightly sink
                
                if (t >= 1f)
                {
                    Destroy(gameObject);
                }
            }
        }

        public virtual bool IsPossiblyStale()
        {
            // Thresholds come from preferences when parented, else 30 s; the strict comparison
            // means a lifetime exactly at the threshold is not yet stale.
            var threshold = Parent != null
                ? Parent.PreferencesManager.Value.StackPossiblyLostThresholdSeconds
                : DefaultPossiblyLostThresholdSeconds;

            return LifeTime > TimeSpan.FromSeconds(threshold);
        }

        public virtual bool IsStale()
        {
            var threshold = Parent != null
                ? Parent.PreferencesManager.Value.StackLostThresholdSeconds
                : DefaultLostThresholdSeconds;

            return LifeTime > TimeSpan.FromSeconds(threshold);
        }

        /// <summary>
        /// Default is true, so a subclass that does not override this starts destroying on its
        /// first unpaused Update.
        /// </summary>
        protected virtual bool ShouldBeDestroyed()
        {
            return true;
        }

        protected override void OnDestroy()
        {
            Message = null;
            Parent = null;
            Skin = null;
            _lifeTimeWatch?.Stop();
            _lifeTimeWatch = null;
        }
    }
}
