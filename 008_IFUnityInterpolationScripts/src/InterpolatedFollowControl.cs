/*
 * Eases this object toward Target each frame, but holds still once it is within MinDistance of it.
 */
using UnityEngine;

namespace IF.Unity.Interpolation.Scripts
{
    public class InterpolatedFollowControl : MonoBehaviour
    {
        public Transform Target;
        public float FollowRate = 0.5f;
        public float MinDistance = 10f;

        private void Update()
        {
            if (Vector3.Distance(transform.position, Target.position) <= MinDistance) return;
            // With FollowRate 0.5 at 50 fps, t is 0.01, so each frame closes one percent of the
            // remaining gap.
            transform.position = Vector3.Slerp(transform.position, new Vector3(Target.position.x, Target.position.y, Target.position.z), Time.deltaTime * FollowRate);
        }
    }
}
