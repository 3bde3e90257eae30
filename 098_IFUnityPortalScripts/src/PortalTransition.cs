using System;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Portal.Scripts
{
    /// <summary>
    /// A portal: the avatar entering its trigger is teleported to where the resolver says, else to the
    /// exit plane, else to the fallback plane.
    /// </summary>
    public class PortalTransition : StrictMonoBehaviour
    {
        public Transform exitPlane;
        public Transform fallbackExitPlane;
        public Func<Transform> plainExitResolver;

        public Transform ResolveExit()
        {
            var resolved = plainExitResolver?.Invoke();
            return resolved != null ? resolved : exitPlane != null ? exitPlane : fallbackExitPlane;
        }

        private void OnTriggerEnter(Collider other)
        {
            var avatar = this.GetSingleInstanceComponent<AvatarManagerControl>(false, false);
            var exit = ResolveExit();
            if (avatar == null || exit == null || avatar.ThreeDArmature == null) return;
            if (other.transform.IsChildOf(avatar.ThreeDArmature.transform)) avatar.Teleport(exit);
        }
    }
}
