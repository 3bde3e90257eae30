using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// Holds a target at a fixed offset from this GameObject, and optionally
    /// moves the target's siblings to the same position.
    /// </summary>
    public class ObjectTransposerController : MonoBehaviour
    {
        /// <summary>
        /// Public and assigned by the owner. If left null the component transposes
        /// itself.
        /// </summary>
        public Transform Target;

        /// <summary>
        /// A fraction per physics step, 0 to 1: at 0.1 the target covers a tenth of the remaining
        /// gap each FixedUpdate.
        /// </summary>
        public float LerpRate = 0.1f;

        public bool TransposeSiblings = true;

        private float _distanceX;

        private float _distanceY;

        private float _distanceZ;

        private void Awake()
        {
            // Falls back to itself, so the offsets are zero and the component only keeps its own
            // place.
            Target = Target ?? transform;
        }

        private void SetDistances()
        {
            _distanceX = Target.position.x - transform.position.x;
            _distanceY = Target.position.y - transform.position.y;
            _distanceZ = Target.position.z - transform.position.z;
        }

        private void Start()
        {
            SetDistances();
        }

        private void OnEnable()
        {
            // Recomputed on every enable, so the offset follows where the target stands at that
            // moment.
            SetDistances();
        }

        private void FixedUpdate()
        {
            if (Target == null)
            {
                return;
            }

            Vector3 cur = new Vector3(
                Mathf.Lerp(Target.position.x, transform.position.x + _distanceX, LerpRate),
                Mathf.Lerp(Target.position.y, transform.position.y + _distanceY, LerpRate),
                Mathf.Lerp(Target.position.z, transform.position.z + _distanceZ, LerpRate));

            Target.position = cur;
            Target.rotation = transform.rotation;

            if (Target.parent == null || !TransposeSiblings)
            {
                return;
            }

            foreach (Transform child in Target.parent)
            {
                if (child != Target)
                {
                    // Siblings take the exact position, not their own offsets, so they all stack
                    // on one point.
                    child.position = cur;
                }
            }
        }
    }
}
