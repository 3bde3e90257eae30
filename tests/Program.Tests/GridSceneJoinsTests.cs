/*
 * These tests check that parts of the grid scene can be reached by a user. They cover the hover
 * tooltip and its F6 copy, the P key's pause and resume with the playhead clock, the two screen
 * rings turned by shifted comma and period, the status label, table headers, and the simulate-data
 * preference. Each test opens the scene through GridSession, feeds spans built by S, and polls
 * with Engine.RunUntil until the scene has reacted. Node returns null until the map has built a
 * facility for the service, so it doubles as a wait condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Interpolation.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using IF.Unity.UI.ScreenRing.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using IF.Unity.UI.Tooltip.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using Scenes.Grid.Scripts.Table;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>Parts of Scenes/Grid that are built and must be joined for a user to reach them: tooltips, play/pause and the
    /// clock, the screen rings, the status label, the tables' headers and the preferences the receiver reads.</summary>
    public class GridSceneJoinsTests : EngineTest
    {
        /// <summary>
        /// The grid id every test opens, including the preferences test that calls GridSession
        /// directly.
        /// </summary>
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        /// <summary>
        /// Set by Open; Node reads it, so Open must run first.
        /// </summary>
        private ServiceDiagnosticsManagerControl _map;

        private void Open()
        {
            GridSession.Open(Checkout);
            _map = Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>();
            _map.WarmingPeriodSeconds = 0f;
            Engine.Run(2);
        }

        /// <summary>
        /// Each call makes a processed span with a new trace id, a 16-character span id taken from
        /// a new GUID's hex digits, an empty parent and a 40 ms duration ending now. The resource
        /// attributes name the service, an instance "&lt;service&gt;-1" and a host
        /// "&lt;service&gt;.example".
        /// </summary>
        private static Span S(string service, string name) => new Span
        {
            ServiceName = service, SpanKind = 2, TraceId = Guid.NewGuid().ToString("N"), SpanId = Guid.NewGuid().ToString("N")[..16], ParentSpanId = "",
            SpanName = name, StatusCode = 1, StartTime = DateTime.UtcNow.AddMilliseconds(-40), EndTime = DateTime.UtcNow, DurationMs = 40,
            Stage = OperationStage.Processed, Events = new List<SpanEvent>(),
            ResourceAttributes = new Dictionary<string, object> { ["service.name"] = service, ["service.instance.id"] = service + "-1", ["host.name"] = service + ".example" },
            Attributes = new Dictionary<string, object>()
        };

        private GameObject Node(string service) => _map.TryGetFacility("service:" + service, out var node) ? node : null;

        [Fact]
        public void HoveringAFacility_ShowsItsTooltip_WithTheServiceVersions_AndF6CopiesIt()
        {
            Open();
            GridSession.Feed(S("web", "GET /"));
            Assert.True(Engine.RunUntil(() => Node("web") != null, 300));
            // Hovering must activate the detailed tooltip at once. The version text may take up to
            // 600 frames to arrive.
            var tips = Object.FindAnyObjectByType<MouseToolTipManagerControl>();

            // The pointer's picking hovers the facility, as it does for the mouse over it.
            Node("web").GetComponent<GenericFacilityControl>().FireHover();
            Assert.True(tips.DetailedMouseToolTip.gameObject.activeSelf);
            Assert.True(Engine.RunUntil(() => tips.DetailedMouseToolTip.Tooltip.Contains("2.4.1"), 600), tips.DetailedMouseToolTip.Tooltip);
            // F6 copies it, as the tooltip says.
            ConsoleInput.Execute("key f6");
            Assert.Contains("2.4.1", GUIUtility.systemCopyBuffer);
        }

        [Fact]
        public void KeyP_PausesAndResumesTheFallingBlocks_AndTheClockLabelShowsTheTime()
        {
            Open();
            GridSession.Feed(S("web", "GET /"));
            TraceBlockControl block = null;
            // block is assigned inside the predicate, so it holds the first TraceBlockControl
            // found once spans have made one.
            Assert.True(Engine.RunUntil(() => (block = Object.FindAnyObjectByType<TraceBlockControl>()) != null, 300));
            var player = Object.FindAnyObjectByType<PlayerControlsControl>();
            var p = Keyboard.current.FindKey("p");

            // The console's key command leaves p held, so it is released before the next press so
            // that press toggles again. Three frames then let the pause reach the blocks' physics
            // and the play button.
            ConsoleInput.Execute("key p");
            p.Release();
            Engine.Run(3);
            Assert.False(player.IsPlaying);
            // While paused, the falling block's Rigidbody is kinematic and the Play button becomes
            // clickable. Resuming turns the Rigidbody back to dynamic.
            Assert.True(block.GetComponent<Rigidbody>().isKinematic);
            Assert.True(ConsoleInput.Find("Canvas/Play").GetComponent<UnityEngine.UI.Button>().interactable);

            ConsoleInput.Execute("key p");
            p.Release();
            Engine.Run(3);
            Assert.True(player.IsPlaying);
            Assert.False(block.GetComponent<Rigidbody>().isKinematic);

            var clock = ConsoleInput.Find("Timeline/Playhead/Clock").GetComponent<TMP_Text>().text;
            // The clock text must parse as a time of day between 30 seconds before and 1 second
            // after the local time now.
            Assert.InRange(DateTime.Parse(clock).TimeOfDay, DateTime.Now.TimeOfDay - TimeSpan.FromSeconds(30), DateTime.Now.TimeOfDay + TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void TheFilterAndChartRings_TurnOnShiftCommaAndShiftPeriod()
        {
            Open();
            // Exactly two screen rings are expected, each turned through its
            // InterpolatedRotationControl.
            var rings = Object.FindObjectsByType<ScreenRingControl>(FindObjectsSortMode.None).Select(r => r.GetComponent<InterpolatedRotationControl>()).ToList();
            Assert.Equal(2, rings.Count);

            // Shift stays held by the key command, so the period and comma presses below are
            // shifted presses. Period sets both targets to -45, and two commas take them to 45.
            ConsoleInput.Execute("key leftShift");
            ConsoleInput.Execute("key period");
            Assert.All(rings, r => Assert.Equal(-45f, r.TargetYRotation));
            ConsoleInput.Execute("key comma");
            ConsoleInput.Execute("key comma");
            Assert.All(rings, r => Assert.Equal(45f, r.TargetYRotation));
            // Releases the Shift held since the first key command.
            Keyboard.current.FindKey("leftShift").Release();
        }

        [Fact]
        public void TheStatusLabel_ShowsTheReceiverConnecting()
        {
            Open();
            // The Connecting child appears within 300 frames, and no Disconnected child exists
            // alongside it.
            Assert.True(Engine.RunUntil(() => ConsoleInput.Find("Canvas/Status/Connecting") != null, 300));
            Assert.Null(ConsoleInput.Find("Canvas/Status/Disconnected"));
        }

        [Fact]
        public void Tables_HaveAHeaderPerCell_AndOneHeaderRowOnEachFacilityCard()
        {
            Open();
            GridSession.Feed(S("web", "GET /"));
            var machines = ConsoleInput.Find("Screens/Machines").GetComponent<MachineTableDataProvider>();
            Assert.True(Engine.RunUntil(() => machines.Rows.Count > 0 && Node("web") != null, 300));
            Engine.Run(2);
            // The machines table needs one column per cell of its first row, and its header's
            // first cell is named "Environment".
            Assert.Equal(machines.Rows[0].Count, machines.GetComponent<TableControl>().Columns.Count);
            Assert.Equal("Environment", machines.transform.Find("Header").GetChild(0).name);

            // Every table under the web facility's Card has exactly one direct child named
            // "Header".
            foreach (Transform table in Node("web").transform.Find("Card"))
                if (table.GetComponent<TableControl>() != null)
                    Assert.Single(table.Cast<Transform>(), row => row.name == "Header");
        }

        [Fact]
        public void SimulateDataPreference_StartsTheSimulator_WhenTheGridOpensAfterSignIn()
        {
            // The preferences returned by the first open are changed after that load and before
            // the scene is loaded again. The spans counted afterwards can only come from the
            // receiver, since this test feeds none.
            var preferences = GridSession.Open(Checkout);
            Engine.Run(2);
            (preferences.Value.SimulateData, preferences.Value.SimulatedFacilityCount) = (true, 2);

            // The preferences were loaded at sign-in; the grid opened again reads them as they are.
            Engine.LoadFirstScene("Scenes/Grid");
            var spans = 0;
            // The subscription is disposed when the test ends, through the using declaration.
            using var _ = Object.FindAnyObjectByType<DiagnosticsReceiverControl>().SpanReceived.Subscribe(new Counter(() => spans++));
            Assert.True(Engine.RunUntil(() => spans > 0, 300));
        }

        /// <summary>
        /// Counter is a minimal observer that only counts OnNext calls and ignores errors and
        /// completion.
        /// </summary>
        private sealed class Counter(Action onNext) : IObserver<Span>
        {
            public void OnNext(Span value) => onNext();
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
