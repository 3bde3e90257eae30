/*
 * Keeps an ambient sound source on the point of a collider area nearest the active listener. Each
 * frame it reads the active armature from the provider fetched in OnEnable and finds an
 * AudioListener under it, or else under its parent. It then moves itself to the area point closest
 * to the first enabled listener plus Offset.
 */
namespace IF.Unity.Avatar.Scripts.Sound
{
    using System.Linq;
    using IF.Unity.Engine.Scripts;
    using UnityEngine;

    public class AmbientSoundControl : StrictMonoBehaviour, IUpdateBehaviour, IDrawGizmosBehaviour
    {
        public Vector3 Offset;
        public Collider Area;

        private AvatarHierarchyProvider _hierarchyProvider;

        protected override void OnEnable()
        {
            base.OnEnable();

            this._hierarchyProvider = this.GetSingleInstanceComponent<AvatarHierarchyProvider>();
        }

        public void Update()
        {
            // The active armature may change, so it is looked up every frame.
            var avatar = this._hierarchyProvider.ActiveArmature.Value;

            var listeners = avatar.GetComponentsInChildren<AudioListener>();
            if (!listeners.Any())
            {
                listeners = avatar.transform.parent.GetComponentsInChildren<AudioListener>();
            }

            foreach (var listener in listeners)
            {
                if (listener.isActiveAndEnabled)
                {
                    // ClosestPoint returns the input point unchanged when it lies inside Area, so
                    // inside the area the source sits on the offset listener position.
                    var position = this.Area.ClosestPoint(listener.transform.position + this.Offset);
                    this.transform.position = position;
                    return;
                }
            }
        }

        public void OnDrawGizmos()
        {
            Gizmos.DrawSphere(this.transform.position, 0.25f);
        }
    }
}
