using IF.Unity.Interpolation.Scripts;
using UnityEngine;

namespace IF.Unity.UI.ScreenRing.Scripts
{
    using Camera = UnityEngine.Camera;

    /// <summary>
    /// Toggles between a camera that is static in the scene and the ScreenRing's independent camera.
    /// </summary>
    [RequireComponent(typeof(InterpolatedScaleControl))]
    public class ScreenRingToggleControl : MonoBehaviour
    {
        /// <summary>Usually the Main Camera prefab.</summary>
        public Camera DefaultCamera;

        /// <summary>The independent camera use by the ScreenRing</summary>
        public Camera RingCamera;

        /// <summary>Performs the transition between the two cameras.</summary>
        public TransitionCameraControl TransitionCamera;

        /// <summary>
        /// Fetched on first enable, because OnEnable can run before any Start.
        /// </summary>
        private InterpolatedScaleControl _scaleControl;

        /// <summary>
        /// Scales the ring in and runs transition of camera on enable.
        /// </summary>
        private void OnEnable()
        {
            if (_scaleControl == null)
                _scaleControl = GetComponent<InterpolatedScaleControl>();

            // Copies the values so the start pose stays fixed while the camera moves during the
            // transition.
            var originTransform = DefaultCamera.transform;
            var originPosition = new Vector3(originTransform.position.x,
                originTransform.position.y,
                originTransform.position.z);
            var originRotation = new Quaternion(originTransform.rotation.x,
                originTransform.rotation.y,
                originTransform.rotation.z,
                originTransform.rotation.w);

            // A target of 1 scales the ring in; the interpolation control eases toward it.
            _scaleControl.TargetScale = 1.0f;
            TransitionCamera.Transition(originPosition, originRotation, RingCamera.transform, DefaultCamera, RingCamera);
        }

        /// <summary>
        /// Scales the ring out and runs transition of camera on disable.
        /// </summary>
        private void OnDisable()
        {
            // Scales the ring out; the transition then runs from the ring camera back to the
            // default camera.
            _scaleControl.TargetScale = 0.0f;
            var originTransform = RingCamera.transform;
            var originPosition = new Vector3(originTransform.position.x,
                originTransform.position.y,
                originTransform.position.z);
            var originRotation = new Quaternion(originTransform.rotation.x,
                originTransform.rotation.y,
                originTransform.rotation.z,
                originTransform.rotation.w);

            TransitionCamera.Transition(originPosition, originRotation, DefaultCamera.transform, RingCamera, DefaultCamera);
        }
    }
}
