/*
 * Flies this camera from a starting pose to the To transform, easing both position and rotation.
 * Transition sets the start pose and target, disables the given cameras and enables this one.
 * Update then eases toward To until the camera is within tolerance. At that point it clears To,
 * re-enables the final camera and can disable this one. A null To is the idle state that both
 * methods rely on.
 */
using UnityEngine;

namespace IF.Unity.Interpolation.Scripts
{
    using Camera = UnityEngine.Camera;

    [RequireComponent(typeof(Camera))]
    public class TransitionCameraControl : MonoBehaviour
    {
        public Transform To;
        public float TransitionRate = 0.5f;
        public float AtTargetToleranceRate = 0.01f;
        public bool DisableCameraWhenAtTarget;

        private Camera _initialCamera;
        private Camera _finalCamera;
        /// <summary>
        /// Stays false until the distance has once exceeded the tolerance, and arrival is ignored
        /// until then.
        /// </summary>
        private bool _hasMoved;

        private void Update()
        {
            if (To == null)
            {
                return;
            }
            transform.rotation = Quaternion.Slerp(transform.rotation, To.rotation, Time.deltaTime * TransitionRate);
            transform.position = Vector3.Slerp(transform.position, To.position, Time.deltaTime * TransitionRate);

            // The distance is measured after the move, so with a tolerance of 0.01 a remaining gap
            // of 0.005 counts as arrived on this frame.
            var distanceToTarget = (transform.position - To.position).magnitude;

            var atTarget = distanceToTarget < AtTargetToleranceRate;
            _hasMoved = _hasMoved || distanceToTarget > AtTargetToleranceRate;

            //Stop once we are close enough, unless we are near the start point without having moved a significant amount
            if (!atTarget || !_hasMoved) return;
            // Clearing To makes later frames return early, which ends the transition.
            To = null;

            if (_initialCamera)
            {
                _initialCamera = null;
            }

            if (_finalCamera)
            {
                _finalCamera.enabled = true;
                _finalCamera = null;
            }

            if (DisableCameraWhenAtTarget) GetComponent<Camera>().enabled = false;
        }

        public void Transition(Vector3 position, Quaternion rotation, Transform to, Camera initialCamera = null, Camera finalCamera = null)
        {
            if (to == null)
            {
                return;
            }
            // This is reset for each new transition so that the previous arrival does not end this
            // one at once.
            _hasMoved = false;
            transform.position = position;
            transform.rotation = rotation;
            To = to;

            if (finalCamera == null)
            {
                finalCamera = initialCamera; // if no final camera is provided, assume that we want to transition back to the initial camera
            }

            if (initialCamera != null)
            {
                _initialCamera = initialCamera;
                // The given cameras are switched off so that this camera alone renders during the
                // flight.
                _initialCamera.enabled = false;
            }

            if (finalCamera != null)
            {
                _finalCamera = finalCamera;
                _finalCamera.enabled = false;
            }

            GetComponent<Camera>().enabled = true;
        }

    }
}
