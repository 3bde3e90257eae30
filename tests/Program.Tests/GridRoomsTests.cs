/*
 * These tests drive the grid scene through a signed-in session by moving the avatar's character
 * controller and reading the assistant's freshly built system prompt, whose tags show which
 * location context is active. Open prepares the session and waits for the grid state tag, so every
 * test must call it before Prompt or Walk. The tests cover three hub portals into their rooms and
 * back, the where-am-I label as the avatar moves, and the avatar riding a facility's platform
 * until it teleports or the facility is cleared.
 */
using System;
using System.Linq;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Avatar.Scripts.Platform;
using Program.Scenes;
using Scenes.Grid.Scenes.Process.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>Scenes/Grid: the portal hub's rooms, where-am-I, riding a facility's platform.</summary>
    public class GridRoomsTests : EngineTest
    {
        /// <summary>
        /// Set by Open; Prompt reads it, so Prompt is only usable after Open.
        /// </summary>
        private AssistantController _controller;
        /// <summary>
        /// The avatar's armature. Its parent changes while it rides a platform, which is how the
        /// platform test tells boarding apart.
        /// </summary>
        private Transform _armature;

        /// <summary>A signed-in session with the Checkout grid picked, Scenes/Grid loaded, the avatar standing on the grid.</summary>
        private void Open(bool assistant = true)
        {
            GridSession.Open(new Guid("9c3e1f20-2222-4d6a-b7c8-000000000001"));
            // The warming period is zeroed before any frame runs, so the value is in place from
            // the scene's first updates.
            Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>().WarmingPeriodSeconds = 0;
            // Two frames let the objects created by the scene load start before they are looked
            // up.
            Engine.Run(2);
            _controller = Object.FindFirstObjectByType<AssistantController>();
            _armature = Object.FindAnyObjectByType<AvatarManagerControl>().ThreeDArmature.transform;
            // Waits up to 3000 frames for the grid state tag and shows the prompt if it never
            // appears. The platform test passes false because it never reads the assistant.
            if (assistant) Assert.True(Engine.RunUntil(() => Prompt().Contains("[grid:state]"), 3000), Prompt());
        }

        /// <summary>
        /// Returns "" until the assistant's shell exists, so the Contains checks polled by RunUntil
        /// don't throw early. The prompt is rebuilt on every call, so it always reflects the
        /// current location.
        /// </summary>
        private string Prompt() => _controller.Shell == null ? "" : ((IF.AI.Assistant.Core.Assistant)_controller.Shell.Assistant).BuildSystemPrompt();

        /// <summary>The avatar's character moves to <paramref name="to"/> (its feet).</summary>
        private void Walk(Vector3 to) => _armature.GetComponent<CharacterController>().Move(to - _armature.position);

        /// <summary>
        /// The world position of a scene object found by its hierarchy path, used as a walk target.
        /// </summary>
        private static Vector3 At(string path) => ConsoleInput.Find(path).transform.position;

        /// <summary>
        /// For each room, the avatar starts at the hub point, walks onto the room's portal, is
        /// checked inside the room, then walks onto the exit portal and is checked back in the hub.
        /// </summary>
        [Fact]
        public void EachHubPortalLeadsIntoItsRoom_WhoseLocationTheAssistantIsToldOf_AndItsExitBackToThePortalRoom()
        {
            Open();
            foreach (var (room, key, at) in new[] { ("ResearchRoom", "research-ralvitor", GridScene.ResearchRoomAt), ("SecurityRoom", "security-ralvitor", GridScene.SecurityRoomAt),
                         ("ZenRoom", "zen-ralvitor", GridScene.ZenRoomAt) })
            {
                // Each pass begins at this point, where the portal-room tag appears, so every room
                // is entered from the hub.
                Walk(new Vector3(0f, 0.5f, -2f));
                Assert.True(Engine.RunUntil(() => Prompt().Contains("[grid:portal-room]"), 600), Prompt());
                Walk(At(room + "Portal"));
                Assert.True(Engine.RunUntil(() => Prompt().Contains($"[{key}] ## Current Location: "), 600), room + ": " + Prompt());
                // The avatar must end within 5 units of the room's position as GridScene records
                // it.
                Assert.True(Vector3.Distance(_armature.position, at) < 5f, room + " at " + _armature.position);
                Assert.DoesNotContain("[grid:portal-room]", Prompt());
                // Entering a room must drop both the portal-room context and any process-room
                // context from the prompt.
                Assert.DoesNotContain("[process:room]", Prompt());
                Walk(At(room + "/ExitPortal"));
                // Returning counts only when the portal-room tag is back and the room's own key is
                // gone.
                Assert.True(Engine.RunUntil(() => Prompt().Contains("[grid:portal-room]") && !Prompt().Contains($"[{key}]"), 600), room + ": " + Prompt());
                Assert.True(GridScene.PortalHub.Contains(_armature.position), room + " back at " + _armature.position);
            }
        }

        /// <summary>
        /// The location panel doesn't exist until the toggle is clicked. Its name first reads the
        /// grid's name and then changes as the avatar walks into the portal room. A second click
        /// removes the panel again.
        /// </summary>
        [Fact]
        public void TheWhereAmIToggleShowsTheAssistantsLocation_ThePortalRoomNearTheCorePortals()
        {
            Open();
            var shown = ConsoleInput.Find("Canvas/AssistantControls/WhereAmI/Location");
            Assert.Null(shown);
            Assert.StartsWith("clicked", ConsoleInput.Execute("click Canvas/AssistantControls/WhereAmI"));
            var name = ConsoleInput.Find("Canvas/AssistantControls/WhereAmI/Location/Name").GetComponent<TMP_Text>();
            Assert.True(Engine.RunUntil(() => name.text == "The Grid", 600), name.text);
            Walk(new Vector3(0f, 0.5f, -2f));
            Assert.True(Engine.RunUntil(() => name.text == "Portal Room", 600), name.text);
            ConsoleInput.Execute("click Canvas/AssistantControls/WhereAmI");
            Assert.Null(ConsoleInput.Find("Canvas/AssistantControls/WhereAmI/Location"));
        }

        /// <summary>
        /// The avatar boards the web facility's platform twice. The first ride ends with a teleport
        /// to the graph root. The second ends when the map is cleared, and the avatar must survive
        /// near the graph root.
        /// </summary>
        [Fact]
        public void TheAvatarOnAFacilitysPlatformRidesIt_UntilItTeleportsOrTheFacilityIsRemoved()
        {
            // The assistant isn't needed here, so Open skips waiting for its prompt.
            Open(assistant: false);
            var map = Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>();
            // A single span for service "web" makes the map build the facility keyed
            // "service:web".
            GridSession.Feed(new IF.APM.Dto.Adx.Data.Span
            {
                ServiceName = "web", SpanKind = 2, TraceId = Guid.NewGuid().ToString("N"), SpanId = "0000000000000001", SpanName = "GET /", StatusCode = 1,
                StartTime = DateTime.UtcNow, EndTime = DateTime.UtcNow.AddMilliseconds(5), DurationMs = 5,
                ResourceAttributes = new() { ["service.name"] = "web", ["service.instance.id"] = "web-1", ["host.name"] = "web.example" }, Attributes = new(),
            });
            GameObject web = null;
            // web is filled by the out argument once TryGetFacility succeeds, within 300 frames.
            Assert.True(Engine.RunUntil(() => map.TryGetFacility("service:web", out web), 300));
            var platform = web.GetComponentInChildren<PlatformControl>();
            var home = _armature.parent;
            // Board walks to a point offset by (2, 1, 2) from the platform. It waits until the
            // armature is parented to the platform, then runs 10 more frames before checking that
            // the carriage's Current is that platform.
            void Board()
            {
                Walk(platform.transform.position + new Vector3(2f, 1f, 2f));
                Assert.True(Engine.RunUntil(() => _armature.parent == platform.transform, 300), "rides " + _armature.parent?.name);
                Engine.Run(10);
                Assert.Same(platform, _armature.GetComponent<PassengerCarriageControl>().Current);
            }

            Board();
            // The teleport must detach the avatar: after two frames the carriage no longer holds
            // the platform, and the armature is outside the facility's hierarchy.
            Object.FindAnyObjectByType<AvatarManagerControl>().Teleport(map.GraphRoot.transform);
            Engine.Run(2);
            Assert.NotSame(platform, _armature.GetComponent<PassengerCarriageControl>().Current);
            Assert.False(_armature.IsChildOf(web.transform));

            Board();
            // Destroyed Unity objects compare equal to null, so the wait ends once clearing has
            // destroyed the facility.
            map.BeginClear();
            Assert.True(Engine.RunUntil(() => web == null, 300));
            // The armature must not be destroyed along with the facility it was parented to.
            Assert.True(_armature != null, "the avatar went with the facility");
            Assert.True(Vector3.Distance(_armature.position, map.GraphRoot.transform.position) < 5f, "evacuated to " + _armature.position);
        }
    }
}
