/*
 * Eases this object's local rotation toward the Euler angles held in the three target fields.
 */
using UnityEngine;

namespace IF.Unity.Interpolation.Scripts
{
    public class InterpolatedRotationControl : MonoBehaviour
    {
        public float TargetXRotation;
        public float TargetYRotation;
        public float TargetZRotation;

        public float RotationRate = 0.3f;

        private void Update()
        {
            // Each frame covers a fixed fraction of the remaining angle, so the turn slows as it
            // nears the target.
            transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.Euler(TargetXRotation, TargetYRotation, TargetZRotation), Time.deltaTime * RotationRate);
        }

    }
}
