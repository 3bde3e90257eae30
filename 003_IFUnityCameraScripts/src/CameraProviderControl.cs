/*
 * Holds a CinemachineBrain reference that CameraManagerControl assigns in OnEnable.
 */
using IF.Unity.Engine.Scripts;
using Unity.Cinemachine;

namespace IF.Unity.Camera.Scripts
{
    public class CameraProviderControl : StrictMonoBehaviour
    {
        public CinemachineBrain Brain
        {
            get; set;
        }
    }
}
