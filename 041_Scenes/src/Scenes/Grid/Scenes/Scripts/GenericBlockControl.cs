/*
 * Base behaviour for diagnostic blocks that carry a message of type T and belong to a
 * GenericDiagnosticsManagerControl<T>. Each frame it lets subclasses resize, recolour and update
 * state through virtual hooks, freezes physics while the parent's player controls are paused, and
 * then asks ShouldBeDestroyed whether the block should go. Going releases the block's map position
 * and key in the parent. It then either destroys the object at once, when the FPS monitor reports
 * a frame rate outside the allowed range, or plays a half-second shrink-and-sink animation.
 */
using System;
using System.Diagnostics;
using IF.Unity.UI.Input.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    public abstract class GenericBlockControl<T> : InteractableControl
        where T : class
    {
        public GameObject Skin;
        public MeshRenderer MeshRenderer { get; private set; }

        private Stopwatch _lifeTimeWatch;

        public Vector3 MapPosition { get; set; }
        public GenericDiagnosticsManagerControl<T> Parent { get; set; }
        private bool _hasCheckedOverlap;
        private const float DestroyAnimationDuration = 0.5f;
        private float _destroyTimer;
        private Vector3 _destroyStartScale;
        public TimeSpan LifeTime => _lifeTimeWatch?.Elapsed ?? TimeSpan.Zero;

        protected bool IsDestroying { get; private set; }
        protected Rigidbody CachedRigidbody { get; private set; }
        protected BoxCollider CachedBoxCollider { get; private set; }

        public bool DestroyRequested;

        private const int DefaultPossiblyLostThresholdSeconds = 30;
        private const int DefaultLostThresholdSeconds = 60;

        private T _message;

        public T Message
        {
            get => _message;
            set => _message = value;
        }

        protected override void Start()
        {
            base.Start();
            MeshRenderer = Skin.GetComponent<MeshRenderer>();
            CachedRigidbody = GetComponent<Rigidbody>();
            CachedBoxCollider = GetComponent<BoxCollider>();
            _lifeTimeWatch = Stopwatch.StartNew();
        }

        protected override void Update()
        {
            base.Update();

            // Once destruction has begun only the animation advances; the hooks and the pause
            // handling no longer run.
            if (IsDestroying)
            {
                DestroyIfNeeded();
                return;
            }

            UpdateSize();

            if (Parent != null)
            {
                // While paused the rigidbody is made kinematic and the method returns before the
                // hooks and the destroy check, so no block starts leaving during a pause.
                if (!Parent.PlayerControls.IsPlaying)
                {
                    if (CachedRigidbody != null)
                        CachedRigidbody.isKinematic = true;
                    return;
                }

                if (CachedRigidbody != null)
                    CachedRigidbody.isKinematic = false;
            }

            UpdateMaterial();
            UpdateState();

            DestroyIfNeeded();
        }

        protected virtual void UpdateSize()
        {
        }

        /// <summary>
        /// Checks at most once per block, on the first call after half a second of lifetime, then
        /// lifts the block so its bottom sits 0.1 above the highest overlapping interactable.
        /// Example: a bottom at 1.0 and a neighbour's top at 1.5 give an adjustment of 0.6.
        /// </summary>
        protected void AdjustForOverlappingBlocks()
        {
            if (_hasCheckedOverlap)
                return;

            if (LifeTime.TotalSeconds < DestroyAnimationDuration)
                return;

            // Set before the Parent and collider checks, so a block that fails them is never
            // checked again.
            _hasCheckedOverlap = true;
            if (Parent == null || IsDestroying)
                return;

            if (CachedBoxCollider == null)
                return;

            var currentBounds = CachedBoxCollider.bounds;
            // Shrinking the box to 90% keeps blocks that merely touch faces from counting as
            // overlaps.
            var checkBoxHalfExtents = currentBounds.extents * 0.9f;

            var overlappingColliders = Physics.OverlapBox(
                currentBounds.center,
                checkBoxHalfExtents,
                transform.rotation
            );

            // Starting at zero means only tops above world y 0 can trigger a lift.
            var maxOverlapY = 0f;
            foreach (var col in overlappingColliders)
            {
                if (col.gameObject == gameObject)
                    continue;

                var interactable = col.GetComponentInParent<IF.Unity.UI.Input.Scripts.InteractableControl>();
                if (interactable == null)
                    continue;

                var colBounds = col.bounds;
                var colMaxY = colBounds.max.y;
                if (colMaxY > maxOverlapY)
                    maxOverlapY = colMaxY;
            }

            if (maxOverlapY > 0 && currentBounds.min.y < maxOverlapY)
            {
                var localPos = transform.localPosition;
                var adjustment = (maxOverlapY - currentBounds.min.y) + 0.1f;
                transform.localPosition = new Vector3(localPos.x, localPos.y + adjustment, localPos.z);
            }
        }

        protected virtual void UpdateState()
        {
        }

        protected virtual void UpdateMaterial()
        {
        }

        private void DestroyIfNeeded()
        {
            if (!IsDestroying && ShouldBeDestroyed())
            {
                _lifeTimeWatch.Stop();
                IsDestroying = true;

                // Parent must be set here; the position and key are released at once, before the
                // animation, so the parent no longer holds them while the block shrinks.
                Parent.TryReleasePosition(MapPosition);
                Parent.RemoveBlock(GetBlockKey());

                if (Parent.FpsMonitorControl != null && !Parent.FpsMonitorControl.IsWithinAllowedFps)
                {
                    Destroy(gameObject);
                    return;
                }

                _destroyTimer = 0f;
                _destroyStartScale = gameObject.transform.localScale;

                // Disabling the collider and making the body kinematic stop physics from moving
                // the shrinking block and keep it out of other blocks' overlap checks.
                if (CachedBoxCollider != null)
                    CachedBoxCollider.enabled = false;

                if (CachedRigidbody != null)
                    CachedRigidbody.isKinematic = true;
            }

            if (IsDestroying)
            {
                _destroyTimer += Time.deltaTime;
                // At 60 frames per second deltaTime is about 0.0167, so progress reaches 1 after
                // about 30 frames while the block sinks 2 units per second.
                var progress = Mathf.Clamp01(_destroyTimer / DestroyAnimationDuration);

                gameObject.transform.localScale = Vector3.Lerp(_destroyStartScale, Vector3.zero, progress);
                gameObject.transform.localPosition += Vector3.down * (Time.deltaTime * 2f);

                if (progress >= 1f)
                    Destroy(gameObject);
            }
        }

        protected abstract string GetBlockKey();

        public virtual bool IsPossiblyStale()
        {
            var threshold = Parent != null
                ? Parent.PreferencesManager.Value.StackPossiblyLostThresholdSeconds
                : DefaultPossiblyLostThresholdSeconds;
            // The lifted comparison is false when the stopwatch is null, so a block before Start
            // or after OnDestroy is never stale; without a Parent the thresholds fall back to 30
            // and 60 seconds.
            return _lifeTimeWatch?.Elapsed > TimeSpan.FromSeconds(threshold);
        }

        public virtual bool IsStale()
        {
            var threshold = Parent != null
                ? Parent.PreferencesManager.Value.StackLostThresholdSeconds
                : DefaultLostThresholdSeconds;
            return _lifeTimeWatch?.Elapsed > TimeSpan.FromSeconds(threshold);
        }

        protected virtual bool ShouldBeDestroyed()
        {
            // Returns true by default, so a subclass that does not override this starts leaving on
            // its first playing frame.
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
