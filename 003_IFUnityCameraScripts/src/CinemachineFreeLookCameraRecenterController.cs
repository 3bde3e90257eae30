/*
 * Turns on the FreeLook's heading recentering only during frames in which its Follow target has
 * moved since the previous Update. Otherwise recentering stays off, as Start first sets it.
 */
using IF.Unity.Engine.Scripts;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.Camera.Scripts
{
    [RequireComponent(typeof(CinemachineFreeLook))]
    public class CinemachineFreeLookCameraRecenterController : StrictMonoBehaviour, IUpdateBehaviour
    {
        private CinemachineFreeLook _camera;
        private float _xSpeed;
        private float _ySpeed;
        private Vector3 _lastFollowPosition;

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();
            _camera = GetComponent<CinemachineFreeLook>();
            _camera.m_RecenterToTargetHeading.m_enabled = false;
        }

        public void Update()
        {
            if (_camera == null || !_camera.enabled || _camera.Follow == null)
            {
                return;
            }
            // Any nonzero displacement counts as movement. _lastFollowPosition starts at
            // Vector3.zero, so the first check enables recentering unless the target sits at the
            // origin.
            _camera.m_RecenterToTargetHeading.m_enabled =
                Vector3.Magnitude(_lastFollowPosition - _camera.Follow.position) > 0.0f;

            _lastFollowPosition = _camera.Follow.position;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
