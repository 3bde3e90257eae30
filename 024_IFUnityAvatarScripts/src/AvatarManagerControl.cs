namespace IF.Unity.Avatar.Scripts
{
    using IF.Unity.Engine.Scripts;
    using IF.Unity.Spatial.Scripts;
    using UnityEngine;
    using UnityEngine.Events;

    /// <summary>
    /// The avatar root: holds the 3D armature container and the armature spawned in it, publishes that armature
    /// as the active one, and teleports it.
    /// </summary>
    public class AvatarManagerControl : StrictMonoBehaviour
    {
        [Tooltip("Where the 3D armature variant is instantiated.")]
        public GameObject ThreeDArmatureContainer;

        [Tooltip("Raised after every teleport of the avatar.")]
        public UnityEvent OnTeleported = new UnityEvent();

        public GameObject ThreeDArmature { get; set; }

        /// <summary>Publishes the current armature to the AvatarHierarchyProvider.</summary>
        public void Invalidate()
        {
            var hierarchy = this.GetSingleInstanceComponent<AvatarHierarchyProvider>();
            if (hierarchy != null && hierarchy.ActiveArmature.Value != this.ThreeDArmature)
            {
                hierarchy.ActiveArmature.OnNext(this.ThreeDArmature);
            }
        }

        /// <summary>Teleports the armature onto the target, which is both the entry and the exit anchor.</summary>
        public void Teleport(Transform target)
        {
            var transient = this.ThreeDArmature != null ? this.ThreeDArmature.GetComponent<ITransient>() : null;
            if (target == null || transient == null)
            {
                return;
            }

            transient.Teleport(target.position, target.rotation, target, target);
            this.OnTeleported.Invoke();
        }

        /// <summary>The armature's pose and the platform it stands on (null when none); false without an armature.</summary>
        public bool TryGetAvatarPose(out Vector3 position, out Quaternion rotation, out Transform localAnchor)
        {
            position = default;
            rotation = Quaternion.identity;
            localAnchor = null;
            if (this.ThreeDArmature == null)
            {
                return false;
            }

            position = this.ThreeDArmature.transform.position;
            rotation = this.ThreeDArmature.transform.rotation;
            var armature = this.ThreeDArmature.GetComponent<ThreeDArmatureControl>();
            localAnchor = armature != null ? armature.StandingOn : null;
            return true;
        }
    }
}
