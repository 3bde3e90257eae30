using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Camera.Scripts
{
    /// <summary>
    /// Decimates the render rate of a camera whose target texture is shown on
    /// a screen mesh — an in-world console display is the motivating case.
    ///
    /// <para>The camera is kept disabled and is re-enabled for a single frame once
    /// the render interval and the frame floor have both passed. Between renders the
    /// target texture keeps its last contents.</para>
    /// </summary>
    [RequireComponent(typeof(UnityEngine.Camera))]
    public class ScreenCameraThrottleControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        [Tooltip("Renders per second. 10-15 is imperceptible for an in-world console screen.")]
        [Range(1f, 60f)]
        public float RendersPerSecond = 12f;

        [Tooltip("Hard floor on the gap between renders, counted in frames. This is what guarantees a saving: " +
            "when frame time already exceeds the RendersPerSecond interval, a wall-clock throttle alone lets " +
            "every frame through and saves nothing at all.")]
        [Range(1, 30)]
        public int MinFramesBetweenRenders = 4;

        [Tooltip("Skip rendering entirely while the screen is outside the main camera's view.")]
        public bool SkipWhenNotVisible = true;

        [Tooltip("Renderer used for the visibility test. Defaults to the surface this camera feeds.")]
        public Renderer VisibilitySurface;

        UnityEngine.Camera _camera;

        /// <summary>
        /// Unscaled-time deadline for the next render. Zero on enable, so only the frame floor
        /// delays the first render.
        /// </summary>
        float _nextRenderTime;
        /// <summary>
        /// Counts frames since the last render; reset to zero on enable and after each due render,
        /// so the first render after enabling waits MinFramesBetweenRenders frames.
        /// </summary>
        int _framesSinceRender;
        /// <summary>
        /// True only while this component holds the camera disabled; OnDisable and Update act only
        /// when it is set.
        /// </summary>
        bool _throttling;

        public bool IsThrottling => _throttling;
        public int RenderCount { get; private set; }

        protected override void Awake()
        {
            base.Awake();

            _camera = GetComponent<UnityEngine.Camera>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            if (_camera == null)
            {
                return;
            }

            // Only cameras targeting a texture are safe to throttle. A camera rendering to
            // the backbuffer is presenting the finished frame, so holding it off would
            // flicker the entire scene rather than save anything meaningful.
            if (_camera.targetTexture == null)
            {
                Debug.LogWarning("[ScreenCameraThrottleControl] '" + name +
                                 "' has no targetTexture. Throttling is only safe for cameras that render to a " +
                                 "texture, so this component is standing down.");
                return;
            }

            // The camera stays off between renders; Update turns it on for exactly one frame at a
            // time.
            _camera.enabled = false;
            _throttling = true;

            _nextRenderTime = 0f;
            _framesSinceRender = 0;
            RenderCount = 0;
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // Restore ownership on deactivation. Leaving the camera disabled here would
            // blank the console screen for the rest of the session with nothing ever
            // turning it back on.
            if (_throttling && _camera != null)
            {
                _camera.enabled = true;
                _throttling = false;
            }
        }


        public void Update()
        {
            if (!_throttling || _camera == null)
            {
                return;
            }

            // The camera was enabled for a single render; turn it back off.
            if (_camera.enabled)
            {
                _camera.enabled = false;
                return;
            }

            // Incremented only on frames where the camera was off, so the frame that rendered is
            // not counted toward the floor.
            _framesSinceRender++;

            // Both limits must pass. At 12 per second and a floor of 4, a 60 fps game renders
            // every 5th frame (about 0.083 s), while at 20 fps the floor alone holds it to every
            // 4th frame.
            if (_framesSinceRender < MinFramesBetweenRenders ||
                Time.unscaledTime < _nextRenderTime)
            {
                return;
            }

            // A stalled frame or a paused game can leave the deadline far in the past. Snap
            // it forward to exactly one interval from NOW, discarding the accumulated lag:
            // a camera that just rendered has no backlog to repay, and carrying one forward
            // would drop the next several renders to win back time that has already passed.
            //
            // Driven on unscaled time so the rate does not follow Time.timeScale.
            _nextRenderTime = Time.unscaledTime + 1f / Mathf.Max(1f, RendersPerSecond);
            // The deadline and frame count are reset even when the visibility test below skips the
            // render, so an off-screen display is rechecked only at the throttled rate.
            _framesSinceRender = 0;

            // With no VisibilitySurface assigned the test is skipped and the camera renders on
            // schedule.
            if (SkipWhenNotVisible &&
                VisibilitySurface != null &&
                !VisibilitySurface.isVisible)
            {
                return;
            }

            RenderOnce();
        }


        void RenderOnce()
        {
            if (_camera.targetTexture == null)
            {
                return;
            }

            _camera.enabled = true;
            // Counts renders since the last OnEnable, not frames the camera was enabled by other
            // code.
            RenderCount++;
        }
    }
}
