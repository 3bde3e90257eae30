/*
 * Zooms a CinemachineFreeLook by moving all its orbit radii together. Start snapshots each orbit's
 * radius, OnZoom steps a shared offset by ZoomIncrement within ZoomMin and ZoomMax, and Update
 * eases every orbit toward its snapshot plus the offset. The input hook is set in Awake and
 * removed in OnDestroy, and input is ignored until Start has run.
 */
using System.Linq;
using IF.Unity.Engine.Scripts;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.Camera.Scripts
{
    [RequireComponent(typeof(CinemachineFreeLook))]
    public class CinemachineFreeLookCameraZoomController : StrictMonoBehaviour, IUpdateBehaviour
    {
        // When greater then zero defines the minimum radius for zoom in
        public float ZoomMin;
        public float ZoomMax = 30.0f; // Default value 30
        // Defines in game increment for the zoom in and out
        public float ZoomIncrement = 0.2f; // Defines the zoom increment amount
        public InputActionReference ZoomAction;

        private CinemachineFreeLook _camera;
        private float _radiusIncrement;
        private float[] _radiuses;
        
        protected override void Awake()
        {
            base.Awake();
            ZoomAction.action.Enable();
            ZoomAction.action.performed += OnZoom;
        }

        protected override void Start()
        {
            base.Start();
            _camera = GetComponent<CinemachineFreeLook>();
            // _radiuses is indexed in step with m_Orbits, so the orbit array must not grow after
            // Start.
            _radiuses = _camera.m_Orbits.Select(o => o.m_Radius).ToArray();
        }

        public void Update()
        {
            if (_camera == null || !_camera.enabled)
            {
                return;
            }
            for (var i = 0; i < _camera.m_Orbits.Length; i++)
            {
                // Each orbit keeps its own shape, shifted by the same amount: radii 4, 6 and 3
                // with an offset of 0.4 head for 4.4, 6.4 and 3.4, each closing a Time.deltaTime
                // fraction of its gap per frame.
                _camera.m_Orbits[i].m_Radius = Mathf.Lerp(
                    _camera.m_Orbits[i].m_Radius,
                    _radiuses[i] + _radiusIncrement,
                    Time.deltaTime);
            }
        }

        private void OnZoom(InputAction.CallbackContext obj)
        {
            if (_camera == null || !_camera.enabled)
            {
                return;
            }

            var y = obj.ReadValue<Vector2>().y;
            var sign = y > 0 ? -1 : 1;

            var radiusIncrement = _radiusIncrement + sign * ZoomIncrement;

            // The bounds apply to the offset, not to the radius, so ZoomMin 0 blocks zooming in
            // past the snapshot radii.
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
