using System.Collections.Generic;
using IF.Unity.Portal.Scripts;
using IF.Unity.RalviTor.Scripts;
using IF.Unity.Spatial.Scripts;
using Scenes.Grid.Scenes.RalviTor;
using UnityEngine;
using UnityEngine.StandIn;

namespace Program.Scenes
{
    public static partial class GridScene
    {
        /// <summary>Where the rooms the portal hub offers stand, away from the grid.</summary>
        public static readonly Vector3 ResearchRoomAt = new Vector3(-1500f, 0f, 0f), SecurityRoomAt = new Vector3(1500f, 0f, 0f), ZenRoomAt = new Vector3(0f, 0f, -1500f);

        /// <summary>
        /// The Research, Security and Zen rooms, each reached through its portal at the far side of the portal hub and
        /// left through its exit portal back into the hub; the room's context is on while the avatar is inside.
        /// </summary>
        private static void Rooms(Parts grid, GameObject gridLocation)
        {
            using var wiring = Engine.Deferred();
            var hub = Child(grid.Root.transform, "PortalHubLanding").transform;
            hub.position = new Vector3(PortalHub.center.x, 1f, PortalHub.center.z - 4f);
            Room<ResearchRalviTorControl, ResearchRalviTorLocationContextProvider>(grid, "ResearchRoom", ResearchRoomAt, -5f, gridLocation, hub);
            Room<SecurityRalviTorControl, SecurityRalviTorLocationContextProvider>(grid, "SecurityRoom", SecurityRoomAt, 0f, gridLocation, hub);
            Room<ZenRalviTorControl, ZenRalviTorLocationContextProvider>(grid, "ZenRoom", ZenRoomAt, 5f, gridLocation, hub);
        }

        /// <summary>A room: its floor and landing, the hub's portal to it, the exit portal, and the zone that switches
        /// its location on (and the grid's off) while the player's sensor is inside.</summary>
        private static void Room<TRoom, TLocation>(Parts grid, string name, Vector3 at, float portalX, GameObject gridLocation, Transform hub)
            where TRoom : GenericRalviTorControl where TLocation : Component
        {
            var go = Child(grid.Root.transform, name, typeof(TRoom));
            go.transform.position = at;
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            floor.transform.SetParent(go.transform, false);
            floor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            floor.transform.localScale = new Vector3(20f, 1f, 20f);
            Portal(grid.Root.transform, name + "Portal", new Vector3(PortalHub.center.x + portalX, 1f, PortalHub.center.z + 6f), Child(go.transform, "Landing").transform);
            Portal(go.transform, "ExitPortal", at + new Vector3(0f, 1f, -6f), hub);

            var context = Child(go.transform, "RoomContext", typeof(TLocation));
            context.SetActive(false);
            var zone = Child(go.transform, "RoomZone", typeof(BoxCollider), typeof(ProximityZoneToggleControl));
            zone.transform.localPosition = new Vector3(0f, 5f, 0f);
            zone.GetComponent<BoxCollider>().isTrigger = true;
            zone.GetComponent<BoxCollider>().size = new Vector3(20f, 12f, 20f);
            var toggle = zone.GetComponent<ProximityZoneToggleControl>();
            toggle.ProximityZoneName = grid.Console.name;
            toggle.ObjectsToToggleForProximityZone = new List<GameObject> { context, gridLocation };
        }

        /// <summary>A portal at <paramref name="at"/> (world) leading to <paramref name="exit"/>.</summary>
        private static void Portal(Transform parent, string name, Vector3 at, Transform exit)
        {
            var portal = Child(parent, name, typeof(BoxCollider), typeof(PortalTransition));
            portal.transform.position = at;
            portal.GetComponent<BoxCollider>().isTrigger = true;
            portal.GetComponent<BoxCollider>().size = new Vector3(2f, 2f, 1f);
            portal.GetComponent<PortalTransition>().exitPlane = exit;
        }
    }
}
