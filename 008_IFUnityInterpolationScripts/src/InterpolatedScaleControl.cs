/*
 * Eases this object's local scale toward a uniform TargetScale on all three axes.
 */
using UnityEngine;

namespace IF.Unity.Interpolation.Scripts
{
    public class InterpolatedScaleControl : MonoBehaviour
    {
        public float TargetScale = 1f;

        public float ScaleRate = 0.1f;

        private void Update()
        {
            // Slerp also interpolates vector length, so the scale grows or shrinks smoothly.
            transform.localScale = Vector3.Slerp(transform.localScale, new Vector3(TargetScale, TargetScale, TargetScale), Time.deltaTime * ScaleRate);
        }
    }
}
