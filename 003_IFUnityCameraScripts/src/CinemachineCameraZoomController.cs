/*
 * Zooms a CinemachineCamera from scroll-style input: OnZoom, hooked in Awake, steps an offset by
 * ZoomIncrement within bounds, and Update eases the lens FOV toward the FOV captured in Start plus
 * that offset. Until Start runs, or while the camera is disabled, both skip their work.
 */
using IF.Unity.Engine.Scripts;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.Camera.Scripts
{
    [RequireComponent(typeof(CinemachineCamera))]
    public class CinemachineCameraZoomController : StrictMonoBehaviour, IUpdateBehaviour
    {
        // When greater then zero defines the minimum FOV for zoom in
        public float ZoomMin;
        public float ZoomMax = 30.0f; // Default value 30
        // Defines in game increment for the zoom in and out
        public float ZoomIncrement = 0.2f; // Defines the zoom increment amount
        public InputActionReference ZoomAction;

        private CinemachineCamera _camera;
        private float _radiusIncrement;
        private float _fov;
        
        protected override void Awake()
        {
            base.Awake();
            ZoomAction.action.Enable();
            ZoomAction.action.performed += OnZoom;
        }

        protected override void Start()
        {
            base.Start();
            _camera = GetComponent<CinemachineCamera>();
            _fov = this._camera.Lens.FieldOfView;
        }

        public void Update()
        {
            if (_camera == null || !_camera.enabled)
            {
                return;
            }
            // With t = Time.deltaTime, each frame closes that fraction of the remaining gap, about
            // 1.7% at 60 fps, so the lens eases rather than jumps.
            _camera.Lens.FieldOfView = Mathf.Lerp(
                _camera.Lens.FieldOfView,
                _fov + _radiusIncrement,
                Time.deltaTime);
        }

        private void OnZoom(InputAction.CallbackContext obj)
        {
            if (_camera == null || !_camera.enabled)
            {
                return;
            }

            var y = obj.ReadValue<Vector2>().y;
            // Scrolling up makes sign -1 and lowers the offset. The bounds apply to the offset, so
            // with ZoomMin 0 and ZoomIncrement 0.2 a first scroll up gives -0.2 and is ignored.
            var sign = y > 0 ? -1 : 1;

            var radiusIncrement = _radiusIncrement + sign * ZoomIncrement;

            if (sign < 0 && radiusIncrement < ZoomMin)
            {
                return;
            }

            if (sign > 0 && radiusIncrement > ZoomMax)
            {
                return;
            }

            _radiusIncrement = radiusIncrement;
        }

        protected override void OnDestroy()
        {
            ZoomAction.action.performed -= OnZoom;
            base.OnDestroy();
        }
    }
}
