/*
 * Builds the hall scene in one pass: a camera rig, the event system, a canvas and a hall object
 * carrying the location context and its helpers, then the assistant and chat window, the floor,
 * the artifacts area, the developer console and the avatar. Once the avatar exists, the rig is
 * hung on whichever armature becomes active. Every armature variant then gets footsteps and the
 * "artifacts" port, which needs the camera, the artifacts area and the console built before it.
 * The movement-key overlay goes on the canvas last.
 */
using System;
using System.Collections.Generic;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Networking.Scripts;
using IF.Unity.Interpolation.Scripts;
using IF.Unity.UI.Console.Scripts;
using Program.Scenes.Shared;
using Scenes.HallOfSupporters.Scripts;
using Scenes.HallOfSupporters.Scripts.Assistant;
using ToLibrary.Scripts;
using ToLibrary.Scripts.Navigation;
using ToLibrary.UI.ActionMenuOverlay.Scripts;
using ToLibrary.UI.Scripts;
using ToLibrary.VR.Scripts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Program.Scenes
{
    /// <summary>
    /// Scenes/HallOfSupporters (entered from the lobby): the hall's assistant with its tools and the hall's location
    /// and artifact contexts, the chat window, the avatar with its footsteps, the supporter artifacts on their
    /// pedestals, the developer console ("port artifacts"), the start tips, the cursor and the way back to the lobby, on
    /// the hall's floor.
    /// </summary>
    public static class HallOfSupportersScene
    {
        /// <summary>The space the hall's assistant belongs to (the stand-in's Spatial Observatory, the hall's later name).</summary>
        public const string LayoutId = "so";

        /// <summary>
        /// Both points lie on the floor built in Build: its 60 by 60 collider is centred on the
        /// origin, so x and z run from -30 to 30, and Entrance (z = -10) and Artifacts (z = 10) are
        /// 20 units apart.
        /// </summary>
        public static readonly Vector3 Entrance = new Vector3(0f, 0f, -10f), Artifacts = new Vector3(0f, 0f, 10f);

        public static void Build()
        {
            using var wiring = Engine.Deferred();
            // The main camera sits 3 units behind the rig's origin along its local z, so moving
            // the rig moves the view with it.
            var rig = new GameObject("CameraRig", typeof(RelocateOnEnableControl));
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(ViewZoomControl)) { tag = "MainCamera" };
            camera.transform.SetParent(rig.transform, false);
            camera.transform.localPosition = new Vector3(0f, 0f, -3f);
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
            var hall = new GameObject("Hall", typeof(HallOfSupportersLocationContextProvider), typeof(BasicUiInteractionHelperControl),
                typeof(IdleGarbageCollector), typeof(CursorDisplayControl), typeof(StartLogMessageControl), typeof(LayerCollisionControl));
            var entrance = new GameObject("Entrance").transform;
            // With the 1.7 added, the entrance marker stands at (0, 1.7, -10), eye height above
            // the spawn point, and the rig is relocated to it.
            entrance.position = Entrance + new Vector3(0f, 1.7f, 0f);
            rig.GetComponent<RelocateOnEnableControl>().Target = entrance;
            hall.GetComponent<CursorDisplayControl>().CursorImage = new Texture2D(32, 32) { name = "HallCursor" };
            hall.GetComponent<StartLogMessageControl>().Tips = new List<string>
            {
                "Walk with W A S D; hold Shift to run.",
                "Type \"port artifacts\" in the console to go to the supporter artifacts.",
                "Ask Tessa about the hall: \"Who are the supporters featured here?\"",
            };
            // Pairs layer 8, which ArtifactsArea gives each pedestal light, with layer 0, Unity's
            // Default layer, under the note given here.
            var layers = hall.GetComponent<LayerCollisionControl>();
            (layers.Note, layers.Layer1, layers.Layer2) = ("The artifacts' lights do not stop the avatar", ArtifactLayer, 0);
            DialogParts.Button(canvas, "Lobby", "Lobby", hall.GetComponent<BasicUiInteractionHelperControl>().LoadLobby);

            var controller = AssistantBuilder.Build<HallOfSupportersAssistantBootstrapper>(canvas, LayoutId);
            ChatWindowBuilder.Build(canvas, controller);

            // A centre y of -0.5 with a height of 1 puts the top face at y = 0, the height the
            // entrance and artifacts points use.
            var floor = new GameObject("Floor", typeof(BoxCollider)).GetComponent<BoxCollider>();
            (floor.center, floor.size) = (new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
            var artifacts = ArtifactsArea();
            var console = DeveloperConsoleBuilder.Build(canvas);
            // FindFirstObjectByType returns null when no such object is in the scene, so the two
            // lookups below need an AvatarHierarchyProvider and an ArmatureProviderControl to
            // exist once the avatar is built here.
            AvatarBuilder.Build(Entrance, Quaternion.identity);
            // The camera rig rides on the spawned avatar at eye height, so a port's transition flies to where it lands.
            Object.FindFirstObjectByType<AvatarHierarchyProvider>().ActiveArmature.Subscribe(armature =>
            {
                // A null armature leaves the rig where it last was instead of reparenting it.
                if (armature == null) return;
                rig.transform.SetParent(armature.transform, false);
                // entrance.position - Entrance is (0, 1.7, 0), so the rig sits 1.7 units above the
                // armature's origin, the same eye height as the entrance marker.
                rig.transform.localPosition = entrance.position - Entrance;
            });
            AvatarBuilder.Picking(canvas);
            // Each variant gets its own footsteps and port components, so whichever armature is
            // active carries them.
            foreach (var armature in Object.FindFirstObjectByType<ArmatureProviderControl>().ArmatureVariants)
            {
                Footsteps(armature);
                Port(armature, camera.GetComponent<Camera>(), artifacts, console);
            }
            Overlay(canvas);
        }

        private const int ArtifactLayer = 8;

        /// <summary>The supporter artifacts: the artifact context, and pedestals whose artifacts turn while nobody
        /// moves under their pulsing lights.</summary>
        private static Transform ArtifactsArea()
        {
            var area = new GameObject("Artifacts", typeof(SupporterArtifactTopicContextProvider)).transform;
            area.position = Artifacts;
            // i runs from 0 to 2, giving Pedestal1 to Pedestal3 at local x = -4, 0 and 4, centred
            // on the area.
            for (var i = 0; i < 3; i++)
            {
                var pedestal = new GameObject("Pedestal" + (i + 1), typeof(BoxCollider)).transform;
                pedestal.SetParent(area, false);
                pedestal.localPosition = new Vector3((i - 1) * 4f, 0f, 0f);
                new GameObject("Artifact", typeof(IdleRotationControl)).transform.SetParent(pedestal, false);
                var light = new GameObject("Light", typeof(Light), typeof(LightOscillatationControl)) { layer = ArtifactLayer };
                light.transform.SetParent(pedestal, false);
                light.GetComponent<LightOscillatationControl>().Continuous = true;
            }
            return area;
        }

        private static void Footsteps(GameObject armature)
        {
            var steps = armature.AddComponent<MovementSoundContreller>();
            // AudioClip.Create takes the length in samples, here one channel at 44100 Hz: walk has
            // 22050 samples, half a second, and run has 11025, a quarter second.
            steps.walk = AudioClip.Create("Walk", 22050, 1, 44100, false);
            steps.run = AudioClip.Create("Run", 11025, 1, 44100, false);
        }

        /// <summary>"port artifacts": the avatar goes to the artifacts while a transition camera flies the view over.</summary>
        private static void Port(GameObject armature, Camera camera, Transform artifacts, ConsoleApplicationControl console)
        {
            // GameObject.Find returns a true null when no active object has that name, so ?? works
            // here: the first armature variant creates the transition camera, and later variants
            // find and share it.
            var transition = GameObject.Find("TransitionCamera") ?? new GameObject("TransitionCamera", typeof(Camera), typeof(TransitionCameraControl));
            // The transition Camera starts disabled so the main camera renders until a port runs;
            // the control is told to disable it again on arrival.
            transition.GetComponent<Camera>().enabled = false;
            transition.GetComponent<TransitionCameraControl>().DisableCameraWhenAtTarget = true;
            var port = armature.AddComponent<WorldToTargetTeleporterControl>();
            port.DefaultCamera = camera;
            port.TransitionCamera = transition.GetComponent<TransitionCameraControl>();
            port.CommandName = "artifacts";
            port.CommandDescription = "Ports to the supporter artifacts";
            port.Target = artifacts.gameObject;
            port.ConsoleApplication = console;
            using (Engine.Assets())
                port.Teleporter = new GameObject("Teleporter", typeof(SelfDestroyScript));
        }

        /// <summary>The movement keys shown as a row of buttons.</summary>
        private static void Overlay(Transform canvas)
        {
            // Actions lists the four movement keys as chars; ButtonContainer and the Button
            // template, with its Text child, are what the overlay is given to build its row from.
            var overlay = DialogParts.Child(canvas, "ActionOverlay", typeof(ActionOverlayControl)).GetComponent<ActionOverlayControl>();
            overlay.ButtonContainer = DialogParts.Child(overlay.transform, "Buttons");
            overlay.Actions = new List<char> { 'w', 'a', 's', 'd' };
            using (Engine.Assets())
            {
                // The template is created with a null parent, so it stays outside the canvas.
                var button = DialogParts.Child(null, "ActionButton", typeof(Image), typeof(Button));
                DialogParts.Child(button.transform, "Text", typeof(Text));
                overlay.Button = button;
            }
        }
    }
}
