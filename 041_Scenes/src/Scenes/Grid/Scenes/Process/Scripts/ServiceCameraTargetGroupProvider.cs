/*
 * Derives from CameraTargetGroupProvider without adding or overriding any members.
 */
using IF.Unity.Camera.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ServiceCameraTargetGroupProvider : CameraTargetGroupProvider
    {
    }
}
