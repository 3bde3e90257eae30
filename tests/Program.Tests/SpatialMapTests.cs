/*
 * Exercises the spatial map providers, proximity components, passenger carriage, fall detector and
 * camera helpers on the test engine. Map provider tests call the providers directly and run no
 * frames. Proximity, zone and helper tests place GameObjects, run frames, then move objects and
 * run frames again, so each assertion depends on the frames run before it. Carriage and fall tests
 * pass explicit times or time steps, so their results follow call order rather than engine time.
 */
using System;
using System.Collections.Generic;
using IF.Unity.Spatial.Scripts;
using IF.Unity.Spatial.Scripts.Map;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class SpatialMapTests : EngineTest
    {
        [Fact]
        public void ProvidersAllocateFreePositionsAndReuseReleasedOnes()
        {
            var spiral = new SpiralMapProvider(1f);
            var first = spiral.GetNextAvailablePosition();
            Assert.NotEqual(first, spiral.GetNextAvailablePosition());
            // Once the first position is released, the next request returns it instead of a fresh
            // one.
            spiral.ReleasePosition(first);
            Assert.Equal(first, spiral.GetNextAvailablePosition());

            var stacked = new StackedMapProvider();
            // Two requests at the same base (2,0,3) stack, so the second is one unit higher, at
            // (2,1,3).
            Assert.Equal(new Vector3(2, 0, 3), stacked.GetNextAvailablePosition(2, 0, 3));
            Assert.Equal(new Vector3(2, 1, 3), stacked.GetNextAvailablePosition(2, 0, 3));

            var bar = new TimeBarMapProvider();
            var at = new DateTime(2024, 1, 1, 10, 0, 42);
            // At 10:00:42 the x coordinate is 42, the seconds value, and a second request at the
            // same time moves on to z 1.
            Assert.Equal(new Vector3(42, 0, 0), bar.GetNextAvailablePosition(dt: at));
            Assert.Equal(new Vector3(42, 0, 1), bar.GetNextAvailablePosition(dt: at));
            // With no time given, the call throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => bar.GetNextAvailablePosition());

            var circle = new CircleMapProvider(10f, 90, 180);
            // The == operator is used rather than Assert.Equal because Unity's Vector3 == compares
            // within a small tolerance, which coordinates computed from angles need.
            Assert.True(new Vector3(0, 0, 10) == circle.GetNextAvailablePosition());
            Assert.True(new Vector3(-10, 0, 0) == circle.GetNextAvailablePosition());
            // With these arguments the provider yields exactly two positions, then throws on the
            // third request.
            Assert.Throws<InvalidOperationException>(() => circle.GetNextAvailablePosition());
        }

        [Fact]
        public void GroupSharesOnePositionAndReleasesItWithTheLastMemberEvenAboveGround()
        {
            var group = new GroupMapProvider<StackedMapProvider>(new StackedMapProvider(), new Vector3(0.5f, 0, 0));
            var id = Guid.NewGuid();
            // A different id takes the ground slot first, so the tested group lands at y 1.
            group.GetNextAvailablePosition(Guid.NewGuid(), out _);
            var shared = group.GetNextAvailablePosition(id, out _);
            Assert.Equal(shared, group.GetNextAvailablePosition(id, out var count));
            Assert.Equal(2, count);
            Assert.Equal(1f, shared.y);
            // There is one release per member, and only after the second one is the shared slot
            // handed out again, here with a count of 1.
            group.ReleasePosition(shared);
            group.ReleasePosition(shared);
            Assert.Equal(shared, group.GetNextAvailablePosition(Guid.NewGuid(), out count));
            Assert.Equal(1, count);
        }

        [Fact]
        public void ProximityAppliesToMarkersInRangeAndRevertsWhenTheyLeave()
        {
            var manager = Make<ProximityManager>();
            manager.ScanRadius = 5f;
            var target = new GameObject("Facility", typeof(SphereCollider));
            var detail = new GameObject("Detail");
            // The detail starts inactive, so finding it active proves the marker enabled it.
            detail.SetActive(false);
            var marker = target.AddComponent<ProximityBasedBehaviorChangeMarker>();
            marker.ObjectsToEnableInProximity.Add(detail);
            var reverted = 0;
            marker.OnProximityReverted = new UnityEngine.Events.UnityEvent();
            marker.OnProximityReverted.AddListener(() => reverted++);
            // x 4 is inside the scan radius of 5, and x 20 is well outside it.
            target.transform.position = new Vector3(4, 0, 0);
            Engine.Run(2);
            Assert.True(detail.activeSelf);
            target.transform.position = new Vector3(20, 0, 0);
            Engine.Run(2);
            Assert.False(detail.activeSelf);
            // Moving out of range reverts the detail and raises the reverted event exactly once.
            Assert.Equal(1, reverted);
        }

        [Fact]
        public void ZoneToggleFlipsOnEnteringAndLeavingTheProximityZone()
        {
            var toggle = new GameObject("Avatar", typeof(Rigidbody), typeof(SphereCollider), typeof(ProximityZoneToggleControl)).GetComponent<ProximityZoneToggleControl>();
            var lights = new GameObject("Lights");
            toggle.ObjectsToToggleForProximityZone.Add(lights);
            var zone = new GameObject("ProximityZone", typeof(BoxCollider));
            zone.GetComponent<BoxCollider>().isTrigger = true;
            // A GameObject starts active, so lights being off after this frame means entering the
            // zone switched them off, and leaving the zone switches them back on.
            zone.transform.position = new Vector3(0, 0, 0.5f);
            Engine.Run(1);
            Assert.False(lights.activeSelf);
            zone.transform.position = new Vector3(0, 0, 30);
            Engine.Run(1);
            Assert.True(lights.activeSelf);
        }

        [Fact]
        public void CarriageReportsEachChangeOnceAndTellsAMissingCarrierFromALeftFootprint()
        {
            var carriage = new PassengerCarriage();
            ICarrier a = new GameObject("A").AddComponent<Carrier>(), b = new GameObject("B").AddComponent<Carrier>();
            // Boarding while outside reports nothing.
            Assert.Null(carriage.Board(a, new CarryPolicy(false), isInside: false, now: 0));
            Assert.Equal(CarriageReason.Boarded, carriage.Board(a, new CarryPolicy(false), true, 1).Value.Reason);
            // Boarding again, even with a different policy, reports nothing, so each change is
            // reported only once.
            Assert.Null(carriage.Board(a, new CarryPolicy(true), true, 2));
            Assert.Null(carriage.ExitTrigger(a, 3));
            // Leaving the trigger of a carrier the passenger never boarded also reports nothing.
            Assert.Null(carriage.ExitTrigger(b, 3));
            Assert.Null(carriage.Check(true, true, 4));
            // Check(true, true) reports nothing, while Check(false, false) reports CarrierMissing.
            Assert.Equal(CarriageReason.CarrierMissing, carriage.Check(false, false, 5).Value.Reason);
            carriage.Board(b, new CarryPolicy(true), true, 6);
            var left = carriage.ExitTrigger(b, 7).Value;
            // Leaving the footprint is told apart from a missing carrier by a change from b to
            // nothing.
            Assert.Same(b, left.From);
            Assert.Null(left.To);
            // Nothing is aboard by now, so severing reports no change.
            Assert.Null(carriage.Sever(CarriageReason.Teleport, 8));
        }

        /// <summary>
        /// A stub carrier whose Contains always answers true and whose callbacks do nothing.
        /// </summary>
        private sealed class Carrier : MonoBehaviour, ICarrier
        {
            public Transform CarryRoot => transform;
            public bool Contains(Vector3 worldPoint, float radius) => true;
            public void OnPassengerBoarded(object passenger) { }
            public void OnPassengerLeft(object passenger) { }
        }

        [Theory]
        [InlineData(0.5f, 0f, true)]   // within the footprint centred 2m off its origin, widened by the radius
        [InlineData(-0.5f, 0f, false)] // under the origin, off the footprint
        [InlineData(2f, -1.1f, false)] // below the floor
        public void FootprintIsCentredOnTheColliderCentre(float x, float y, bool inside)
            => Assert.Equal(inside, new CarrierFootprint(new Vector3(2, 0, 0), new Vector3(2, 2, 2)).Contains(new Vector3(x, y, 0), 0.6f));

        [Theory]
        [InlineData(new[] { 10f, 8f, 5f }, new[] { true, false, false }, 0.5f, false)] // 5m down: a fall, reported once
        [InlineData(new[] { 10f, 7f }, new[] { true, false }, 1f, true)]               // cut short by a teleport at 7
        [InlineData(new[] { 10f, 7f }, new[] { true, false }, 0.1f, false)]            // a jump, not a fall
        public void FallDetectorNamesFallsAndFallsCutShort(float[] ys, bool[] supported, float step, bool interrupted)
        {
            var detector = new FallDetector();
            var reports = 0;
            for (var i = 0; i < ys.Length; i++)
                if (detector.Step(step, ys[i], supported[i], out _)) reports++;
            // OnTeleport is called after every row. Only the row with a step of 1 expects it to
            // report an interrupted fall.
            var cut = detector.OnTeleport(ys[^1], out var fall);
            Assert.Equal(interrupted, cut);
            // Because && binds tighter than ||, the expected total is 1 when the fall is cut
            // short, or when the step exceeds 0.4 and the last height is under 6. So row one
            // expects 1 and row three expects 0.
            Assert.Equal(interrupted || step > 0.4f && ys[^1] < 6 ? 1 : 0, reports + (cut ? 1 : 0));
            // The drop is 10 minus 7.
            if (cut) Assert.Equal(3f, fall.Drop);
        }

        [Fact]
        public void RotationZoomAndTransposeHelpersMoveTheirTargets()
        {
            var spinner = Make<RotationControl>();
            spinner.YRotationAngle = 1f;
            var zoomer = Make<ObjectZoomerController>();
            zoomer.Target = new GameObject("Rig").transform;
            zoomer.Target.position = new Vector3(0, 100, 0);
            zoomer.Delta = 10f;
            var follower = new GameObject("Follower").transform;
            follower.position = new Vector3(0, 0, 2);
            var parent = new GameObject("Row").transform;
            follower.SetParent(parent);
            var sibling = new GameObject("Sibling").transform;
            sibling.SetParent(parent);
            var transposer = Make<ObjectTransposerController>();
            transposer.Target = follower;
            transposer.LerpRate = 1f;
            Engine.Run(60);
            // After 60 frames at an angle of 1, the y angle is 60, checked to one decimal place.
            Assert.Equal(60f, spinner.transform.eulerAngles.y, 1);

            Action plus = () => { Keyboard.current[Key.NumpadPlus].Press(); Keyboard.current[Key.NumpadPlus].Release(); };
            // The key is pressed and released before every frame until the rig drops below 100,
            // for at most 5 frames. Removing the handler in finally keeps later frames free of key
            // presses.
            Engine.BeforeFrame += plus;
            try { Assert.True(Engine.RunUntil(() => zoomer.Target.position.y < 100f, 5)); }
            finally { Engine.BeforeFrame -= plus; }
            // 90 is 100 minus a Delta of 10, so the zoom moved the rig exactly once.
            Assert.Equal(90f, zoomer.Target.position.y, 3);

            transposer.transform.position = new Vector3(3, 0, 0);
            Engine.Run(1);
            Assert.Equal(new Vector3(3, 0, 2), follower.position);
            // The sibling started at the origin, yet it is expected at the same point as the
            // follower.
            Assert.Equal(new Vector3(3, 0, 2), sibling.position);
        }
    }
}
