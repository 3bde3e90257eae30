/*
 * Switches the main camera between configured views. On enable it records each view's button
 * sprite and wires the view's input action and button to ChangePort. The wired delegates are kept
 * in lists indexed like ViewPorts, so OnDisable unsubscribes the very same instances. ChangePort
 * restores every button, applies the chosen view's Cinemachine channel mask and culling layers,
 * and toggles the ActiveWhileSelected objects. It then shows the chosen button pressed and
 * non-interactable and posts a notification. When ResetOnAvatarTeleport is set, an avatar teleport
 * switches back to the first view.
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
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Scenes.Grid.Scripts.Camera
{
    public class ViewPortControlsControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Read in both OnEnable and OnDisable, so it must hold the same value at both for the
        /// teleport listener to be removed.
        /// </summary>
        public bool ResetOnAvatarTeleport = true;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Clearing first keeps the three lists aligned with ViewPorts when the component is
            // enabled again.
            _viewPortButtonSprites.Clear();
            _viewPortActionCallbacks.Clear();
            _viewPortButtonCallbacks.Clear();

            if (ResetOnAvatarTeleport)
            {
                this.GetSingleInstanceComponent<AvatarManagerControl>().OnTeleported.AddListener(OnTeleported);
            }

            foreach (var viewPort in ViewPorts)
            {
                // One entry per view in each list (null where the view has no Button or Action), so
                // ChangePort and OnDisable can read them by view index.
                _viewPortButtonSprites.Add(viewPort.Button != null ? viewPort.Button.GetComponent<Image>().sprite : null);
                _viewPortActionCallbacks.Add(null);
                _viewPortButtonCallbacks.Add(null);

                if (viewPort.Action != null)
                {
                    // Input System actions raise performed only while enabled.
                    viewPort.Action.action.Enable();

                    // Each loop iteration captures its own viewPort, so every callback switches to
                    // its own view.
                    Action<InputAction.CallbackContext> callbackAction = _ => { ChangePort(viewPort); };

                    viewPort.Action.action.performed += callbackAction;
                    // Index ^1 is the slot just added for this view.
                    _viewPortActionCallbacks[^1] = callbackAction;
                }

                if (viewPort.Button != null)
                {
                    UnityAction buttonCallbackAction = () => { ChangePort(viewPort); };
                    viewPort.Button.GetComponent<Button>().onClick.AddListener(buttonCallbackAction);
                    _viewPortButtonCallbacks[^1] = buttonCallbackAction;
                }
            }
        }

        [Serializable]
        public class ViewPort
        {
            public string Name;
            public GameObject Button;
            public InputActionReference Action;

            [Tooltip("Layers which are rendered.")]
            public LayerMask Layers;

            /// <summary>
            /// Casting -1 sets every flag bit, so by default the view accepts all output channels.
            /// </summary>
            [EnumFlags]
            public OutputChannels Channels = (OutputChannels) (-1);

            [Tooltip(
                 "Switched on while this view is active and off otherwise. The overhead views use it for a Volume that gives the main camera the screens' fixed exposure and no tonemapping.")]
            public List<GameObject> ActiveWhileSelected = new List<GameObject>();
        }

        /// <summary>
        /// Does nothing unless an object tagged MainCamera carries both a Camera and a
        /// CinemachineBrain.
        /// </summary>
        private void ChangePort(ViewPort viewPort)
        {
            var mainCamera = GameObject.FindGameObjectWithTag("MainCamera");

            if (mainCamera == null)
            {
                return;
            }

            if (!mainCamera.TryGetComponent<UnityEngine.Camera>(out var camera))
            {
                return;
            }

            if (!mainCamera.TryGetComponent<CinemachineBrain>(out var cameraBrain))
            {
                return;
            }

            // Every button is first made clickable again with its sprite from enable time, indexed
            // in step with ViewPorts.
            for (int i = 0; i < ViewPorts.Count; i++)
            {
                if (ViewPorts[i].Button != null)
                {
                    ViewPorts[i].Button.GetComponent<Button>().interactable = true;
                    ViewPorts[i].Button.GetComponent<Image>().sprite = _viewPortButtonSprites[i];
                }
            }

            cameraBrain.ChannelMask = viewPort.Channels;
            camera.cullingMask = viewPort.Layers;

            // Other views' overhead content is switched off before this view's is switched on.
            foreach (var other in ViewPorts)
            {
                SetActive(other.ActiveWhileSelected, false);
            }

            SetActive(viewPort.ActiveWhileSelected, true);

            if (viewPort.Button != null)
            {
                viewPort.Button.GetComponent<Button>().interactable = false;
                // The pressed sprite is set directly, so the chosen button keeps looking pressed
                // while it is disabled.
                viewPort.Button.GetComponent<Image>().sprite = viewPort.Button.GetComponent<Button>().spriteState
                                                                    .pressedSprite;
            }

            this.GetSingleInstanceComponent<GrowlManagerControl>().AddNotification($"Switched to {viewPort.Name} view.");
        }

        /// <summary>
        /// A null list and null entries are skipped.
        /// </summary>
        private static void SetActive(List<GameObject> objects, bool active)
        {
            if (objects == null)
            {
                return;
            }

            foreach (var gameObject in objects)
            {
                if (gameObject != null)
                {
                    gameObject.SetActive(active);
                }
            }
        }

        private void OnTeleported()
        {
            // First throws when ViewPorts is empty, so at least one view is needed when teleport
            // reset is on.
            ChangePort(ViewPorts.First());
        }

        /// <summary>
        /// Parallel to ViewPorts: entry i holds the delegate wired for view i, or null.
        /// </summary>
        private readonly List<Action<InputAction.CallbackContext>> _viewPortActionCallbacks =
            new List<Action<InputAction.CallbackContext>>();

        private readonly List<UnityAction> _viewPortButtonCallbacks = new List<UnityAction>();
        private readonly List<Sprite> _viewPortButtonSprites = new List<Sprite>();

        /// <summary>
        /// Order matters: the first view is the teleport default. Changing the list while enabled
        /// breaks the index alignment with the callback lists.
        /// </summary>
        [SerializeField] public List<ViewPort> ViewPorts = new List<ViewPort>();

        protected override void OnDisable()
        {
            // Unregister Avatar event.
            if (ResetOnAvatarTeleport)
            {
                this.GetSingleInstanceComponent<AvatarManagerControl>().OnTeleported.RemoveListener(OnTeleported);
            }

            // Removal needs the stored delegate instances, because a newly created lambda would
            // not match the subscribed one.
            for (int i = 0; i < ViewPorts.Count; i++)
            {
                if (ViewPorts[i].Action != null)
                {
                    ViewPorts[i].Action.action.performed -= _viewPortActionCallbacks[i];
                }

                if (ViewPorts[i].Button != null)
                {
                    ViewPorts[i].Button.GetComponent<Button>().onClick.RemoveListener(_viewPortButtonCallbacks[i]);
                }
            }

            base.OnDisable();
        }
    }
}
