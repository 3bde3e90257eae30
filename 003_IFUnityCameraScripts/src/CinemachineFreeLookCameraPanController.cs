/*
 * Lets a CinemachineFreeLook orbit only while the pan action is held. Start stores the X and Y
 * axis max speeds and zeroes them, and OnPan restores them when the action value is positive and
 * the mouse is not over UI; otherwise it zeroes them again. The input callback is hooked in Awake
 * and unhooked in OnDestroy.
 */
using IF.Unity.Engine.Scripts;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace IF.Unity.Camera.Scripts
{
    [RequireComponent(typeof(CinemachineFreeLook))]
    public class CinemachineFreeLookCameraPanController : StrictMonoBehaviour
    {
        public InputActionReference PanAction;
        private CinemachineFreeLook _camera;
        private float _xSpeed;
        private float _ySpeed;

        protected override void Awake()
        {
            base.Awake();
            PanAction.action.Enable();
            PanAction.action.performed += OnPan;
        }

        protected override void Start()
        {
            base.Start();
            _camera = GetComponent<CinemachineFreeLook>();
            _xSpeed = _camera.m_XAxis.m_MaxSpeed;
            _ySpeed = _camera.m_YAxis.m_MaxSpeed;
            _camera.m_XAxis.m_MaxSpeed = 0.0f;
            _camera.m_YAxis.m_MaxSpeed = 0.0f;
        }

        private void OnPan(InputAction.CallbackContext obj)
        {
            // Awake subscribes before Start assigns _camera, so callbacks that arrive early are
            // dropped here instead of touching a null camera.
            if (_camera == null || !_camera.enabled)
            {
                return;
            }
            
            var axisHold = obj.ReadValue<float>();
            // Any value of zero or less, or the pointer resting over UI, zeroes both speeds, so
            // the orbit freezes until the next positive value away from UI.
            if (axisHold > 0 && !PointerIsOverInterface())
            {
                _camera.m_XAxis.m_MaxSpeed = _xSpeed;
                _camera.m_YAxis.m_MaxSpeed = _ySpeed;
            }
            else
            {
                _camera.m_XAxis.m_MaxSpeed = 0.0f;
                _camera.m_YAxis.m_MaxSpeed = 0.0f;
            }
        }

        /// <summary>
        /// Returns `true` if the mouse cursor is over any UI Interface (button, panel, etc); otherwise, `false`.
        /// </summary>
        private static bool PointerIsOverInterface()
        {
            // Without an event system or a mouse, the check reports no UI, so panning is not
            // blocked.
            if (EventSystem.current == null || Mouse.current == null)
            {
                return false;
            }
            var eventData = new PointerEventData(EventSystem.current) 
            { 
                position = Mouse.current.position.value 
            };
            var results = new System.Collections.Generic.List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, results);
            foreach (var result in results)
            {
                // Only hits from a GraphicRaycaster count as UI. Hits from other raycaster
                // modules, such as physics raycasters on 3D objects, do not block panning.
                if (result.module is UnityEngine.UI.GraphicRaycaster)
                {
                    return true;
                }
            }
            return false;
        }

        protected override void OnDestroy()
        {
            PanAction.action.performed -= OnPan;
            base.OnDestroy();
        }
    }
}
