using IF.Unity.Camera.Scripts;

namespace Scenes.Grid.Scenes.Scripts
{
    /// <summary>
    /// Separate type so the Grid scene can look up its own target group.
    /// </summary>
    public class GridCameraTargetGroupProvider : CameraTargetGroupProvider
    {
        
    }
}
