/*
 * Registers this object's transform with the scene's single ServiceCameraTargetGroupProvider while
 * the component is enabled, using weight 1 and the Radius field, and removes it again when the
 * component is disabled or destroyed.
 */
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class AutoServiceCameraTargetControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Read only inside OnEnable, so a change made while the component is enabled takes effect
        /// at the next enable.
        /// </summary>
        public float Radius = 50f;

        /// <summary>
        /// Adds the target on enable and removes it on disable and on destroy.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            this.GetSingleInstanceComponent<ServiceCameraTargetGroupProvider>()
                .Add(transform, 1f, Radius);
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
