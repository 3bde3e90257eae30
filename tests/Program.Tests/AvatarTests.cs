/*
 * These tests exercise avatar behaviour in a scene stepped frame by frame with `Engine.Run`. Each
 * test builds a floor, spawns the avatar through `Spawn`, and adds boxes that act as ledges,
 * water, platforms or pickable objects. Teleporting, ground settling, platform riding, picking,
 * ambient sound placement and the XR body are then checked through positions, parents and
 * component states. Engine log messages are collected into `_log` so diagnostic lines such as
 * "[Arrival]" and "[Fall]" can be asserted.
 */
using System.Collections.Generic;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Avatar.Scripts.Interaction;
using IF.Unity.Avatar.Scripts.Platform;
using IF.Unity.Avatar.Scripts.Sound;
using IF.Unity.Networking.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Spatial.Scripts;
using IF.Unity.UI.Input.Scripts;
using JohnStairs.RCC.Character.Cam;
using JohnStairs.RCC.Character.Motor;
using Program.Scenes.Shared;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests
{
    public class AvatarTests : EngineTest
    {
        private readonly List<string> _log = new List<string>();

        /// <summary>
        /// Every log message is recorded for the test's lifetime; the matching unsubscribe in
        /// `Dispose` keeps later tests from writing into this list.
        /// </summary>
        public AvatarTests() { Application.logMessageReceived += Capture; }

        public override void Dispose()
        {
            Application.logMessageReceived -= Capture;
            // `ArrivalLog.Enabled` is static, so it is reset here to keep arrival logging from
            // carrying into the next test.
            ArrivalLog.Enabled = false;
            base.Dispose();
        }

        private void Capture(string message, string stack, LogType type) => _log.Add(message);

        private static GameObject Box(string name, Vector3 center, Vector3 size, bool trigger = false)
        {
            // The collider is added with the object, so a box's center and size are in local space
            // around the object's position, which starts at the origin.
            var go = new GameObject(name, typeof(BoxCollider));
            go.GetComponent<BoxCollider>().center = center;
            go.GetComponent<BoxCollider>().size = size;
            go.GetComponent<BoxCollider>().isTrigger = trigger;
            return go;
        }

        /// <summary>A floor, and the avatar spawned on it by the spawner; returns the armature.</summary>
        private static ThreeDArmatureControl Spawn(Vector3 at)
        {
            // The floor is 1 unit thick centred at y -0.5, so its top surface is at y 0.
            Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(100, 1, 100));
            AvatarBuilder.Build(at, Quaternion.identity);
            // Two frames are run so the spawned avatar is in place before the armature is looked
            // up.
            Engine.Run(2);
            return Object.FindFirstObjectByType<ThreeDArmatureControl>();
        }

        [Fact]
        public void SpawnerPlacesTheProvidersVariantAndAppliesTheArrivalDiagnosticsPreference()
        {
            var preferences = Make<PreferencesManagerControl>();
            Engine.Run(1);
            // The preference is set before spawning, so the new armature must pick it up at spawn.
            preferences.Value.ArrivalDiagnostics = true;
            var armature = Spawn(new Vector3(1, 0, 1));
            Assert.Equal("ThreeD_Capsule(Clone)", armature.name);
            Assert.Equal("ThreeD", armature.transform.parent.name);
            Assert.True(armature.ArrivalDiagnosticsEnabled);
            Assert.Same(armature.gameObject, Object.FindFirstObjectByType<AvatarHierarchyProvider>().ActiveArmature.Value);

            var spawner = Object.FindFirstObjectByType<PlayerSpawner>();
            // Disabling and re-enabling the spawner must not spawn a second avatar manager.
            spawner.enabled = false;
            spawner.enabled = true;
            Engine.Run(1);
            Assert.Single(Object.FindObjectsByType<AvatarManagerControl>(FindObjectsSortMode.None));
        }

        [Fact]
        public void TeleportProbesTheGroundDropsOntoItAndReportsTheSettledArrival()
        {
            var armature = Spawn(Vector3.zero);
            armature.ArrivalDiagnosticsEnabled = true;
            // The ledge is centred at y 1.5 and is 1 unit tall, so its top is at y 2; the target
            // hovers half a unit above it.
            var ledge = Box("Ledge", new Vector3(20, 1.5f, 0), new Vector3(4, 1, 4));
            var target = new GameObject("Target").transform;
            target.position = new Vector3(20, 2.5f, 0);
            var teleported = 0;
            var manager = Object.FindFirstObjectByType<AvatarManagerControl>();
            manager.OnTeleported.AddListener(() => teleported++);

            manager.Teleport(target);

            Assert.Equal(1, teleported);
            // Right after the teleport the armature sits `ArrivalDrop` plus 0.08 above the ledge
            // top (2), before falling onto it.
            Assert.Equal(2f + armature.ArrivalDrop + 0.08f, armature.transform.position.y, 3);
            Assert.Contains(_log, l => l.StartsWith("[Arrival] ThreeD_Capsule(Clone) ground=2.00") && l.Contains("support=Ledge"));
            // Up to 300 frames are allowed for the armature to settle; it must end on the ledge at
            // y 2, anchored to the ledge's transform.
            Assert.True(Engine.RunUntil(() => _log.Exists(l => l.Contains("SETTLED after")), 300));
            Assert.Equal(2f, armature.transform.position.y, 2);
            Assert.True(manager.TryGetAvatarPose(out _, out _, out var anchor));
            Assert.Same(ledge.transform, anchor);
        }

        [Fact]
        public void TeleportIntoWaterKeepsTheExactHeightAndAnArrivalCutsAFallShort()
        {
            var armature = Spawn(Vector3.zero);
            armature.ArrivalDiagnosticsEnabled = true;
            // The pool is a 10-unit trigger cube centred at (0, 5, 30), so it spans y 0 to 10 and
            // the teleport target at y 3 lies inside it.
            var pool = Box("Pool", new Vector3(0, 5, 30), new Vector3(10, 10, 10), trigger: true);
            pool.AddComponent<JohnStairs.RCC.Water>();
            armature.GetComponent<RPGMotorMMO>().enabled = false;
            // With the motor off, the armature is moved to 3 m below its spawn height, which the
            // fall diagnostics report as a 3.00 m fall that the teleport then interrupts.
            armature.transform.position = new Vector3(0, -3, 0);
            Engine.Run(30);
            armature.Teleport(new Vector3(0, 3, 30), Quaternion.identity, null, null);
            // In water, the teleport keeps the requested height exactly instead of dropping to
            // ground.
            Assert.Equal(3f, armature.transform.position.y, 3);
            Assert.Contains(_log, l => l.StartsWith("[Fall]") && l.Contains("FELL 3.00m") && l.Contains("INTERRUPTED BY A TELEPORT"));
        }

        [Fact]
        public void InertArmatureDisablesItsControlsAndItsDiagnostics()
        {
            var armature = Spawn(Vector3.zero);
            armature.ArrivalDiagnosticsEnabled = true;
            // Going inert disables the camera and motor, the player's interactivity and the
            // arrival diagnostics; turning interactivity back on restores all of them, including
            // diagnostics that were on before.
            armature.SetInteractive(false);
            Assert.False(armature.GetComponent<RPGCamera>().enabled || armature.GetComponent<RPGMotorMMO>().enabled);
            Assert.False(armature.GetComponent<AvatarPlayer>().IsInteractive);
            Assert.False(armature.ArrivalDiagnosticsEnabled);
            armature.SetInteractive(true);
            Assert.True(armature.GetComponent<RPGViewFrustum>().enabled && armature.GetComponent<AvatarPlayer>().IsInteractive);
            Assert.True(armature.ArrivalDiagnosticsEnabled);
        }

        [Fact]
        public void PlatformBoardsCarriesReleasesOnExitAndTheTeleportSevers()
        {
            var armature = Spawn(new Vector3(30, 0, 0));
            var home = armature.transform.parent;
            // The deck's top is at y 0, and its trigger spans y 0 to 2 over the same 6×6
            // footprint, so standing at the origin puts the armature on the deck inside the
            // trigger.
            var deck = Box("Deck", new Vector3(0, -0.5f, 0), new Vector3(6, 1, 6));
            deck.AddComponent<Rigidbody>();
            var trigger = deck.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(0, 1, 0);
            trigger.size = new Vector3(6, 2, 6);
            var platform = deck.AddComponent<PlatformControl>();
            platform.RigidBody = deck.GetComponent<Rigidbody>();
            Engine.Run(1);

            armature.transform.position = Vector3.zero;
            Engine.Run(1);
            Assert.Same(deck.transform, armature.transform.parent);
            // While carrying a passenger, the platform's rigidbody is fully frozen.
            Assert.Equal(RigidbodyConstraints.FreezeAll, platform.RigidBody.constraints);
            deck.transform.position += new Vector3(0, 0, 2);
            // The armature is parented to the deck, so moving the deck by 2 on z moves the
            // armature with it.
            Assert.Equal(new Vector3(0, 0, 2), armature.transform.position);

            // Leaving the trigger returns the armature to its original parent and unfreezes the
            // rigidbody.
            armature.transform.position = new Vector3(30, 0, 0);
            Engine.Run(1);
            Assert.Same(home, armature.transform.parent);
            Assert.Equal(RigidbodyConstraints.None, platform.RigidBody.constraints);

            armature.transform.position = new Vector3(0, 0, 2);
            Engine.Run(1);
            // A teleport away from the deck ends the carriage immediately, with no frame run,
            // leaving no current platform.
            armature.Teleport(new Vector3(30, 0, 0), Quaternion.identity, null, null);
            Assert.Same(home, armature.transform.parent);
            Assert.Null(armature.GetComponent<PassengerCarriageControl>().Current);
        }

        [Theory]
        [InlineData(0f, true)]     // on the deck, which is centred 2m off the platform's origin
        [InlineData(-1.5f, false)] // in the trigger, but below the deck
        public void WalkingPassengerBoardsOnlyOverTheDeckFootprint(float y, bool boards)
        {
            var armature = Spawn(new Vector3(30, 0, 0));
            armature.GetComponent<RPGMotorMMO>().GroundAffectsJumping = true;
            var deck = new GameObject("Deck", typeof(Rigidbody), typeof(PlatformControl));
            // The trigger spans x 1 to 3 and y 0 to 2.
            var trigger = deck.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(2, 1, 0);
            trigger.size = new Vector3(2, 2, 2);
            Engine.Run(1);
            // A small controller radius keeps the armature's footprint close to the point it is
            // placed at.
            armature.GetComponent<CharacterController>().radius = 0.1f;
            armature.transform.position = new Vector3(2, y, 0);
            Engine.Run(1);
            Assert.Equal(boards, armature.transform.parent == deck.transform);
        }

        [Fact]
        public void PickingHoversAndTapsTheNearestInteractableAndTheReticleFollowsTheGamepad()
        {
            // The camera looks down +z from z -10, so a ray through the screen centre passes the
            // cube at z 0 and then the wall at z 5, and the hits are listed nearest first.
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            camera.transform.position = new Vector3(0, 1, -10);
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var link = AvatarBuilder.Picking(canvas.transform);
            var cube = Box("Cube", Vector3.zero, Vector3.one);
            cube.transform.position = new Vector3(0, 1, 0);
            var control = cube.AddComponent<InteractableControl>();
            var seen = new List<string>();
            control.ActionsOnHover.Add(Event(() => seen.Add("hover")));
            control.ActionsOnTap.Add(Event(() => seen.Add("tap")));
            Box("Wall", Vector3.zero, new Vector3(5, 5, 0.1f)).transform.position = new Vector3(0, 1, 5);
            Mouse.current.position.Set(new Vector2(Screen.width / 2f, Screen.height / 2f));
            Engine.Run(2);
            Assert.Equal(new[] { "Cube", "Wall" }, System.Linq.Enumerable.Select(link.LastHits, h => h.collider.name));
            System.Action press = null;
            // The handler removes itself before pressing, so the button goes down just before
            // exactly one frame.
            press = () => { Engine.BeforeFrame -= press; Mouse.current.leftButton.Press(); };
            Engine.BeforeFrame += press;
            Engine.Run(1);
            Mouse.current.leftButton.Release();
            Assert.Equal(new[] { "hover", "tap" }, seen);

            // The reticle stays hidden while the mouse is used and appears, blue, once a gamepad
            // button is pressed.
            var reticle = canvas.GetComponentInChildren<Image>();
            Assert.False(reticle.enabled);
            var gamepad = InputSystem.AddDevice<Gamepad>();
            try
            {
                gamepad.buttonSouth.Press();
                Engine.Run(1);
                Assert.True(reticle.enabled);
                Assert.Equal(Color.blue, reticle.color);
            }
            finally { InputSystem.RemoveDevice(gamepad); }
        }

        private static UnityEvent Event(UnityAction action)
        {
            var e = new UnityEvent();
            e.AddListener(action);
            return e;
        }

        [Fact]
        public void AmbientSoundStaysInItsAreaNearestTheListener()
        {
            Spawn(new Vector3(10, 0, 0));
            // The area spans -2 to 2 on each axis. With the listener at x 10, the nearest point in
            // the area moves x to the face at 2 and keeps y 1.7, which already lies inside the
            // box.
            var area = Box("Area", Vector3.zero, new Vector3(4, 4, 4), trigger: true);
            var sound = Make<AmbientSoundControl>();
            sound.Area = area.GetComponent<BoxCollider>();
            Engine.Run(2);
            Assert.Equal(new Vector3(2, 1.7f, 0), sound.transform.position);
        }

        [Fact]
        public void XrArmatureTeleportMovesTheAutoHandPlayerBody()
        {
            var body = Make<Autohand.AutoHandPlayer>();
            var xr = Make<XrArmatureControl>();
            Engine.Run(1);
            // An XR armature teleport moves the AutoHand player body to the requested position.
            xr.Teleport(new Vector3(3, 4, 5), Quaternion.Euler(0, 90, 0), null, null);
            Assert.Equal(new Vector3(3, 4, 5), body.transform.position);
        }
    }
}
