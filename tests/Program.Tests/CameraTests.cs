/*
 * Engine-level tests for camera components: the free-look zoom, pan and recenter controllers, the
 * zoom floor on a single camera, the warp effect, screen camera render throttling, point
 * visibility and exploration camera switching. InFrame injects input by running one callback just
 * before the next frame; the callback removes itself afterwards. Controller fields are assigned
 * inside Engine.Deferred scopes. Assertions follow a set number of frames run with Engine.Run or
 * Engine.RunUntil.
 */
using System;
using IF.Unity.Camera.Scripts;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class CameraTests : EngineTest
    {
        private static void InFrame(Action input)
        {
            Action once = null;
            // The callback unsubscribes itself before running input, so the input is applied in a
            // single frame only.
            once = () => { Engine.BeforeFrame -= once; input(); };
            Engine.BeforeFrame += once;
            Engine.Run(1);
        }

        private static InputActionReference Action(string binding)
        {
            // The binding path doubles as the action's name.
            var action = new InputAction(binding, InputActionType.Value, binding);
            return InputActionReference.Create(action);
        }

        [Fact]
        public void FreeLookZoomsOutPansOnlyWhileHeldAndRecentersWhileTheTargetMoves()
        {
            GameObject rig;
            using (Engine.Deferred())
            {
                rig = new GameObject("FreeLook", typeof(CinemachineFreeLookCameraZoomController), typeof(CinemachineFreeLookCameraPanController), typeof(CinemachineFreeLookCameraRecenterController));
                rig.GetComponent<CinemachineFreeLookCameraZoomController>().ZoomAction = Action("<Mouse>/scroll");
                rig.GetComponent<CinemachineFreeLookCameraPanController>().PanAction = Action("<Mouse>/rightButton");
            }
            // The rig's CinemachineFreeLook is fetched here although the GameObject was not
            // created with it listed.
            var freeLook = rig.GetComponent<CinemachineFreeLook>();
            freeLook.Follow = new GameObject("Avatar").transform;
            Engine.Run(1);
            // Panning starts disabled: max speed stays 0 until the pan button is held.
            Assert.Equal(0f, freeLook.m_XAxis.m_MaxSpeed);

            // A scroll of -120 zooms out; after 120 more frames the middle orbit's radius is about
            // 3.2, checked to one decimal place.
            InFrame(() => Mouse.current.scroll.Set(new Vector2(0, -120)));
            Engine.Run(120);
            Assert.Equal(3.2f, freeLook.m_Orbits[1].m_Radius, 1);

            InFrame(() => Mouse.current.rightButton.Press());
            // Holding the right button raises max speed to 300 within that same frame.
            Assert.Equal(300f, freeLook.m_XAxis.m_MaxSpeed);
            Mouse.current.rightButton.Release();

            // Moving the target turns recentering on for one frame; the next frame without
            // movement turns it off again.
            freeLook.Follow.position += Vector3.forward;
            Engine.Run(1);
            Assert.True(freeLook.m_RecenterToTargetHeading.m_enabled);
            Engine.Run(1);
            Assert.False(freeLook.m_RecenterToTargetHeading.m_enabled);
        }

        [Fact]
        public void CameraZoomCannotGoBelowTheAuthoredFieldOfViewWithTheDefaultMinimum()
        {
            GameObject cam;
            using (Engine.Deferred())
            {
                cam = new GameObject("Vcam", typeof(CinemachineCameraZoomController));
                cam.GetComponent<CinemachineCameraZoomController>().ZoomAction = Action("<Mouse>/scroll");
            }
            Engine.Run(1);
            // Scrolling +120 zooms in, yet the field of view stays at 60 after 60 frames, so the
            // default minimum keeps it from dropping below that.
            InFrame(() => Mouse.current.scroll.Set(new Vector2(0, 120)));
            Engine.Run(60);
            Assert.Equal(60f, cam.GetComponent<CinemachineCamera>().Lens.FieldOfView, 3);
        }

        [Fact]
        public void WarpWidensTheViewWithTheAvatarsSpeedAndDropsTheShakeOnceSettled()
        {
            var main = new GameObject("Main Camera", typeof(Camera), typeof(CinemachineCamera), typeof(CinemachineBasicMultiChannelPerlin)) { tag = "MainCamera" };
            var avatar = new GameObject("Avatar", typeof(CharacterController), typeof(CinemachineWarpEffectControl));
            Engine.Run(1);
            // Moving at 20 units per second for one frame gives the avatar speed, which must widen
            // the field of view above 60.
            avatar.GetComponent<CharacterController>().Move(Vector3.forward * 20f * Time.deltaTime);
            Engine.Run(1);
            var lens = main.GetComponent<CinemachineCamera>();
            Assert.True(lens.Lens.FieldOfView > 60f);
            avatar.GetComponent<CharacterController>().Move(Vector3.zero);
            // Once the avatar stops, the perlin shake component must be removed within 600 frames,
            // and the field of view then reads 40.
            Assert.True(Engine.RunUntil(() => main.GetComponent<CinemachineBasicMultiChannelPerlin>() == null, 600));
            Assert.Equal(40f, lens.Lens.FieldOfView, 1);
        }

        [Fact]
        public void ScreenCameraRendersAtMostEveryFewFramesAndNotWhileUnseen()
        {
            var camera = new GameObject("ScreenCam", typeof(Camera));
            // The target texture makes this a render-to-texture camera, the kind the throttle
            // drives.
            camera.GetComponent<Camera>().targetTexture = new RenderTexture(256, 256, 0);
            var surface = new GameObject("Screen", typeof(MeshRenderer)).GetComponent<MeshRenderer>();
            var throttle = camera.AddComponent<ScreenCameraThrottleControl>();
            throttle.VisibilitySurface = surface;
            throttle.RendersPerSecond = 60f;
            Engine.Run(20);
            // Even at 60 renders per second, 20 frames yield only 3 to 5 renders, so renders are
            // spaced several frames apart.
            Assert.InRange(throttle.RenderCount, 3, 5);
            // A disabled surface renderer counts as unseen, so the render count must not grow.
            surface.enabled = false;
            var before = throttle.RenderCount;
            Engine.Run(20);
            Assert.Equal(before, throttle.RenderCount);
            // Disabling the throttle leaves the camera itself enabled.
            throttle.enabled = false;
            Assert.True(camera.GetComponent<Camera>().enabled);
        }

        [Theory]
        [InlineData(0f, 1f, 10f, true)]
        [InlineData(0f, 1f, -10f, false)] // behind the camera
        [InlineData(50f, 1f, 10f, false)] // far off to the side
        public void PointVisibilityFollowsTheMainCamerasView(float x, float y, float z, bool visible)
        {
            // The camera sits at (0, 1, 0) with its default rotation, facing +z. So (0, 1, 10) is
            // straight ahead, z = -10 is behind, and x = 50 at z = 10 is well outside the view to
            // the side.
            new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.transform.position = Vector3.up;
            Assert.Equal(visible, CameraVisibility.IsPointVisible(new Vector3(x, y, z)));
        }

        [Fact]
        public void ExplorationSwitchesBetweenFollowAndScenicAndHandsBackOnExit()
        {
            var brain = new GameObject("Main Camera", typeof(Camera), typeof(CinemachineBrain)) { tag = "MainCamera" }.GetComponent<CinemachineBrain>();
            var gameplay = Make<CinemachineCamera>("Gameplay");
            var follow = Make<CinemachineCamera>("Follow");
            var scenic = Make<CinemachineCamera>("Scenic");
            var group = Make<CameraTargetGroupProvider>("Group");
            ExplorationCameraControl exploration;
            using (Engine.Deferred())
            {
                exploration = Make<ExplorationCameraControl>();
                // The three private fields are set by reflection inside the deferred scope.
                typeof(ExplorationCameraControl).GetField("_followCam", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(exploration, follow);
                typeof(ExplorationCameraControl).GetField("_scenicCam", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(exploration, scenic);
                typeof(ExplorationCameraControl).GetField("_scenicTargetGroup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(exploration, group);
            }
            var facility = new GameObject("Facility").transform;
            exploration.SetScenicTargets(new[] { facility });
            // The target group component is added after SetScenicTargets, yet the assertion below
            // finds the facility as its first target.
            group.gameObject.AddComponent<CinemachineTargetGroup>();
            Engine.Run(1);
            // Before Activate, the gameplay camera is the live one.
            Assert.Same(gameplay, brain.ActiveVirtualCamera);
            exploration.Activate();
            Assert.Same(follow, brain.ActiveVirtualCamera);
            exploration.ShowScenic();
            Assert.Same(scenic, brain.ActiveVirtualCamera);
            Assert.Same(facility, group.GetComponent<CinemachineTargetGroup>().Targets[0].Object);
            // Deactivate hands control back to the gameplay camera.
            exploration.Deactivate();
            Assert.Same(gameplay, brain.ActiveVirtualCamera);
        }
    }
}
