using System.Collections.Generic;
using IF.Unity.Avatar.Scripts.Platform;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Pulse.Scripts;
using IF.Unity.Spatial.Scripts;
using IF.Unity.UI;
using IF.Unity.UI.PlayerControls.Scripts;
using IF.Unity.UX.Scripts;
using Program.Scenes.Shared;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Log.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scenes.Scripts.Cohort;
using Scenes.Grid.Scenes.Trace.Scripts;
using Scenes.Grid.Scripts;
using Scenes.Grid.Scripts.Statistics;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Program.Scenes
{
    /// <summary>
    /// Scenes/Grid: where a picked grid opens. The core (receiver, managers, facilities, graph, layout, cameras) is
    /// composed here; the panels, the assistant and the companion each come from their own file.
    /// </summary>
    public static partial class GridScene
    {
        public static void Build()
        {
            // The avatar comes first: the parts that look it up as they wake find it rather than make an empty one.
            var grid = new Parts();
            BuildAvatar(grid);
            BuildCore(grid);
            BuildPanels(grid);
            BuildAssistant(grid);
            BuildCompanion(grid);
            BuildConsoleAndLocations(grid);
            BuildPreferences(grid);
        }

        /// <summary>What the other parts of the scene hang from.</summary>
        public sealed class Parts
        {
            public GameObject Root;
            public Camera Camera;
            public Canvas Canvas;
            public DiagnosticsReceiverControl Receiver;
            public ServiceDiagnosticsManagerControl Services;
            public TraceDiagnosticsManagerControl Traces;
            public LogDiagnosticsManagerControl Logs;
            /// <summary>The player's console sensor (T/B/F/H on Publisher/Consumer blocks); the avatar may carry it.</summary>
            public GameObject Console;
        }

        private static void BuildCore(Parts grid)
        {
            var camera = new GameObject("Main Camera", typeof(Camera), typeof(CinemachineBrain)) { tag = "MainCamera" };
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var root = new GameObject("Grid").transform;

            // Telemetry in: the receiver (preferences, API client, grid affinity and the "enter instance" answer come
            // from the lobby), the copy to local storage, playback and the filters the block feeds read.
            var telemetry = Child(root, "Telemetry", typeof(DiagnosticsReceiverControl), typeof(TemporaryStorageProviderControl),
                typeof(DiagnosticsStorageWriterControl), typeof(PlayerControlsControl), typeof(FilterManagerControl),
                typeof(TraceStageMeterProvider), typeof(ServicePhantomMeterProvider), typeof(FallingBlockPool));
            var writer = telemetry.GetComponent<DiagnosticsStorageWriterControl>();
            writer.Receiver = telemetry.GetComponent<DiagnosticsReceiverControl>();
            writer.StorageProvider = telemetry.GetComponent<TemporaryStorageProviderControl>();
            // Play and pause (also P) stop and restart time on the grid.
            var player = telemetry.GetComponent<PlayerControlsControl>();
            player.PlayButton = DialogParts.Button(canvas.transform, "Play", "Play").gameObject;
            player.PauseButton = DialogParts.Button(canvas.transform, "Pause", "Pause").gameObject;
            player.PauseAction = InputActionReference.Create(new InputAction("Pause", InputActionType.Button, "<Keyboard>/p"));

            // The status label: connecting (with the loading indicator), the grid's name once connected, or disconnected.
            var status = DialogParts.Child(canvas.transform, "Status", typeof(DiagnosticsLabelControl)).GetComponent<DiagnosticsLabelControl>();
            status.TitleValue = DialogParts.Label(status.transform, "Grid").gameObject;
            status.Connecting = DialogParts.Label(status.transform, "Connecting", "Connecting…").gameObject;
            status.LoadingIndicator = DialogParts.Child(status.transform, "LoadingIndicator", typeof(Image));
            status.Disconnected = DialogParts.Label(status.transform, "Disconnected", "Disconnected").gameObject;
            foreach (Transform state in status.transform) state.gameObject.SetActive(false);

            // Camera targets: services framed by the grid camera, blocks by the block group; the map the blocks take.
            var services = Child(root, "ServiceTargets", typeof(CinemachineTargetGroup), typeof(ServiceCameraTargetGroupProvider), typeof(CohortServiceCameraTargetGroupProvider));
            services.GetComponent<CohortServiceCameraTargetGroupProvider>().DefaultCameraGroup = services.GetComponent<ServiceCameraTargetGroupProvider>();
            var blocks = Child(root, "BlockTargets", typeof(CinemachineTargetGroup), typeof(GridCameraTargetGroupProvider), typeof(CohortGridCameraTargetGroupProvider));
            blocks.GetComponent<CohortGridCameraTargetGroupProvider>().DefaultCameraGroup = blocks.GetComponent<GridCameraTargetGroupProvider>();
            var map = Child(root, "Map", typeof(GridMapProviderControl), typeof(CohortGridMapProviderControl));
            map.GetComponent<CohortGridMapProviderControl>().DefaultGridMapProvider = map.GetComponent<GridMapProviderControl>();
            var gridCamera = Child(root, "GridCamera", typeof(CinemachineCamera), typeof(CinemachineGroupFraming), typeof(CameraFramingPauseControl));
            gridCamera.GetComponent<CinemachineCamera>().Follow = services.transform;
            gridCamera.transform.position = new Vector3(0f, 150f, -300f);

            // The service map: the root facility (grid and environment names, the exit-portal ring), the nodes, the
            // client layout engine, the manager and the phantom detector.
            var graphRoot = Facility<RootFacilityControl>(root, "GraphRoot", out var rootFacility);
            rootFacility.GridNameValue = Text(graphRoot.transform, "GridName");
            rootFacility.EnvironmentValue = Text(graphRoot.transform, "Environment");
            var portals = Child(graphRoot.transform, "FacilityPortalContainer");
            var graphNodes = Child(root, "GraphNodes");
            var layout = Child(root, "LayoutEngine", typeof(ForceDirectedLayoutEngine)).GetComponent<ForceDirectedLayoutEngine>();
            layout.GravityCenter = graphRoot.transform;
            var manager = Child(root, "ServiceDiagnostics", typeof(ServiceDiagnosticsManagerControl), typeof(FpsMonitorControl),
                typeof(SpanTrailControl), typeof(SpanHighlighterControl), typeof(PhantomDetectorControl)).GetComponent<ServiceDiagnosticsManagerControl>();
            manager.GraphRoot = graphRoot;
            manager.GraphNodes = graphNodes;
            manager.FacilityPortalContainer = portals.transform;
            manager.LayoutEngine = layout;
            manager.GetComponent<PhantomDetectorControl>().ServiceDiagnostics = manager;
            using (Engine.Assets())
                manager.Facility = FacilityPrefab();

            // The block feeds: a trace block per trace and a log block per trace's logs, on the grid map.
            var traces = Child(root, "TraceDiagnostics", typeof(TraceDiagnosticsManagerControl), typeof(FpsMonitorControl)).GetComponent<TraceDiagnosticsManagerControl>();
            traces.BlockGrid = Child(root, "TraceBlocks");
            var logs = Child(root, "LogDiagnostics", typeof(LogDiagnosticsManagerControl), typeof(FpsMonitorControl)).GetComponent<LogDiagnosticsManagerControl>();
            logs.BlockGrid = Child(root, "LogBlocks");
            using (Engine.Assets())
            {
                traces.Block = BlockPrefab<TraceBlockControl, TraceBlockEnrichmentControl>("TraceBlock");
                logs.Block = BlockPrefab<LogBlockControl, LogBlockEnrichmentControl>("LogBlock");
                Looks(traces);
                Looks(logs);
            }

            // The player's console sensor: entering a Publisher/Consumer block arms T (teleport), B (back), F (follow)
            // and H (highlight its consumable type).
            var console = Child(root, Sensor, typeof(SphereCollider), typeof(Rigidbody), typeof(ConsumableBlockFocusControl), typeof(ConsumableBlockHighlightingControl));
            console.GetComponent<SphereCollider>().isTrigger = true;
            console.GetComponent<Rigidbody>().isKinematic = true;
            var focus = console.GetComponent<ConsumableBlockFocusControl>();
            focus.TraceTrail = manager.GetComponent<SpanTrailControl>();
            focus.ParentTransform = console.transform;
            focus.MainCamera = camera.GetComponent<Camera>();
            focus.FollowingCamera = Child(root, "FollowingCamera", typeof(Camera)).GetComponent<Camera>();
            focus.FollowingCamera.gameObject.SetActive(false);
            console.GetComponent<ConsumableBlockHighlightingControl>().TraceHighlighter = manager.GetComponent<SpanHighlighterControl>();
            using (Engine.Assets())
                focus.Teleporter = new GameObject("Teleporter");

            (grid.Root, grid.Camera, grid.Canvas) = (root.gameObject, camera.GetComponent<Camera>(), canvas.GetComponent<Canvas>());
            (grid.Receiver, grid.Services, grid.Traces, grid.Logs, grid.Console) = (telemetry.GetComponent<DiagnosticsReceiverControl>(), manager, traces, logs, console);
        }

        /// <summary>The name of the player's console sensor, which the proximity zones answer to.</summary>
        private const string Sensor = "Console";

        private static GameObject Child(Transform parent, string name, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>Gives every material slot of <paramref name="component"/> left empty a material of its own, named after the slot.</summary>
        private static void Looks(Component component)
        {
            foreach (var field in component.GetType().GetFields())
                if (field.FieldType == typeof(Material) && field.GetValue(component) == null)
                    field.SetValue(component, new Material(Shader.Find("Standard")) { name = field.Name });
        }

        /// <summary>A world-space label, through the forwarder the facilities bind.</summary>
        private static TMP_TextForwarder Text(Transform parent, string name)
        {
            var label = Child(parent, name, typeof(TextMeshPro), typeof(TMP_TextForwarder));
            label.GetComponent<TMP_TextForwarder>().Targets = new List<TMP_Text> { label.GetComponent<TextMeshPro>() };
            return label.GetComponent<TMP_TextForwarder>();
        }

        private static GameObject Shape(Transform parent, string name, Material material = null)
        {
            var go = Child(parent, name, typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshRenderer>().sharedMaterial = material ?? new Material(Shader.Find("Standard")) { name = name };
            return go;
        }

        /// <summary>
        /// A facility: platform (standing on it holds the node and marks it occupied), landing point, nameplate
        /// and operation count, neons, error ambiance with its fire, the entry and exit portals, the pyramid.
        /// </summary>
        private static GameObject Facility<T>(Transform parent, string name, out T facility) where T : GenericFacilityControl
        {
            var go = Child(parent, name, typeof(BoxCollider), typeof(DirectedGraphEdgeManagerControl), typeof(PulseManagerControl));
            facility = go.AddComponent<T>();
            var platform = Child(go.transform, "Platform", typeof(BoxCollider), typeof(Rigidbody), typeof(PlatformControl));
            platform.transform.localScale = new Vector3(20f, 1f, 20f);
            // Its deck (a trigger over the platform): the avatar standing on it rides the facility.
            var deck = platform.AddComponent<BoxCollider>();
            (deck.isTrigger, deck.center) = (true, Vector3.up);
            platform.GetComponent<Rigidbody>().isKinematic = true;
            platform.GetComponent<PlatformControl>().RigidBody = platform.GetComponent<Rigidbody>();
            var occupied = Child(platform.transform, "Occupied", typeof(FacilityOccupancyNotifierControl), typeof(FacilityFreezeNotifierControl));
            occupied.SetActive(false);
            facility.ObjectsToEnableOnSelect.Add(occupied);
            // The player's console sensor in the space above the platform (the avatar standing on it) marks it occupied too.
            var standing = Child(platform.transform, "StandingZone", typeof(BoxCollider), typeof(ProximityZoneToggleControl));
            var space = standing.GetComponent<BoxCollider>();
            (space.isTrigger, space.center, space.size) = (true, new Vector3(0f, 2.5f, 0f), new Vector3(1f, 4f, 1f));
            var toggle = standing.GetComponent<ProximityZoneToggleControl>();
            (toggle.ProximityZoneName, toggle.ObjectsToToggleForProximityZone) = (Sensor, new List<GameObject> { occupied });
            facility.EntryTeleportTarget = Child(platform.transform, "ResolutionPoint").transform;
            facility.EntryTeleportTarget.localPosition = Vector3.up;
            facility.TagValues = new List<TMP_TextForwarder> { Text(go.transform, "Name"), Text(go.transform, "Kind") };
            facility.OperationCountValue = Text(go.transform, "Operations");
            facility.IdleNeon = Shape(go.transform, "IdleNeon");
            facility.SuccessNeon = Shape(go.transform, "SuccessNeon");
            facility.ErrorNeon = Shape(go.transform, "ErrorNeon");
            facility.ErrorAmbiance = Child(go.transform, "ErrorAmbiance");
            Child(facility.ErrorAmbiance.transform, "Spot", typeof(Light));
            Child(facility.ErrorAmbiance.transform, "Fire", typeof(ParticleSystem));
            var tunnel = Child(go.transform, "PortalTunnel");
            facility.ExitPortal = Child(tunnel.transform, "Portal1");
            facility.ExitPortalLabel = Child(facility.ExitPortal.transform, "Label", typeof(TextMeshPro)).GetComponent<TMP_Text>();
            facility.IdlePortal = Child(tunnel.transform, "Portal2", typeof(Light), typeof(ParticleSystem));
            Child(go.transform, "Pyramid", typeof(IF.Unity.Spatial.Scripts.RotationControl));
            var pulses = go.GetComponent<PulseManagerControl>();
            pulses.PulsePrefab = Shape(null, "Pulse");
            pulses.FailedPulsePrefab = Shape(null, "FailedPulse");
            pulses.PulsePrefab.transform.SetParent(go.transform, false);
            pulses.FailedPulsePrefab.transform.SetParent(go.transform, false);
            pulses.PulsePrefab.SetActive(false);
            pulses.FailedPulsePrefab.SetActive(false);
            return go;
        }

        /// <summary>The node every service and dependency is drawn from, with its edge prefab.</summary>
        private static GameObject FacilityPrefab()
        {
            var go = Facility<ServiceFacilityControl>(null, "Facility", out var service);
            go.AddComponent<AutoServiceCameraTargetControl>();
            service.PhantomMaterial = new Material(Shader.Find("Standard")) { name = "Phantom" };
            service.BubbleMaterial = new Material(Shader.Find("Standard")) { name = "Bubble" };
            service.Bubble = Shape(go.transform, "Bubble", service.BubbleMaterial);
            service.Bubble.SetActive(false);

            var edges = go.GetComponent<DirectedGraphEdgeManagerControl>();
            edges.ErrorMaterial = new Material(Shader.Find("Standard")) { name = "EdgeError" };
            var edge = Child(null, "Edge", typeof(DirectedGraphEdgeControl)).GetComponent<DirectedGraphEdgeControl>();
            edge.Casing = Shape(edge.transform, "Casing").transform;
            edge.Fiber = Shape(edge.transform, "Fiber").transform;
            edge.NormalMaterial = edge.Fiber.GetComponent<MeshRenderer>().sharedMaterial;
            edge.ErrorMaterial = edges.ErrorMaterial;
            edge.StrainLineMaterial = new Material(Shader.Find("Standard")) { name = "StrainLine" };
            edges.Edge = edge.gameObject;
            return go;
        }

        /// <summary>A status block (trace or log): body, skin, labels the enrichment writes.</summary>
        private static GameObject BlockPrefab<TBlock, TEnrichment>(string name) where TBlock : Component where TEnrichment : Component
        {
            var go = Child(null, name, typeof(BoxCollider), typeof(Rigidbody), typeof(TBlock), typeof(TEnrichment));
            var skin = Shape(go.transform, "Skin");
            typeof(TBlock).GetField("Skin").SetValue(go.GetComponent<TBlock>(), skin);
            var enrichment = go.GetComponent<TEnrichment>();
            Looks(enrichment);
            foreach (var field in typeof(TEnrichment).GetFields())
                if (field.FieldType == typeof(TextMeshPro))
                    field.SetValue(enrichment, Child(go.transform, field.Name, typeof(TextMeshPro)).GetComponent<TextMeshPro>());
            return go;
        }

        /// <summary>Tables, tooltips, filters, timeline, views, charts (GridScene.Panels.cs).</summary>
        static partial void BuildPanels(Parts grid);

        /// <summary>The grid assistant, its tools and the chat window (GridScene.Assistant.cs).</summary>
        static partial void BuildAssistant(Parts grid);

        /// <summary>The ground and the avatar, before the rest of the scene (GridScene.Companion.cs).</summary>
        static partial void BuildAvatar(Parts grid);

        /// <summary>The companion (GridScene.Companion.cs).</summary>
        static partial void BuildCompanion(Parts grid);

        /// <summary>The sky, the quality prompt and the pro tip (GridScene.Preferences.cs).</summary>
        static partial void BuildPreferences(Parts grid);
    }
}
