using System.Collections.Generic;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Spatial.Scripts;
using Program.Scenes.Shared;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Log.Scripts;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts.Console;
using ToLibrary.UI.Console.Scripts.Preferences;
using UnityEngine;

namespace Program.Scenes
{
    public static partial class GridScene
    {
        /// <summary>Where the trace and log blocks land (a column a second along x, rows along z).</summary>
        public static readonly Bounds BlockFeed = new Bounds(new Vector3(60f, 2f, 30f), new Vector3(120f, 4f, 60f));

        /// <summary>The core's portal room: inside it the Portal Room context takes over from the Grid's.</summary>
        public static readonly Bounds PortalHub = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(16f, 4f, 16f));

        /// <summary>
        /// Where the assistant is told the player is (the grid; near the core's portals, the portal room) and the
        /// grid's state; the developer console with the replay requests and the preference commands.
        /// </summary>
        private static void BuildConsoleAndLocations(Parts grid)
        {
            // The grid's location: a place's zone (the diagnostics room, the block feeds, the filter ring) switches it off (one location at a time).
            var location = grid.Root.transform.Find("GridLocation")?.gameObject ?? Child(grid.Root.transform, "GridLocation");
            location.AddComponent<GridLocationContextProvider>();
            // The block feeds and the filter ring are places of their own: inside, their location takes over from the grid's.
            Place(grid, grid.Root.transform, "BlockFeedZone", BlockFeed, location, typeof(TraceLocationContextProvider), typeof(LogLocationContextProvider));
            var ring = grid.Root.GetComponentInChildren<ConsumableFilterRingContentManagerControl>(true).transform;
            Place(grid, ring, "FilterZone", new Bounds(ring.position + Vector3.up * 2f, new Vector3(14f, 4f, 14f)), location, typeof(FilterLocationContextProvider));
            Child(grid.Root.transform, "GridStatus", typeof(GridStatusDataContextProvider));
            var hub = Child(grid.Root.transform, "PortalHubZone", typeof(BoxCollider), typeof(PortalHubLocationContextProvider), typeof(ProximityZoneToggleControl));
            var zone = hub.GetComponent<BoxCollider>();
            (zone.isTrigger, zone.center, zone.size) = (true, PortalHub.center, PortalHub.size);
            var portalRoom = hub.GetComponent<PortalHubLocationContextProvider>();
            portalRoom.enabled = false;
            // The player's console sensor (carried by the avatar) entering or leaving the zone switches the portal room's context.
            var toggle = hub.GetComponent<ProximityZoneToggleControl>();
            toggle.ProximityZoneName = grid.Console.name;
            toggle.ScriptsToToggleForProximityZone.Add(portalRoom);

            var console = DeveloperConsoleBuilder.Build(grid.Canvas.transform);
            var preferences = console.GetSingleInstanceComponent<PreferencesManagerControl>();
            var replay = console.gameObject.AddComponent<RequestReplayConsoleCommand>();
            replay.DiagnosticsReceiver = grid.Receiver;
            replay.ResourceAffinityProvider = console.GetSingleInstanceComponent<ResourceAffinityProviderControl>();
            replay.ApiClientProvider = console.GetSingleInstanceComponent<ApiClientProviderControl>();
            console.gameObject.AddComponent<SetBlockPreferencesConsoleCommand>().PreferencesManager = preferences;
            console.gameObject.AddComponent<ToggleBlockPreferencesConsoleCommand>().PreferencesManager = preferences;
            console.gameObject.AddComponent<ToggleDemoPreferencesConsoleCommand>().PreferencesManager = preferences;
            var skybox = console.gameObject.AddComponent<SetSkyBoxPreferencesConsoleCommand>();
            skybox.PreferencesManager = preferences;
            skybox.Materials = new List<Material>();
            foreach (var name in new[] { "Skybox Night", "Skybox Dusk", "Skybox Day" })
                skybox.Materials.Add(new Material(Shader.Find("Skybox/Procedural")) { name = name });
        }

        /// <summary>A place's zone: while the player's sensor is inside, its location providers are on and the grid's location is off.</summary>
        private static void Place(Parts grid, Transform parent, string name, Bounds bounds, GameObject gridLocation, params System.Type[] providers)
        {
            var place = Child(parent, name, typeof(BoxCollider), typeof(ProximityZoneToggleControl));
            place.transform.position = bounds.center;
            var zone = place.GetComponent<BoxCollider>();
            (zone.isTrigger, zone.size) = (true, bounds.size);
            var toggle = place.GetComponent<ProximityZoneToggleControl>();
            toggle.ProximityZoneName = grid.Console.name;
            toggle.ObjectsToToggleForProximityZone.Add(gridLocation);
            foreach (var type in providers)
            {
                var provider = (MonoBehaviour)place.AddComponent(type);
                provider.enabled = false;
                toggle.ScriptsToToggleForProximityZone.Add(provider);
            }
        }
    }
}
