// Stand-in for Unity's Cinemachine package (3.x): the mixing camera and the spline dolly the lobby's interface
// selectors drive. The mixing camera holds a weight per child camera and lends the heaviest child's lens; the dolly
// holds the camera's position along its path (no spline is evaluated).
using System.Linq;
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineMixingCamera : CinemachineVirtualCameraBase
    {
        public const int MaxCameras = 8;
        private readonly float[] _weights = new float[MaxCameras];

        public float GetWeight(int index) => index >= 0 && index < MaxCameras ? _weights[index] : 0f;

        public void SetWeight(int index, float weight)
        {
            if (index >= 0 && index < MaxCameras) _weights[index] = weight;
        }

        private CinemachineVirtualCameraBase[] Children
            => GetComponentsInChildren<CinemachineVirtualCameraBase>().Where(c => c != this).Take(MaxCameras).ToArray();

        internal override float Fov
        {
            get
            {
                var children = Children;
                var heaviest = children.Select((c, i) => (c, w: _weights[i])).OrderByDescending(x => x.w).FirstOrDefault().c;
                return heaviest != null ? heaviest.Fov : LensSettings.Default.FieldOfView;
            }
        }
    }

    /// <summary>Moves a CinemachineCamera along a spline; <see cref="CameraPosition"/> is the place on the path.</summary>
    public class CinemachineSplineDolly : MonoBehaviour
    {
        public float CameraPosition;
    }
}
