using System.Collections.Generic;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Spatial.Scripts;
using IF.Unity.Portal.Scripts;
using IF.Unity.UI.ContentScreen.Scripts;
using IF.Unity.UI.ScreenRing.Scripts;
using Program.Scenes.Shared;
using Scenes.Grid.Scenes.Core.Scripts;
using Scenes.Grid.Scenes.Log.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;
using Scenes.Grid.Scenes.RalviTor;
using Scenes.Grid.Scenes.Scripts.Assistant;
using Scenes.Grid.Scenes.Trace.Scripts;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace Program.Scenes
{
    public static partial class GridScene
    {
        /// <summary>Where the diagnostics room stands, away from the grid.</summary>
        public static readonly Vector3 DiagnosticsRoomAt = new Vector3(0f, 0f, 1500f);

        /// <summary>
        /// The grid assistant (its tools and chat commands) with the chat window, the scene's context providers, the
        /// diagnostics room a tapped trace block opens, and the dashboard charts on a screen ring.
        /// </summary>
        static partial void BuildAssistant(Parts grid)
        {
            var canvas = grid.Canvas.transform;
            var gridLocation = SceneContext(grid);
            DiagnosticsRoom(grid, gridLocation);
            Rooms(grid, gridLocation);
            Charts(grid, canvas);

            AssistantController controller;
            using (Engine.Deferred())
            {
                controller = AssistantBuilder.Build<GridAssistantBootstrapper>(canvas);
                ChatWindowBuilder.Build(canvas, controller);
            }

            // Tapping a trace block enters its trace in the room (the block prefab's tap action).
            var tap = new UnityEvent();
            UnityEventTools.AddPersistentListener(tap, grid.Traces.Block.GetComponent<TraceBlockControl>().TeleportToDiagnosticsRalviTor);
            grid.Traces.Block.GetComponent<TraceBlockControl>().ActionsOnTap.Add(tap);
        }

        /// <summary>
        /// The room: its floor (the waterfall's width), the span and log views, the trace data, the cost panel, the way
        /// in and the exit portal, and the room's context (on while the avatar is inside).
        /// </summary>
        private static DiagnosticsRalviTorControl DiagnosticsRoom(Parts grid, GameObject gridLocation)
        {
            using var wiring = Engine.Deferred();
            var go = Child(grid.Root.transform, "DiagnosticsRoom");
            go.transform.position = DiagnosticsRoomAt;
            var control = go.AddComponent<DiagnosticsRalviTorControl>();

            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            floor.transform.SetParent(Child(go.transform, "Room").transform, false);
            floor.transform.localPosition = new Vector3(25f, -0.5f, 5f);
            floor.transform.localScale = new Vector3(60f, 1f, 30f);

            control.SpanViewAnchor = Child(go.transform, "SpanView").transform;
            control.SpanViewAnchor.localPosition = new Vector3(0f, 1f, 15f);
            control.LogViewAnchor = Child(go.transform, "LogView").transform;
            control.LogViewAnchor.localPosition = new Vector3(0f, 1f, 18f);
            control.RowBackgroundMaterial = new Material(Shader.Find("Standard")) { name = "RowBackground" };
            using (Engine.Assets())
                control.SpanBlock = BlockPrefab<SpanBlockControl, SpanBlockEnrichmentControl>("SpanBlock");
            control.LogBlock = grid.Logs.Block;

            var entry = Child(go.transform, "Entry", typeof(PortalTransition)).GetComponent<PortalTransition>();
            entry.exitPlane = Child(entry.transform, "Landing").transform;
            control.entryTransition = entry;
            var exit = Child(go.transform, "ExitPortal", typeof(BoxCollider), typeof(PortalTransition));
            exit.transform.localPosition = new Vector3(-3f, 1f, 0f);
            exit.GetComponent<BoxCollider>().isTrigger = true;
            exit.GetComponent<BoxCollider>().size = new Vector3(1f, 2f, 2f);
            control.exitTransition = exit.GetComponent<PortalTransition>();

            var trace = Child(go.transform, "TraceData", typeof(TraceDataService));
            var context = Child(trace.transform, "RoomContext", typeof(CurrentTraceDataContextProvider), typeof(DiagnosticsRalviTorLocationContextProvider));
            context.SetActive(false);
            var cost = Child(go.transform, "CostSummary", typeof(TextMeshPro), typeof(TraceCostSummaryControl));
            cost.GetComponent<TraceCostSummaryControl>().TextValue = cost.GetComponent<TextMeshPro>();

            // The room's context is on while the player's sensor (the avatar's console) is inside the room.
            var zone = Child(go.transform, "RoomZone", typeof(BoxCollider), typeof(ProximityZoneToggleControl));
            zone.transform.localPosition = new Vector3(25f, 5f, 5f);
            zone.GetComponent<BoxCollider>().isTrigger = true;
            zone.GetComponent<BoxCollider>().size = new Vector3(60f, 12f, 30f);
            var toggle = zone.GetComponent<ProximityZoneToggleControl>();
            toggle.ProximityZoneName = grid.Console.name;
            toggle.ObjectsToToggleForProximityZone = new List<GameObject> { context, gridLocation };
            return control;
        }

        /// <summary>What the assistant is told about the grid: the service map, services, phantoms, traces and logs. The
        /// grid's location (returned) gives way to the room's while the avatar is in the room.</summary>
        private static GameObject SceneContext(Parts grid)
        {
            Child(grid.Root.transform, "SceneContext", typeof(PhantomContextProvider), typeof(TraceTopicContextProvider), typeof(LogTopicContextProvider));
            // A facility tells about its service while the avatar stands on it (or it is selected).
            var facility = grid.Services.Facility.GetComponent<GenericFacilityControl>();
            var service = grid.Services.Facility.AddComponent<ServiceDataContextProvider>();
            service.enabled = false;
            facility.ScriptsToEnableOnSelect.Add(service);
            grid.Services.Facility.GetComponentInChildren<ProximityZoneToggleControl>(true).ScriptsToToggleForProximityZone.Add(service);
            // A selected facility is being in the service map.
            var map = grid.Services.Facility.AddComponent<ServiceGraphLocationContextProvider>();
            map.enabled = false;
            facility.ScriptsToEnableOnSelect.Add(map);
            return Child(grid.Root.transform, "GridLocation");
        }

        /// <summary>The dashboard's charts on a ring of screens, loaded by the Charts button.</summary>
        private static void Charts(Parts grid, Transform canvas)
        {
            using var wiring = Engine.Deferred();
            var ring = Child(grid.Root.transform, "ChartRing", typeof(ScreenRingControl), typeof(ChartScreenRingContentManagerControl));
            ring.transform.position = new Vector3(0f, 20f, -40f);
            RingKeys(ring.GetComponent<ScreenRingControl>());
            var charts = ring.GetComponent<ChartScreenRingContentManagerControl>();
            charts.Width = 1280;
            charts.Height = 720;
            using (Engine.Assets())
            {
                var screen = Child(null, "ChartScreen", typeof(PanelContentControl));
                var panel = screen.GetComponent<PanelContentControl>();
                panel.Title = Child(screen.transform, "Title", typeof(TextMeshPro)).GetComponent<TextMeshPro>();
                panel.SpriteContent = Child(screen.transform, "Chart", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                charts.ContentScreen = screen;
            }
            DialogParts.Button(canvas, "Charts", "Charts", charts.RefreshCharts);
        }
    }
}
