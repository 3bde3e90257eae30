/*
 * Tracks whether the head-mounted display is in use: any performed position or rotation input
 * action counts as activity, and a true/false state is published through an observable. Awake
 * enables both actions and subscribes one handler, which resets an idle timer. Start logs the
 * head-mounted devices found and launches a per-frame watcher coroutine. The watcher compares the
 * timer with MaxIdleTimeSeconds, emits only when the state changes, and then advances the timer by
 * the frame time.
 */
using UnityEngine.XR;
using UnityEngine.InputSystem;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.Engine.Scripts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive.Subjects;
using UnityEngine;
using InputDevice = UnityEngine.XR.InputDevice;

namespace IF.Unity.XR.Scripts
{
    public class XrToggleControl : StrictMonoBehaviour
    {
        #region Fields

        public InputActionReference HmdPositionChanged;
        public InputActionReference HmdRotationChanged;
        public float MaxIdleTimeSeconds = 15f;
        /// <summary>
        /// Starts false, so subscribers see the display as idle until the first activity. The
        /// watcher reads Value to avoid emitting repeated values.
        /// </summary>
        private readonly BehaviorSubject<bool> _hmdUpdated = new BehaviorSubject<bool>(false);
        private readonly InputDeviceCharacteristics _desiredHmDeviceCharacteristics = InputDeviceCharacteristics.HeadMounted;
        private readonly YieldInstruction _waitEndOfFrame = new WaitForEndOfFrame();
        /// <summary>
        /// Starts at float.MaxValue so the display counts as idle before any input. Adding the
        /// frame time to it stays at MaxValue under float rounding.
        /// </summary>
        private float _timeSinceLastActivity = float.MaxValue;

        /// <summary>
        /// True when HMD is active
        /// </summary>
        public IObservable<bool> HmdUpdated => _hmdUpdated;

        #endregion

        #region Methods

        protected override void Awake()
        {
            if (HmdPositionChanged != null)
            { 
                HmdPositionChanged.action.Enable();
                HmdPositionChanged.action.performed += OnHmdActivity; 
            }

            if (HmdRotationChanged != null)
            {
                HmdRotationChanged.action.Enable();
                HmdRotationChanged.action.performed += OnHmdActivity; 
            }

            this.RegisterAsSingleInstanceComponent<XrToggleControl>();
        }

        private void OnHmdActivity(InputAction.CallbackContext obj)
        {
            _timeSinceLastActivity = 0;
        }

        protected override void Start()
        {
            var headDevices = new List<InputDevice>();
            InputDevices.GetDevicesWithCharacteristics(_desiredHmDeviceCharacteristics, headDevices);
            foreach (var device in headDevices)
            {
                Debug.Log($"Device found with name '{device.name}' and role '{device.characteristics}' (valid: {device.isValid})");
            }
            StartCoroutine(HmdActivityWatcher());
        }

        private bool WasRecentlyActive()
        {
            return _timeSinceLastActivity < MaxIdleTimeSeconds;
        }

        private IEnumerator HmdActivityWatcher()
        {
            return this.WhileApplicationPlaying(() =>
            {
                // With the default 15, the timer reaches 15 after fifteen seconds without input,
                // and false is published once. The next input resets the timer to 0, and true
                // follows on the next pass.
                if (!WasRecentlyActive() && _hmdUpdated.Value)
                {
                    _hmdUpdated.OnNext(false);
                }
                else if (WasRecentlyActive() && !_hmdUpdated.Value)
                {
                    _hmdUpdated.OnNext(true);
                }

                _timeSinceLastActivity += Time.deltaTime;
                return _waitEndOfFrame;
            });
        }

        protected override void OnDestroy()
        {
            // Each guard mirrors the one in Awake, so a handler is only removed from an action
            // that was assigned.
            if (HmdPositionChanged != null)
            {
                HmdPositionChanged.action.performed -= OnHmdActivity;
            }

            if (HmdRotationChanged != null)
            {
                HmdRotationChanged.action.performed -= OnHmdActivity;
            }
        }

        #endregion
    }
}
