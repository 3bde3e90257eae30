/*
 * Switches the main camera between configured view ports. Each view port is a named pair of a
 * layer mask and a Cinemachine channel mask, selected by an input action, a UI button or both.
 * OnEnable enables each action, wires callbacks that call ChangePort and records every button's
 * starting sprite; OnDisable removes the same delegates. ChangePort resets all buttons, shows the
 * chosen one as pressed and disabled, applies its masks to the camera and the CinemachineBrain,
 * and posts a notification. With ResetOnAvatarTeleport set, each avatar teleport returns to the
 * first view port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Growl.Scripts;
using NaughtyAttributes;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Scenes.Grid.Scripts.Camera
{
    public class ViewPortControlsControl : StrictMonoBehaviour
    {
        [Serializable]
        public class ViewPort
        {
            public string                     Name;
            public GameObject                 Button;
            public InputActionReference       Action;

            [Tooltip("Layers which are rendered.")]
            public LayerMask                  Layers;
            
            [EnumFlags]
            public OutputChannels             Channels = (OutputChannels)~0;
        }

        public bool                                          ResetOnAvatarTeleport = true;
        [SerializeField]
        public List<ViewPort>                                ViewPorts             = new List<ViewPort>();
        /// <summary>
        /// These lists keep the exact delegates registered in OnEnable, because removing a listener
        /// needs the same delegate instance.
        /// </summary>
        private readonly List<Action<InputAction.CallbackContext>> _viewPortActionCallbacks = new List<Action<InputAction.CallbackContext>>();
        private readonly List<UnityAction>                         _viewPortButtonCallbacks = new List<UnityAction>();
        /// <summary>
        /// Holds one entry per view port, null where there is no button, so its indexes line up
        /// with ViewPorts.
        /// </summary>
        private readonly List<Sprite>                              _viewPortButtonSprites   = new List<Sprite>();

        protected override void OnEnable()
        {
            base.OnEnable();

            // Clearing first keeps the lists in step with ViewPorts when the component is enabled
            // again.
            _viewPortButtonSprites.Clear();
            _viewPortActionCallbacks.Clear();
            _viewPortButtonCallbacks.Clear();

            if (ResetOnAvatarTeleport)
                this.GetSingleInstanceComponent<AvatarManagerControl>().OnTeleported.AddListener(OnTeleported);

            foreach (var viewPort in ViewPorts)
            {
                if (viewPort.Action != null)
                {
                    viewPort.Action.action.Enable();

                    // The lambda captures this iteration's viewPort, so each action selects its
                    // own entry.
                    Action<InputAction.CallbackContext> viewPortCallback = (context) => ChangePort(viewPort);
                    viewPort.Action.action.performed += viewPortCallback;

                    _viewPortActionCallbacks.Add(viewPortCallback);
                }

                _viewPortButtonSprites.Add(viewPort.Button != null ? viewPort.Button.GetComponent<Image>().sprite : null);
                
                if (viewPort.Button != null)
                {
                    UnityAction viewPortCallback = () => ChangePort(viewPort);
                    viewPort.Button.GetComponent<Button>().onClick.AddListener(viewPortCallback);
                    
                    _viewPortButtonCallbacks.Add(viewPortCallback);
                }
            }
        }

        private void ChangePort(ViewPort viewPort)
        {
            // Needs an object tagged MainCamera that carries both a Camera and a CinemachineBrain;
            // if any is missing, nothing changes and no notification is posted.
            var cameraGameObject = GameObject.FindGameObjectWithTag("MainCamera");
            if (cameraGameObject == null) return;
            
            if (!cameraGameObject.TryGetComponent<UnityEngine.Camera>(out var camera)) return;
            
            if (!cameraGameObject.TryGetComponent<CinemachineBrain>(out var cinemachineBrain)) return;

            // Every button first returns to interactable with its recorded sprite, so only the
            // chosen one stays marked.
            for (var i = 0; i < ViewPorts.Count; i++)
            {
                if (ViewPorts[i].Button != null)
                {
                    ViewPorts[i].Button.GetComponent<Button>().interactable = true;
                    ViewPorts[i].Button.GetComponent<Image>().sprite       = _viewPortButtonSprites[i];
                }
            }

            cinemachineBrain.ChannelMask = viewPort.Channels;
            camera.cullingMask           = viewPort.Layers;
            
            if (viewPort.Button != null)
            {
                viewPort.Button.GetComponent<Button>().interactable = false;
                // The chosen button shows its pressed sprite and cannot be clicked until another
                // view port is chosen.
                viewPort.Button.GetComponent<Image>().sprite        = viewPort.Button.GetComponent<Button>().spriteState.pressedSprite;
            }
            
            this.GetSingleInstanceComponent<GrowlManagerControl>().AddNotification($"Switched to {viewPort.Name} view.");
        }

        /// <summary>
        /// Teleporting always selects the first configured view port.
        /// </summary>
        private void OnTeleported() => ChangePort(ViewPorts.First());

        protected override void OnDisable()
        {
            // Mirrors the registration in OnEnable so the avatar manager stops calling this
            // component.
            if (ResetOnAvatarTeleport)
                this.GetSingleInstanceComponent<AvatarManagerControl>().OnTeleported.RemoveListener(OnTeleported);

            var actionIndex = 0;
            var buttonIndex = 0;
            for (var i = 0; i < ViewPorts.Count; i++)
            {
                if (ViewPorts[i].Action != null)
                {
                    // Action and button callbacks were only stored for view ports that had them,
                    // so each list is walked with its own index.
                    ViewPorts[i].Action.action.performed -= _viewPortActionCallbacks[actionIndex++];
                }
                
                if (ViewPorts[i].Button != null)
                {
                    ViewPorts[i].Button.GetComponent<Button>().onClick.RemoveListener(_viewPortButtonCallbacks[buttonIndex++]);
                }
            }
            
            base.OnDisable();
        }
    }
}
