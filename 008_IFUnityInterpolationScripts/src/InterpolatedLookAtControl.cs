/*
 * Turns this object every frame so that its forward axis points at Target.
 */
using UnityEngine;

namespace IF.Unity.Interpolation.Scripts
{
    public class InterpolatedLookAtControl : MonoBehaviour
    {
        public Transform Target;
        private void Update()
        {
            transform.LookAt(Target);
        }
    }
}
