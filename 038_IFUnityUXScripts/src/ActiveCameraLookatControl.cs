using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace IF.Unity.UX.Scripts
{
    using Camera = UnityEngine.Camera;

    /// <summary>
    /// Rotates the object so that it faces the active camera. Without <see cref="AllowVerticalRotation"/> the object yaws
    /// only, staying upright, and eases back to its original rotation once the camera looks down more steeply than
    /// <see cref="TopDownAngleDegrees"/>.
    /// </summary>
    public class ActiveCameraLookatControl : MonoBehaviour
    {
        /// <summary>
        /// Without vertical rotation, once the camera's downward pitch passes this angle the object eases back to its
        /// original rotation instead of tracking the camera.
        /// </summary>
        [Range(0, 90)]
        [Tooltip("Without vertical rotation: when the camera itself looks down more steeply than this, the object eases back to its original rotation instead of spinning to face a camera that is nearly overhead.")]
        public float TopDownAngleDegrees = 60f;

        /// <summary>When false, only the horizontal (yaw) component of the camera direction is used.</summary>
        public bool AllowVerticalRotation;

        /// <summary>Easing rate per second for the turn.</summary>
        public float RotationSpeed = 1f;

        /// <summary>
        /// Angular distance (degrees) under which the eased turn is treated as converged. Once converged, the rotation is
        /// not rewritten while neither the object nor the camera moves.
        /// </summary>
        private const float ConvergedAngleDegrees = 0.01f;

        /// <summary>
        /// Filled once with every renderer under this object, inactive ones included; renderers
        /// added later are not picked up.
        /// </summary>
        private readonly List<Renderer> _renderers = new List<Renderer>();

        private Quaternion _originalLocalRotation;
        private bool _originalCaptured;
        private bool _renderersGathered;
        private Camera _camera;

        private bool _wasVisible;
        private bool _converged;
        private Vector3 _lastCameraPosition;
        private Vector3 _lastPosition;
        /// <summary>
        /// Read back from the transform after writing, so a rotation changed by anything else since
        /// breaks the converged shortcut and the turn is recomputed.
        /// </summary>
        private Quaternion _lastWrittenRotation;

        #region Markers

        // Cached: AutoScope is a struct, so the using-pattern allocates nothing.
        private sealed class Markers
        {
            public static readonly ProfilerMarker Update = new ProfilerMarker(nameof(ActiveCameraLookatControl) + ".Update");
        }

        #endregion Markers

        private void Awake()
        {
            // Also retried in Update, so the snapshot is taken once whichever of the two runs
            // first.
            CaptureOriginalRotation();
        }

        /// <summary>
        /// Snapshot the rotation the object is authored with, so the top-down case can ease it back to it.
        /// </summary>
        private void CaptureOriginalRotation()
        {
            if (_originalCaptured)
            {
                return;
            }

            _originalCaptured = true;
            _originalLocalRotation = transform.localRotation;
        }

        /// <summary>
        /// The stored rotation is local, so it is combined with the parent's current rotation to
        /// give a world target; a parent that has turned since Awake moves the target with it.
        /// </summary>
        private Quaternion OriginalRotation => transform.parent != null
            ? transform.parent.rotation * _originalLocalRotation
            : _originalLocalRotation;

        private void Update()
        {
            using (Markers.Update.Auto())
            {
                CaptureOriginalRotation();

                // An object that is not drawn does not turn. isVisible is last frame's camera culling, so an object that
                // just came into view is snapped to its target below.
                if (!IsAnyRendererVisible())
                {
                    _wasVisible = false;
                    return;
                }

                // True on the first visible frame after being hidden, and on the very first
                // visible frame since _wasVisible starts false.
                bool reappeared = !_wasVisible;
                _wasVisible = true;

                var cameraTransform = ResolveCamera();
                if (cameraTransform == null)
                {
                    return;
                }

                // Skip the whole computation once the eased turn has settled and neither this object nor the camera has
                // moved.
                var cameraPosition = cameraTransform.transform.position;
                var position = transform.position;
                // Exact equality on positions and rotation, so any movement at all, however small,
                // restarts the turn.
                if (_converged && !reappeared && cameraPosition == _lastCameraPosition && position == _lastPosition
                    && transform.rotation == _lastWrittenRotation)
                {
                    return;
                }

                var direction = cameraPosition - position;
                // Pitch from the camera's forward vector: looking straight down gives forward.y =
                // -1, so asin(1) = 90 degrees. The clamp keeps float error just past ±1 from
                // turning asin into NaN.
                var cameraPitchDegrees = Mathf.Asin(Mathf.Clamp(-cameraTransform.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
                // Uses the camera's own pitch, not the angle from camera to object, so an object
                // far off to the side also eases back when the camera points steeply down.
                var towardViewer = !AllowVerticalRotation && cameraPitchDegrees > TopDownAngleDegrees;

                if (!AllowVerticalRotation)
                {
                    // Flattening before the zero check means a camera straight above the object
                    // also counts as having no direction.
                    direction.y = 0f;
                }

                // An object dead-on the camera (and not in top-down mode) has no direction to face.
                if (direction == Vector3.zero && !towardViewer)
                {
                    return;
                }

                var targetRotation = towardViewer
                    ? OriginalRotation
                    : Quaternion.LookRotation(direction);

                // Without vertical rotation, yaw alone is driven.
                if (!AllowVerticalRotation && !towardViewer)
                {
                    // Drops the pitch and roll that LookRotation would keep, leaving only yaw
                    // about world up.
                    targetRotation = Quaternion.Euler(0f, targetRotation.eulerAngles.y, 0f);
                }

                Quaternion newRotation;
                if (reappeared)
                {
                    // Snap, rather than easing in from whatever direction the camera has since turned to. This runs once
                    // each time the object comes back into view.
                    newRotation = targetRotation;
                }
                else
                {
                    var currentRotation = transform.rotation;

                    // rotate smoothly
                    var step = RotationSpeed * Time.deltaTime;
                    // Slerp with a fixed fraction of the remaining angle each frame slows as it
                    // closes in; with RotationSpeed 1 at 60 fps about 1.7% of the gap is covered
                    // per frame.
                    if (AllowVerticalRotation || towardViewer)
                    {
                        newRotation = Quaternion.Slerp(currentRotation, targetRotation, step);
                    }
                    else
                    {
                        // Yaw-only ease: only the yaw angle is interpolated, so the object does not roll on the way round.
                        var yaw = Mathf.LerpAngle(currentRotation.eulerAngles.y, targetRotation.eulerAngles.y, step);
                        newRotation = Quaternion.Euler(0f, yaw, 0f);
                    }
                }

                transform.rotation = newRotation;

                _lastWrittenRotation = transform.rotation;
                _lastCameraPosition = cameraPosition;
                _lastPosition = position;
                // Compared against the value just built rather than the transform, so converging
                // is judged on the intended rotation.
                _converged = Quaternion.Angle(newRotation, targetRotation) <= ConvergedAngleDegrees;
            }
        }

        private Camera ResolveCamera()
        {
            // Camera.main is cached, and resolved again when the cached camera is destroyed or disabled.
            if (_camera == null || !_camera.isActiveAndEnabled)
            {
                // Camera.main can be null; the caller then skips the frame.
                _camera = Camera.main;
            }

            return _camera;
        }

        // Gathered once, not every frame.
        private bool IsAnyRendererVisible()
        {
            if (!_renderersGathered)
            {
                _renderersGathered = true;
                GetComponentsInChildren(true, _renderers);
            }

            // No renderer at all means there is nothing to hide, so the object keeps being driven rather than being
            // frozen forever on an empty cache.
            if (_renderers.Count == 0)
            {
                return true;
            }

            for (var i = 0; i < _renderers.Count; i++)
            {
                var renderer = _renderers[i];
                // Destroyed renderers compare equal to null through Unity's overload and are
                // skipped rather than removed.
                if (renderer != null && renderer.isVisible)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
