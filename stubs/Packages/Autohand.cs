// Stand-in for the Auto Hand VR interaction asset (namespace Autohand): the player body, moved by SetPosition, and the
// object lookup helper.
using UnityEngine;

namespace Autohand
{
    public class AutoHandPlayer : MonoBehaviour
    {
        public void SetPosition(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
    }

    public static class AutoHandExtensions
    {
        public static T CanFindObjectOfType<T>(bool includeInactive = false) where T : Object
            => Object.FindFirstObjectByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);
    }
}
