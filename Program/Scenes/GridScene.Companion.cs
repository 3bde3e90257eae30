using System;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Camera.Scripts;
using IF.Unity.Chat.Scripts;
using IF.Unity.Companion.Scripts;
using IF.Unity.UI.Input.Scripts;
using Program.Scenes.Shared;
using Scenes.Grid.Scenes.Process.Scripts.Companion;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Program.Scenes
{
    public static partial class GridScene
    {
        /// <summary>Where the avatar enters the grid, and where the companion first hovers.</summary>
        public static readonly Vector3 AvatarSpawn = new Vector3(0f, 0f, -12f), CompanionStart = new Vector3(4f, 2f, -12f);

        /// <summary>The ground the avatar stands on, the avatar (carrying the console sensor) with pointer picking, the companion (its menu asks the
        /// scene's assistant), and the idle exploration that sends the companion on a tour of the live facilities.</summary>
        static partial void BuildAvatar(Parts grid)
        {
            var ground = new GameObject("Ground", typeof(BoxCollider)).GetComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(1000f, 1f, 1000f);
            AvatarBuilder.Build(AvatarSpawn, Quaternion.identity);
            // The armature spawns when the scene wakes; the console sensor rides on whichever one is active.
            Object.FindFirstObjectByType<AvatarHierarchyProvider>().ActiveArmature
                .Subscribe(armature => { if (armature != null) grid.Console.transform.SetParent(armature.transform, false); });
        }

        static partial void BuildCompanion(Parts grid)
        {
            AvatarBuilder.Picking(grid.Canvas.transform);
            var pois = new GameObject("CompanionPointsOfInterest", typeof(LiveFacilityPointOfInterestProvider)).GetComponent<LiveFacilityPointOfInterestProvider>();
            var companion = CompanionBuilder.Build(CompanionStart, Object.FindFirstObjectByType<AssistantController>(),
                Object.FindFirstObjectByType<ChatSurfaceLauncher>(), pois);
            Exploration(grid, companion, pois);
        }

        /// <summary>The long-idle watch, the always-on pin (a toggle on the canvas), the follow and scenic cameras,
        /// and the mode that joins them to the companion's autopilot.</summary>
        private static void Exploration(Parts grid, CompanionController companion, LiveFacilityPointOfInterestProvider pois)
        {
            using var wiring = Engine.Deferred();
            var idle = new GameObject("ExplorationIdle", typeof(ExplorationIdleControl)).GetComponent<ExplorationIdleControl>();
            var activity = new InputActionMap("Exploration").AddAction("Activity", InputActionType.Button, "<Mouse>/leftButton");
            foreach (var key in new[] { "w", "a", "s", "d", "space" })
            {
                activity.AddBinding("<Keyboard>/" + key);
            }

            idle.Actions.Add(InputActionReference.Create(activity));

            var toggle = DialogParts.Child(grid.Canvas.transform, "CompanionAutopilot", typeof(Toggle)).GetComponent<Toggle>();
            DialogParts.Label(toggle.transform, "Label", "Companion tour");
            var pin = new GameObject("CompanionAutopilotPin", typeof(CompanionAutopilotManagerControl)).GetComponent<CompanionAutopilotManagerControl>();
            CompanionBuilder.Wire(pin, "_toggle", toggle);

            var cameras = new GameObject("ExplorationCameras", typeof(ExplorationCameraControl)).GetComponent<ExplorationCameraControl>();
            var follow = new GameObject("CompanionFollowCamera", typeof(CinemachineCamera)).GetComponent<CinemachineCamera>();
            follow.transform.SetParent(companion.transform, false);
            follow.transform.localPosition = new Vector3(0f, 1.5f, -5f);
            follow.Follow = follow.LookAt = companion.transform;
            var scenic = new GameObject("ScenicCamera", typeof(CinemachineCamera)).GetComponent<CinemachineCamera>();
            scenic.transform.SetPositionAndRotation(new Vector3(0f, 60f, -60f), Quaternion.Euler(45f, 0f, 0f));
            scenic.LookAt = grid.Root.transform;
            CompanionBuilder.Wire(cameras, "_followCam", follow);
            CompanionBuilder.Wire(cameras, "_scenicCam", scenic);

            var mode = new GameObject("IdleExploration", typeof(IdleExplorationModeControl)).GetComponent<IdleExplorationModeControl>();
            CompanionBuilder.Wire(mode, "_idle", idle);
            CompanionBuilder.Wire(mode, "_toggle", pin);
            CompanionBuilder.Wire(mode, "_autopilot", companion.GetComponent<CompanionAutopilotControl>());
            CompanionBuilder.Wire(mode, "_camera", cameras);
            CompanionBuilder.Wire(mode, "_providerBehaviour", pois);
        }
    }
}
