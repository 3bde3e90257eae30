// Stand-in for Unity's Cinemachine package (3.x, namespace Unity.Cinemachine, with the legacy CinemachineFreeLook kept
// for old rigs): the members the program calls. Cameras hold their settings; the brain picks the live camera by
// priority and copies its pose and field of view onto the Unity camera. No blending, no procedural motion.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Cinemachine
{
    [Serializable]
    public struct LensSettings
    {
        public float FieldOfView;
        public static LensSettings Default => new LensSettings { FieldOfView = 60f };
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public int Priority;
        public Transform Follow;
        public Transform LookAt;
        internal abstract float Fov { get; }
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public LensSettings Lens = LensSettings.Default;
        internal override float Fov => Lens.FieldOfView;
    }

    /// <summary>The Cinemachine 2 free-look rig (three orbits around Follow), as kept for old rigs.</summary>
    public class CinemachineFreeLook : CinemachineVirtualCameraBase
    {
        [Serializable]
        public struct Orbit
        {
            public float m_Height;
            public float m_Radius;
            public Orbit(float h, float r) { m_Height = h; m_Radius = r; }
        }

        [Serializable]
        public struct AxisState
        {
            public float Value;
            public float m_MaxSpeed;
            public AxisState(float maxSpeed) { Value = 0f; m_MaxSpeed = maxSpeed; }

            [Serializable]
            public struct Recentering
            {
                public bool m_enabled;
            }
        }

        public AxisState m_XAxis = new AxisState(300f);
        public AxisState m_YAxis = new AxisState(2f);
        public AxisState.Recentering m_RecenterToTargetHeading;
        public Orbit[] m_Orbits = { new Orbit(4.5f, 1.75f), new Orbit(2.5f, 3f), new Orbit(0.4f, 1.3f) };
        public LensSettings m_Lens = LensSettings.Default;
        internal override float Fov => m_Lens.FieldOfView;
    }

    /// <summary>Sits on the Unity camera: the highest-priority enabled virtual camera is live each LateUpdate.</summary>
    public class CinemachineBrain : MonoBehaviour
    {
        /// <summary>Only virtual cameras on these channels may drive this brain (the view switch sets it).</summary>
        public OutputChannels ChannelMask = (OutputChannels)(-1);

        public CinemachineVirtualCameraBase ActiveVirtualCamera
            => FindObjectsByType<CinemachineVirtualCameraBase>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled).OrderByDescending(c => c.Priority).ThenByDescending(c => c.GetInstanceID()).FirstOrDefault();

        private void LateUpdate()
        {
            var live = ActiveVirtualCamera;
            if (live == null) return;
            var state = CinemachineExtension.RunPipeline(live, Time.deltaTime);
            transform.SetPositionAndRotation(state.RawPosition, state.RawOrientation);
            var cam = GetComponent<UnityEngine.Camera>();
            if (cam != null) cam.fieldOfView = state.Lens.FieldOfView;
        }
    }

    public class CinemachineTargetGroup : MonoBehaviour
    {
        [Serializable]
        public class Target
        {
            public Transform Object;
            public float Weight;
            public float Radius;
        }

        public List<Target> Targets = new List<Target>();

        public void AddMember(Transform t, float weight, float radius)
        {
            if (t != null && Targets.All(x => x.Object != t)) Targets.Add(new Target { Object = t, Weight = weight, Radius = radius });
        }

        public void RemoveMember(Transform t) => Targets.RemoveAll(x => x.Object == t);
    }

    public class CinemachineBasicMultiChannelPerlin : MonoBehaviour
    {
        public float AmplitudeGain = 1f;
        public float FrequencyGain = 1f;
    }

    [Flags]
    public enum OutputChannels { Default = 1, Channel01 = 2, Channel02 = 4, Channel03 = 8, Channel04 = 16 }
}
