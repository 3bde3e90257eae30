/*
 * Moves Target along Y by Delta in response to scroll or key input. A positive scroll or a
 * released plus key lowers it, and a negative scroll or a released minus key raises it. Each move
 * is refused once Y has reached the bound in its direction.
 */
using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// Steps a target along Y on the scroll wheel or the plus and minus keys,
    /// within MinValue and MaxValue.
    /// </summary>
    public class ObjectZoomerController : MonoBehaviour
    {
        public enum MoveAxis
        {
            Y,
        }

        public Transform Target;

        public MoveAxis Axis;

        public float Delta;

        public float MinValue = 50f;

        public float MaxValue = 250f;

        private void Start()
        {
        }

        private void Update()
        {
            // The lowering branch is tested first, so a positive scroll in the same frame as a
            // released minus key still lowers the target.
            float mouseDelta = Input.GetAxis("Mouse ScrollWheel");

            if (mouseDelta > 0
                || Input.GetKeyUp(KeyCode.Plus)
                || Input.GetKeyUp(KeyCode.KeypadPlus))
            {
                // The bound is checked before the step, so with Y at 60, Delta 20 and MinValue 50,
                // the target still steps to 40.
                if (Target.position.y <= MinValue)
                {
                    return;
                }

                Vector3 up = new Vector3(Target.position.x, Target.position.y - Delta, Target.position.z);
                Target.SetPositionAndRotation(up, Target.rotation);
            }
            else if (mouseDelta < 0
                || Input.GetKeyUp(KeyCode.Minus)
                || Input.GetKeyUp(KeyCode.KeypadMinus))
            {
                // The same check-then-step order applies upward: Y at 240 with Delta 20 and
                // MaxValue 250 ends at 260.
                if (Target.position.y >= MaxValue)
                {
                    return;
                }

                Vector3 down = new Vector3(Target.position.x, Target.position.y + Delta, Target.position.z);
                Target.SetPositionAndRotation(down, Target.rotation);
            }
        }
    }
}
