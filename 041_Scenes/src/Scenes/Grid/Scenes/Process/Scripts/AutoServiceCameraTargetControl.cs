using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Registers this object as a camera target while enabled.
    /// </summary>
    public class AutoServiceCameraTargetControl : StrictMonoBehaviour
    {
        public float Radius = 50;

        /// <summary>
        /// Weight 1 and Radius are passed to the group.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            this.GetSingleInstanceComponent<ServiceCameraTargetGroupProvider>()
                .Add(this.transform, 1, Radius);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            this.GetSingleInstanceComponent<ServiceCameraTargetGroupProvider>()
                .Remove(transform);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            this.GetSingleInstanceComponent<ServiceCameraTargetGroupProvider>()
                .Remove(transform);
        }
    }
}
