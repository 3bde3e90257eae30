/*
 * Each time the component is enabled, snaps this object's world position to Target's and leaves
 * rotation alone; with no Target it does nothing.
 */
using UnityEngine;
namespace ToLibrary.VR.Scripts
{
    public class RelocateOnEnableControl : MonoBehaviour
    {
        public Transform Target;
        void OnEnable()
        {

            if (Target == null)
            {
                return;
            }

            var target = new Vector3(Target.position.x, Target.position.y, Target.position.z);
            Debug.Log($"Relating from {transform.position} to {target}");
            transform.position = target;
        }
    }
}
