using System.Collections.Generic;
using UnityEngine;

namespace IF.Unity.UX.Scripts
{
    /// <summary>
    /// Monitors the FPS of the app. Toggles the attached gameobjects depending on whether the frame rate is above the
    /// allowed minimum, so heavy objects can be switched off when performance drops.
    /// </summary>

    public class FpsMonitorControl : MonoBehaviour
    {
        public float Fps { get; private set; }

        /// <summary>
        /// Strictly above, so a rate exactly at MinFpsAllowed counts as below.
        /// </summary>
        public bool IsWithinAllowedFps => Fps > MinFpsAllowed;

        public bool StateOfGameObjectWhenBelowMininumFps = false;
        public bool StateOfGameObjectWhenWithinMininumFps = true;

        public List<GameObject> ObjectsToChangeStateOn = new List<GameObject>();

        public float MinFpsAllowed = 30f;

        private float _deltaTime;

        private bool _lastWithinFps = true;

        private bool _initialized;

        private void Update()
        {
            // Exponential moving average with weight 0.1, unaffected by timeScale. It starts at 0,
            // so Fps is infinite on the first frame and climbs towards the real rate over the
            // first few dozen frames.
            _deltaTime += (Time.unscaledDeltaTime - _deltaTime) * 0.1f;
            Fps = 1f / _deltaTime;

            // After a startup window, the objects' state is applied once and then only when the threshold is crossed.
            if (Time.time > 5f)
            {
                var withinFps = IsWithinAllowedFps;
                if (!_initialized || withinFps != _lastWithinFps)
                {
                    var targetState = withinFps
                        ? StateOfGameObjectWhenWithinMininumFps
                        : StateOfGameObjectWhenBelowMininumFps;

                    // Every listed object must be non-null, or this throws partway through the
                    // list.
                    ObjectsToChangeStateOn.ForEach(o => o.SetActive(targetState));

                    _lastWithinFps = withinFps;
                    _initialized = true;
                }
            }
        }
    }
}
