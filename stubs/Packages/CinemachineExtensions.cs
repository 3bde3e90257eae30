// Stand-in for Unity's Cinemachine package (3.x): the camera pipeline's extension point and group framing. The brain
// runs the live camera's pipeline each LateUpdate: the state starts at the camera's pose, every enabled extension on
// it is called at each stage in order, and the final state is what the Unity camera shows.
using System.Linq;
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct CameraState
    {
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public LensSettings Lens;
    }

    public static class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }
    }

    public abstract class CinemachineExtension : MonoBehaviour
    {
        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);

        internal void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
            => PostPipelineStageCallback(vcam, stage, ref state, deltaTime);

        /// <summary>The state of <paramref name="vcam"/> after its pipeline: its pose, then each enabled extension per stage.</summary>
        internal static CameraState RunPipeline(CinemachineVirtualCameraBase vcam, float deltaTime)
        {
            var state = new CameraState { RawPosition = vcam.transform.position, RawOrientation = vcam.transform.rotation, Lens = new LensSettings { FieldOfView = vcam.Fov } };
            var extensions = vcam.GetComponents<CinemachineExtension>();
            foreach (CinemachineCore.Stage stage in System.Enum.GetValues(typeof(CinemachineCore.Stage)))
                foreach (var extension in extensions.Where(e => e.enabled))
                    extension.InvokePostPipelineStageCallback(vcam, stage, ref state, deltaTime);
            return state;
        }
    }

    /// <summary>Backs the camera off along its view so every member of the followed target group fits the field of view.</summary>
    public class CinemachineGroupFraming : CinemachineExtension
    {
        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if (stage != CinemachineCore.Stage.Body || vcam.Follow == null) return;
            var group = vcam.Follow.GetComponent<CinemachineTargetGroup>();
            var members = group == null ? null : group.Targets.Where(t => t.Object != null).ToList();
            if (members == null || members.Count == 0) return;
            var center = Vector3.zero;
            foreach (var m in members) center += m.Object.position;
            center /= members.Count;
            var radius = members.Max(m => Vector3.Distance(center, m.Object.position) + m.Radius);
            var distance = Mathf.Max(1f, radius / Mathf.Sin(state.Lens.FieldOfView * 0.5f * Mathf.Deg2Rad));
            state.RawPosition = center - state.RawOrientation * Vector3.forward * distance;
        }
    }
}
