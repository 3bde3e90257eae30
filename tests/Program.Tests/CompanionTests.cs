using System.Collections.Generic;
using IF.Unity.Companion.Scripts;
using IF.Unity.UI.Canvas.Scripts;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class CompanionTests : EngineTest
    {
        private static FacilitySample Sample(string id, float x, bool error = false, float rate = 0f, float p99 = 0f, float sps = 1f, float since = 0f, bool instrumented = true)
            => new FacilitySample(id, new Vector3(x, 0, 0), error, rate, p99, sps, since, instrumented);

        [Fact]
        public void RankingPutsFreshFailuresFirstThenAnomaliesAndToursHealthyOnesByActivity()
        {
            var scorer = new FacilityPoiScorer();
            var ranked = scorer.Rank(new[]
            {
                Sample("quiet", 0), Sample("slow", 1, p99: 3000f), Sample("old-failure", 2, error: true, rate: 0.4f, since: 1000f),
                Sample("failing", 3, error: true, rate: 0.4f), Sample("erroring", 4, rate: 0.1f),
            });
            Assert.Equal(new[] { "failing", "slow", "erroring", "old-failure" }, System.Linq.Enumerable.Select(ranked, p => p.FacilityId));
            Assert.Equal(PoiReason.Failing, ranked[0].Reason);
            var tour = scorer.RankHealthyTour(new[] { Sample("a", 0, sps: 1f), Sample("b", 1, sps: 9f), Sample("c", 2, sps: 50f, instrumented: false) });
            Assert.Equal(new[] { "b", "a", "c" }, System.Linq.Enumerable.Select(tour, p => p.FacilityId));
            Assert.All(tour, p => Assert.Equal(PoiReason.Admire, p.Reason));
        }

        private sealed class Mover : ICompanionMover
        {
            public Vector3 Position { get; set; }
            public bool Controlled;
            public void MoveTo(Vector3 worldPosition) => Position = worldPosition;
            public void FaceToward(Vector3 worldLookTarget) { }
            public void BeginExternalControl() => Controlled = true;
            public void EndExternalControl() => Controlled = false;
        }

        [Fact]
        public void AutopilotToursPointsAdmiresHealthyOnesAndSwitchesToTroubleAtOnce()
        {
            var provider = new StubPointOfInterestProvider();
            provider.Set(new[] { new PointOfInterest(new Vector3(10, 0, 0), 0.5f, "a", PoiReason.Admire), new PointOfInterest(new Vector3(20, 0, 0), 0.3f, "b", PoiReason.Admire) });
            var mover = new Mover();
            var planner = new CompanionAutopilotPlanner(mover, provider);
            planner.Start(0f);
            Assert.True(mover.Controlled);
            Assert.Equal("a", planner.Target.FacilityId);
            planner.Tick(0.1f);
            Assert.Equal(CompanionAutopilotPlanner.Phase.Admiring, planner.CurrentPhase);
            planner.Tick(1f);
            Assert.Equal("a", planner.Target.FacilityId);
            provider.Set(new[] { new PointOfInterest(new Vector3(-5, 0, 0), 90f, "down", PoiReason.Failing) });
            planner.Tick(3.2f);
            Assert.Equal("down", planner.Target.FacilityId);
            planner.Stop();
            Assert.False(mover.Controlled);
        }

        [Fact]
        public void IdleExplorationStartsOnlyAfterAnInteractionAndTheToggleOutranksActivity()
        {
            var machine = new IdleExplorationStateMachine();
            var log = new List<string>();
            machine.OnEnter = () => log.Add("enter");
            machine.OnExit = () => log.Add("exit");
            machine.SetIdle(true);
            Assert.False(machine.IsActive);
            machine.SetIdle(false);
            machine.SetIdle(true);
            machine.SetIdle(false);
            machine.SetToggle(true);
            machine.SetIdle(false);
            machine.SetSuppressed(true);
            machine.SetSuppressed(false);
            Assert.Equal(new[] { "enter", "exit", "enter", "exit", "enter" }, log);
        }

        [Fact]
        public void RadialMenuOpensSubOptionsRunsTheLeafAndCloses()
        {
            var menu = Make<RadialMenuControl>();
            var chosen = new List<string>();
            var closed = 0;
            menu.OnOptionSelected += chosen.Add;
            menu.OnClosed += () => closed++;
            menu.AddOption("cat:Help", "Help", null, null);
            menu.AddSubOption("cat:Help", "where", "Where am I?", null, () => chosen.Add("ran"));
            menu.AddOption("cat:fallback", "Ask Tessa about this view", null, () => { });
            menu.Show(Vector3.zero);
            Assert.Equal(new[] { "cat:Help", "cat:fallback" }, menu.VisibleKeys);
            ConsoleInput.Execute("click RadialMenuControl/cat:Help");
            Engine.Run(1);
            Assert.Equal(new[] { "where" }, menu.VisibleKeys);
            ConsoleInput.Execute("click RadialMenuControl/where");
            Assert.Equal(new[] { "ran", "where" }, chosen);
            Assert.False(menu.IsOpen);
            Assert.Equal(1, closed);
        }
    }
}
