/*
 * Spins this object each frame by the configured angles, scaled by frame time, but only while
 * rotation is continuous and at least one of its renderers is visible. Renderers are gathered
 * once, on Start or on the first check, from this object and its children, including inactive
 * ones.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    public class RotationControl : MonoBehaviour
    {
        private const float DefaultReferenceFrameRate = 60f;

        /// <summary>
        /// When false, Update returns at once and the object does not rotate.
        /// </summary>
        public bool Continuous = true;

        public float XRotationAngle;
        public float YRotationAngle;
        public float ZRotationAngle;

        /// <summary>
        /// The angles above were applied once per frame, so rotation sped up with the frame rate. They
        /// are now scaled by frame time as if running at this rate: 60 keeps each object at the speed
        /// it had at 60 fps (0.1 deg/frame = 6 deg/s) on any machine.
        /// </summary>
        [Tooltip("The angles above were applied once per frame, so rotation sped up with the frame rate. They are now scaled by frame time as if running at this rate: 60 keeps each object at the speed it had at 60 fps (0.1 deg/frame = 6 deg/s) on any machine.")]
        [Min(1f)]
        public float ReferenceFrameRate = DefaultReferenceFrameRate;

        public TimeSpan Duration = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Filled once by GatherRenderers. Children added later are not picked up.
        /// </summary>
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private bool _renderersGathered;

        private static class Markers
        {
            public static readonly ProfilerMarker Update = new ProfilerMarker("RotationControl.Update");
        }

        void Start()
        {
            GatherRenderers();
        }

        void Update()
        {
            if (!Continuous)
            {
                return;
            }

            using (Markers.Update.Auto())
            {
                // Renderer.isVisible is true when any camera draws the renderer, so rotation is
                // skipped while the object is off screen.
                if (!IsAnyRendererVisible())
                {
                    return;
                }

                // Transform.Rotate with only an angle vector rotates in local space.
                gameObject.transform.Rotate(GetRotationForFrame(Time.deltaTime));
            }
        }

        public Vector3 GetRotationForFrame(float deltaTime)
        {
            // The fallback covers values of zero or less set from code, since Min only applies in
            // the Inspector. Example: Y = 0.1 at 30 fps gives a scale of 60 × 1/30 = 2, so 0.2°
            // per frame, which is 6° per second as at 60 fps.
            var scale = (ReferenceFrameRate > 0f ? ReferenceFrameRate : DefaultReferenceFrameRate) * deltaTime;

            return new Vector3(
                XRotationAngle * scale,
                YRotationAngle * scale,
                ZRotationAngle * scale);
        }

        private void GatherRenderers()
        {
            if (_renderersGathered)
            {
                return;
            }

            _renderersGathered = true;
            // Passing true includes inactive children, so renderers that are switched on later are
            // already in the list.
            GetComponentsInChildren<Renderer>(true, _renderers);
        }

        private bool IsAnyRendererVisible()
        {
            GatherRenderers();

            if (_renderers.Count == 0)
            {
                // No renderers (e.g. pure transform object) - keep rotating
                return true;
            }

            for (int i = 0; i < _renderers.Count; i++)
            {
                var renderer = _renderers[i];
                if (renderer != null && renderer.isVisible)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
