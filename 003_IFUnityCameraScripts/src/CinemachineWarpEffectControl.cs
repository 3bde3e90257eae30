/*
 * Widens the field of view of the CinemachineCamera on the main camera's object as a
 * CharacterController on this object speeds up. FixedUpdate turns the controller's speed into
 * _targetFov, and Update eases the lens toward it. Both do nothing when Start found no
 * CharacterController.
 */
using IF.Unity.Engine.Scripts;
using Unity.Cinemachine;
using UnityEngine;

namespace IF.Unity.Camera.Scripts
{
    public class CinemachineWarpEffectControl : StrictMonoBehaviour, IUpdateBehaviour, IFixedUpdateBehaviour
    {
        public float MinimalVelocityBeforeWarp = 2.0f;
        
        public float MinimalFov = 40.0f;
        public float MaximumFov = 120.0f;
        public float FovChangeRate = 10.0f;
        public float WarpMultiplier = 5.0f;

        private float _targetFov;
        private CharacterController _controller;
        
        protected override void Start()
        {
            base.Start();
            _controller = gameObject.GetComponent<CharacterController>();
            _targetFov = MinimalFov;
        }

        public void Update()
        {
            if (_controller == null)
            {
                return;
            }
            var vir = UnityEngine.Camera.main.GetComponent<CinemachineCamera>();
            if (vir == null)
            {
                return;
            }

            if (Mathf.Approximately(vir.Lens.FieldOfView, _targetFov))
            {
                // Once the field of view has settled, any camera shake still attached is removed.
                var shake = vir.GetComponent<CinemachineBasicMultiChannelPerlin>();
                if (shake != null)
                {
                    Destroy(shake);
                }
            }
            else
            {
                // t is Time.deltaTime times FovChangeRate, about 0.17 per frame at 60 fps with the
                // default rate of 10.
                vir.Lens.FieldOfView = Mathf.Lerp(
                    vir.Lens.FieldOfView,
                    _targetFov,
                    Time.deltaTime * FovChangeRate);
            }
        }

        public void FixedUpdate()
        {
            if (_controller == null)
            {
                return;
            }

            var velocity = _controller.velocity.magnitude;
            if (velocity > MinimalVelocityBeforeWarp)
            {
                // With the defaults, speed 10 times WarpMultiplier 5 gives 50; speed 30 gives 150,
                // clamped to 120; speed 3 gives 15, raised to 40. At speed 2 or below this branch
                // is skipped and the target is 40.
                _targetFov = Mathf.Clamp(velocity * WarpMultiplier, MinimalFov, MaximumFov);
            }
            else
            {
                _targetFov = MinimalFov;
            }
        }
    }
}
