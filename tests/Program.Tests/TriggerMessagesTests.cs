using System.Collections.Generic;
using IF.Unity.Spatial.Scripts;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    /// <summary>The trigger messages of each frame, as the program's proximity zones take them.</summary>
    public class TriggerMessagesTests : EngineTest
    {
        [Fact]
        public void ZoneTurnedOnAMovingRig_TogglesOnceInTheFrameItIsEntered_AndAgainInTheFrameItIsLeft()
        {
            var rig = new GameObject("Rig");
            rig.transform.position = new Vector3(10f, 0f, -4f);
            var zone = new GameObject("ProximityZone");
            zone.transform.SetParent(rig.transform, false);
            zone.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);
            zone.transform.localScale = new Vector3(6f, 1f, 0.4f);
            zone.AddComponent<BoxCollider>().isTrigger = true;

            var occupied = new GameObject("Occupied");
            occupied.SetActive(false);
            var walker = new GameObject("Walker");
            walker.AddComponent<CharacterController>();
            walker.AddComponent<ProximityZoneToggleControl>().ObjectsToToggleForProximityZone = new List<GameObject> { occupied };
            // Near the far end of the turned zone: inside it, though well outside the unturned box its bounds give.
            walker.transform.position = zone.transform.TransformPoint(new Vector3(0.4f, 0f, 0f));

            Engine.Run(1);
            Assert.True(occupied.activeSelf);
            Engine.Run(3);
            Assert.True(occupied.activeSelf);

            // The zone moves with its rig; the walker stays.
            rig.transform.position += new Vector3(0f, 0f, 30f);
            Engine.Run(1);
            Assert.False(occupied.activeSelf);
            rig.transform.position -= new Vector3(0f, 0f, 30f);
            Engine.Run(1);
            Assert.True(occupied.activeSelf);

            // Just past the zone's side, then back in across it.
            walker.transform.position = zone.transform.TransformPoint(new Vector3(0.3f, 0f, 2.2f));
            Engine.Run(1);
            Assert.False(occupied.activeSelf);
            walker.transform.position = zone.transform.TransformPoint(new Vector3(0.3f, 0f, 1.5f));
            Engine.Run(1);
            Assert.True(occupied.activeSelf);
        }
    }
}
