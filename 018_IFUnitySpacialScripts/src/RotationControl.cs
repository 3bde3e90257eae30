/*
 * Spins its object each frame by the configured x, y and z angles in degrees while Continuous is
 * set. The step is applied per frame, not per second, so the turning rate follows the frame rate.
 */
using System;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts
{
    public class RotationControl : MonoBehaviour
    {
        public bool Continuous = true;

        public TimeSpan Duration = TimeSpan.FromSeconds(15);

        public float XRotationAngle = 0.0f;
        public float YRotationAngle = 0.0f;
        public float ZRotationAngle = 0.0f;

        private void Start()
        {
        }

        private void Update()
        {
            if (Continuous)
            {
                this.gameObject.transform.Rotate(
                    new Vector3(XRotationAngle, YRotationAngle, ZRotationAngle)
                );
            }
        }
    }
}
