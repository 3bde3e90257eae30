/*
 * Whenever this component is enabled, it passes the inspector-assigned CinemachineBrain to the
 * CameraProviderControl that GetSingleInstanceComponent returns.
 */
using IF.Unity.Engine.Scripts;
using Unity.Cinemachine;
using UnityEngine;

namespace IF.Unity.Camera.Scripts
{
    public class CameraManagerControl : StrictMonoBehaviour
    {
        public CinemachineBrain Brain;
        
        private CameraProviderControl _cameraProviderControl;
        
        protected override void OnEnable()
        {
            _cameraProviderControl = this.GetSingleInstanceComponent<CameraProviderControl>();
            _cameraProviderControl.Brain = Brain;
        }
        
    }
}
