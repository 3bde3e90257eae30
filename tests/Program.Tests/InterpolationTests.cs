/*
 * Checks where interpolation components settle after the test engine advances frames: a scale and
 * a Y rotation easing to their targets, a path walker moving on from one waypoint to the next, and
 * a transition camera handing control back to the camera it was given. Each test sets fields
 * first, then advances with Engine.Run or Engine.RunUntil, and asserts with a tolerance.
 */
using IF.Unity.Interpolation.Scripts;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class InterpolationTests : EngineTest
    {
        [Fact]
        public void ScaleAndRotationEaseTowardTheirTargets()
        {
            // Both components sit on one GameObject, so both ease the same transform. At rate 5,
            // 240 frames is enough to get within 0.01 of scale 3 and within half a degree of 90.
            var scale = Make<InterpolatedScaleControl>();
            scale.TargetScale = 3f;
            scale.ScaleRate = 5f;
            var rotation = scale.gameObject.AddComponent<InterpolatedRotationControl>();
            rotation.TargetYRotation = 90f;
            rotation.RotationRate = 5f;
            Engine.Run(240);
            Assert.InRange(scale.transform.localScale.x, 2.99f, 3.01f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), scale.transform.localRotation) < 0.5f);
        }

        [Fact]
        public void PathMovesOnToTheNextWaypointAfterEachArrival()
        {
            var a = new GameObject("A").transform;
            var b = new GameObject("B").transform;
            b.position = new Vector3(100, 0, 0);
            var path = new GameObject("Walker");
            // The walker is built inactive and activated only after Targets and MoveRate are set.
            // Any setup that runs on activation therefore sees both waypoints.
            path.SetActive(false);
            var control = path.AddComponent<SimplePathControl>();
            control.Targets = new[] { a, b };
            control.MoveRate = 20f;
            path.SetActive(true);
            // A is at the origin and B at x = 100. Passing x = 50 within 300 frames shows the
            // walker left A and is heading for B.
            Engine.Run(2);
            Assert.True(Engine.RunUntil(() => path.transform.position.x > 50f, 300), "the walker left the first waypoint for the second");
        }

        [Fact]
        public void TransitionCameraHandsBackToTheFinalCameraOnArrival()
        {
            var target = new GameObject("Target").transform;
            target.position = new Vector3(0, 10, 0);
            var transition = Make<TransitionCameraControl>();
            var initial = Make<Camera>("Initial");
            transition.TransitionRate = 30f;
            transition.DisableCameraWhenAtTarget = true;
            // Calling Transition at once disables the initial camera and enables the transition
            // object's own Camera, before any frame runs.
            transition.Transition(Vector3.zero, Quaternion.identity, target, initial);

            Assert.False(initial.enabled);
            Assert.True(transition.GetComponent<Camera>().enabled);
            // To becoming null marks arrival. Because DisableCameraWhenAtTarget is set, the
            // transition camera switches off and the initial camera is re-enabled, within 0.01 of
            // the target.
            Assert.True(Engine.RunUntil(() => transition.To == null, 600));
            Assert.True(initial.enabled);
            Assert.False(transition.GetComponent<Camera>().enabled);
            Assert.True(Vector3.Distance(target.position, transition.transform.position) < 0.01f);
        }
    }
}
