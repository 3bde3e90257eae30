/*
 * Hands out the scene's default Grid camera target group through one accessor that returns the
 * inspector-assigned field unchanged.
 */
using IF.Unity.Engine.Scripts;

namespace Scenes.Grid.Scenes.Scripts.Cohort
{
    public class CohortGridCameraTargetGroupProvider : StrictMonoBehaviour
    {
        public GridCameraTargetGroupProvider DefaultCameraGroup;
        public GridCameraTargetGroupProvider GetCohortCameraGroup()
        {
            return DefaultCameraGroup;
        }
    }
}
