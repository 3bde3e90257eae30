using System.Collections.Generic;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Spatial.Scripts;
using Program.Scenes.Shared;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts.Console;
using ToLibrary.UI.Console.Scripts.Preferences;
using UnityEngine;

namespace Program.Scenes
{
    public static partial class GridScene
    {
        /// <summary>The core's portal room: inside it the Portal Room context takes over from the Grid's.</summary>
        public static readonly Bounds PortalHub = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(16f, 4f, 16f));

        /// <summary>
        /// Where the assistant is told the player is (the grid; near the core's portals, the portal room) and the
        /// grid's state; the developer console with the replay requests and the preference commands.
        /// </summary>
        private static void BuildConsoleAndLocations(Parts grid)
        {
            // The grid's location goes with the service map's, so a room's zone switches both off (one location at a time).
            var location = grid.Root.transform.Find("GridLocation")?.gameObject ?? Child(grid.Root.transform, "GridLocation");
            location.AddComponent<GridLocationContextProvider>();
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
    }
}
