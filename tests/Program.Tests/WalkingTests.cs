using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Avatar.Scripts;
using JohnStairs.RCC.Character.Motor;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.RalviTor;
using Scenes.Grid.Scenes.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>Walking with W/A/S/D, standing on a facility, the Hall's camera after a port, game time from the start.</summary>
    public class WalkingTests : SceneTest
    {
        /// <summary>
        /// The id handed to GridSession.Open, so every test opens the same session.
        /// </summary>
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");

        /// <summary>
        /// The avatar's position is read from the armature of the first AvatarManagerControl found.
        /// </summary>
        private static Transform Avatar => Object.FindAnyObjectByType<AvatarManagerControl>().ThreeDArmature.transform;

        private static bool Landed() => Avatar.GetComponent<RPGMotorMMO>().IsGrounded();

        /// <summary>Holds the key down over frames until <paramref name="done"/> holds.</summary>
        private static bool Walk(string key, Func<bool> done)
        {
            var held = Keyboard.current.FindKey(key);
            held.Press();
            // The finally block releases the key even when the wait fails, so the next walk does
            // not start with a key still held.
            try { return Engine.RunUntil(done, 1200); }
            finally { held.Release(); }
        }

        /// <summary>The Grid with one trace fed (web calls orders); returns the trace id.</summary>
        private static string Grid()
        {
            GridSession.Open(Checkout);
            var trace = Guid.NewGuid().ToString("N");
            // Both spans share the trace id, and the orders span names the web span as its parent,
            // which makes web the caller of orders.
            Span S(string service, string id, string parent) => new Span
            {
                ServiceName = service, SpanKind = 2, TraceId = trace, SpanId = id, ParentSpanId = parent, SpanName = "GET /" + service, StatusCode = 1,
                StartTime = DateTime.UtcNow, EndTime = DateTime.UtcNow.AddMilliseconds(40), DurationMs = 40,
                ResourceAttributes = new Dictionary<string, object> { ["service.name"] = service, ["service.instance.id"] = service + "-1" },
                Attributes = new Dictionary<string, object>(), Events = new List<SpanEvent>()
            };
            Engine.Run(2);
            GridSession.Feed(S("web", "00000000000000a1", ""), S("orders", "00000000000000a2", "00000000000000a1"));
            // Waiting until the avatar is grounded keeps later walks from starting in mid-air.
            Assert.True(Engine.RunUntil(Landed, 600));
            return trace;
        }

        [Fact]
        public void WASD_WalkTheAvatarOntoTheCoreIntoThePortalHub_AndOutOfTheDiagnosticsRoomThroughItsExit()
        {
            var trace = Grid();
            var portalRoom = Object.FindAnyObjectByType<PortalHubLocationContextProvider>();
            var start = Avatar.position;
            Assert.True(Walk("w", () => portalRoom.enabled), $"{Avatar.position}");
            Assert.True(Engine.RunUntil(Landed, 60));
            // The avatar moved more than 3 units forward and stands at height 0.5, checked to two
            // decimal places.
            Assert.True(Avatar.position.z > start.z + 3f);
            Assert.Equal(0.5f, Avatar.position.y, 2);
            // The companion settles close behind the avatar; it does not stop it walking back out.
            var frames = 0;
            Walk("w", () => ++frames > 30);
            // Thirty more frames of walking, then 240 idle frames, let the companion settle behind
            // the avatar before the walk back.
            Engine.Run(240);
            Assert.True(Walk("s", () => Avatar.position.z < start.z), $"{Avatar.position}");
            Assert.False(portalRoom.enabled);
            Assert.True(Walk("w", () => portalRoom.enabled), $"{Avatar.position}");

            var room = Object.FindAnyObjectByType<DiagnosticsRalviTorControl>();
            // Entering the trace places the avatar at the room's entry exit plane, which the next
            // line waits for.
            Assert.True(room.TryEnterTrace(trace, null));
            Assert.True(Engine.RunUntil(() => Vector3.Distance(Avatar.position, room.entryTransition.exitPlane.position) < 1f && Landed(), 600), $"{Avatar.position}");
            Assert.True(Walk("a", () => Vector3.Distance(Avatar.position, room.transform.position) > 200f), $"{Avatar.position}");
        }

        [Fact]
        public void StandingOnAFacilityMarksItOccupiedAndSetsItsServiceContext_LeavingClearsBoth()
        {
            Grid();
            var map = Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>();
            GameObject node = null;
            // The facility is looked up by the key "service:orders", which comes from the service
            // name in the fed span.
            Assert.True(Engine.RunUntil(() => map.TryGetFacility("service:orders", out node), 600));
            var facility = node.GetComponent<GenericFacilityControl>();
            var service = node.GetComponent<ServiceDataContextProvider>();
            Engine.Run(10);
            var away = Avatar.position;
            // Teleporting onto the entry target must switch on both occupancy and the service
            // context, and moving away must clear both.
            Avatar.position = facility.EntryTeleportTarget.position;
            Assert.True(Engine.RunUntil(() => facility.IsOccupied && service.enabled, 300));
            Avatar.position = away;
            Assert.True(Engine.RunUntil(() => !facility.IsOccupied && !service.enabled, 300));
        }

        [Fact]
        public void InTheHallTheCameraFollowsTheAvatarToTheArtifacts_AndComesBackOnThere()
        {
            Engine.LoadFirstScene("Scenes/HallOfSupporters");
            Engine.Run(5);
            Assert.StartsWith("typed", ConsoleInput.Execute("type DeveloperConsole/Command port artifacts"));
            var main = GameObject.Find("Main Camera").GetComponent<Camera>();
            Engine.Run(2);
            // The main camera is off right after the port and must come back within the wait,
            // close to the avatar.
            Assert.False(main.enabled);
            Assert.True(Engine.RunUntil(() => main.enabled, 3000));
            Assert.True(Vector3.Distance(main.transform.position, Avatar.position) < 5f);
            Assert.StartsWith("tapped", ConsoleInput.Execute("tap Artifacts/Pedestal2"));
        }

        private sealed class SlowFrames : MonoBehaviour
        {
            /// <summary>
            /// Each frame sleeps 40 ms, so ten frames take at least about 0.4 s of real time.
            /// </summary>
            private void Update() => Thread.Sleep(40);
        }

        [Fact]
        public void FromTheStartGameTimeAdvancesByTheRealTimeEachFrameTook()
        {
            Engine.RegisterScene("Scenes/SlowFrames", () => new GameObject("Slow", typeof(SlowFrames)));
            var clock = Stopwatch.StartNew();
            // An exit code of 0 from Start.Main means the ten-frame run finished normally.
            Assert.Equal(0, Start.Main(new[] { "--scene", "Scenes/SlowFrames", "--frames", "10" }));
            // The lower bound of 0.3 s sits below the roughly 0.4 s the sleeps add up to, and the
            // upper bound is the wall-clock time of the whole run, which game time cannot exceed
            // if it grows by each frame's real duration.
            Assert.InRange(Time.time, 0.3f, (float)clock.Elapsed.TotalSeconds);
        }
    }
}
