/*
 * Returns the inspector-assigned ServiceCameraTargetGroupProvider from GetCohortCameraGroup
 * without any lookup, so callers get null if the field was never set in the scene.
 */
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;

namespace Scenes.Grid.Scenes.Scripts.Cohort
{
    public class CohortServiceCameraTargetGroupProvider : StrictMonoBehaviour
    {
        public Process.Scripts.ServiceCameraTargetGroupProvider DefaultCameraGroup;
        public Process.Scripts.ServiceCameraTargetGroupProvider GetCohortCameraGroup()
        {
            return DefaultCameraGroup;
        }
    }
}
