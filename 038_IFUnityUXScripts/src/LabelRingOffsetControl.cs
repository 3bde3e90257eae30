using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.UX.Scripts
{
    using Camera = UnityEngine.Camera;

    /// <summary>
    /// Moves the pin name away from its rest position once the camera is looking down at it steeply enough, and gives the
    /// name back once the camera levels off again. See <see cref="LabelOffset"/> for the hysteresis and easing.
    /// </summary>
    public class LabelRingOffsetControl : MonoBehaviour, IUpdateBehaviour
    {
        /// <summary>Metres per second for the eased move.</summary>
        [Tooltip("Metres per second for the eased move.")]
        public float Speed = 4f;

        /// <summary>Pitch, in degrees down from level, at which the name moves out.</summary>
        [Tooltip("Pitch, in degrees down from level, at which the name moves out.")]
        public float EnterPitchDegrees = 60f;

        /// <summary>Pitch below which the name comes back. Lower than the enter angle so it does not jitter.</summary>
        [Tooltip("Pitch below which the name comes back. Lower than the enter angle so it does not jitter.")]
        public float LeavePitchDegrees = 50f;

        /// <summary>
        /// How far past its rest position the name moves, in metres. Zero or below disables the move.
        /// </summary>
        [Tooltip("How far past its rest position the name moves, in metres. Set past the outer ring.")]
        public float Distance;

        private LabelOffset _offset;
        private Vector3 _restLocalPosition;

        private float _current;

        private Camera _camera;

        private void Awake()
        {
            // The rest position is taken from the transform as authored, and the eased offset is written relative to it.
            _restLocalPosition = transform.localPosition;
            // The thresholds and distance are copied here once; changing the public fields after
            // Awake only affects the Distance check in Update, not the offset.
            _offset = new LabelOffset(EnterPitchDegrees, LeavePitchDegrees, Distance);
        }

        public void Update()
        {
            // Distance zero or below stops updates entirely, leaving the name wherever it last
            // was.
            if (_offset == null || Distance <= 0f)
            {
                return;
            }

            // Resolved per component, and again when the cached camera is destroyed or disabled.
            if (_camera == null || !_camera.isActiveAndEnabled)
            {
                _camera = Camera.main;
                if (_camera == null)
                {
                    return;
                }
            }

            // The rest position in world space, before our offset is applied.
            var parent = transform.parent;
            var cameraTransform = _camera.transform;
            // Without a parent the local rest position already is the world position.
            var worldPosition = parent != null
                ? parent.TransformPoint(_restLocalPosition)
                : _restLocalPosition;

            var toCamera = cameraTransform.position - worldPosition;
            var huggingDistance = new Vector3(toCamera.x, 0f, toCamera.z);

            // Measured across the ground rather than in 3D, so the pitch depends on how high the camera is above the
            // name relative to how far away it is horizontally.
            var target = _offset.Update(LabelOffset.PitchDegrees(toCamera.y, huggingDistance.magnitude));
            var next = LabelOffset.Step(_current, target, Speed * Time.deltaTime);

            // While in and not moving, nothing is written, so the authored position is left alone.
            if (_current == 0f && next == 0f)
            {
                return;
            }

            _current = next;

            // The name moves horizontally towards the camera. When the camera is straight above there is no direction to
            // take, and the name stays at its rest position.
            var outward = huggingDistance.sqrMagnitude > 0.0001f ? huggingDistance.normalized : Vector3.zero;
            var worldTarget = worldPosition + (outward * _current);

            // Written back in the parent's space so it stays consistent with the local rest
            // position.
            transform.localPosition = parent != null ? parent.InverseTransformPoint(worldTarget) : worldTarget;
        }
    }
}
