using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Companion.Scripts;
using IF.Unity.UI.Canvas.Scripts;
using Program.Scenes.Shared;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Companion;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    public class CompanionTests : EngineTest
    {
        /// <summary>
        /// Places each sample along the X axis. The defaults describe a healthy, instrumented
        /// facility at one span per second with no errors.
        /// </summary>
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
            // Expected order: the fresh failure first, then the high p99 one, then the one with a
            // nonzero error rate, and the failure that began 1000 seconds ago last. "quiet" has
            // nothing to report and does not appear at all.
            Assert.Equal(new[] { "failing", "slow", "erroring", "old-failure" }, System.Linq.Enumerable.Select(ranked, p => p.FacilityId));
            Assert.Equal(PoiReason.Failing, ranked[0].Reason);
            var tour = scorer.RankHealthyTour(new[] { Sample("a", 0, sps: 1f), Sample("b", 1, sps: 9f), Sample("c", 2, sps: 50f, instrumented: false) });
            // The healthy tour orders instrumented facilities by spans per second, highest first
            // (b at 9 before a at 1). The uninstrumented c comes last despite its 50.
            Assert.Equal(new[] { "b", "a", "c" }, System.Linq.Enumerable.Select(tour, p => p.FacilityId));
            Assert.All(tour, p => Assert.Equal(PoiReason.Admire, p.Reason));
        }

        /// <summary>
        /// Fake mover that records the last position and whether external control is held.
        /// FaceToward does nothing because the test checks only targets and control.
        /// </summary>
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
            // Start takes external control of the mover and targets the top-ranked point, "a".
            planner.Start(0f);
            Assert.True(mover.Controlled);
            Assert.Equal("a", planner.Target.FacilityId);
            planner.Tick(0.1f);
            // A tenth of a second after arriving, the planner is admiring the point.
            Assert.Equal(CompanionAutopilotPlanner.Phase.Admiring, planner.CurrentPhase);
            planner.Tick(1f);
            Assert.Equal("a", planner.Target.FacilityId);
            // Replacing the healthy points with a failing one makes the next tick switch the
            // target. There is no wait for the admiring phase to end.
            provider.Set(new[] { new PointOfInterest(new Vector3(-5, 0, 0), 90f, "down", PoiReason.Failing) });
            planner.Tick(3.2f);
            Assert.Equal("down", planner.Target.FacilityId);
            planner.Stop();
            Assert.False(mover.Controlled);
        }

        [Fact]
        public void IdleExplorationStartsOnlyAfterAnInteractionAndTheToggleOutranksActivity()
        {
            // Expected log: idle before any activity does nothing. Idle after activity enters, and
            // activity exits. The toggle enters, and further activity does not exit it.
            // Suppression exits, and lifting suppression enters again.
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
            // An option with no action acts as a category. Clicking it shows its sub-options in
            // place of the top level, after one frame.
            menu.AddOption("cat:Help", "Help", null, null);
            menu.AddSubOption("cat:Help", "where", "Where am I?", null, () => chosen.Add("ran"));
            menu.AddOption("cat:fallback", "Ask Tessa about this view", null, () => { });
            menu.Show(Vector3.zero);
            // VisibleKeys lists the top-level keys in the order they were added. The sub-option
            // stays hidden until its category opens.
            Assert.Equal(new[] { "cat:Help", "cat:fallback" }, menu.VisibleKeys);
            ConsoleInput.Execute("click RadialMenuControl/cat:Help");
            Engine.Run(1);
            Assert.Equal(new[] { "where" }, menu.VisibleKeys);
            // Clicking the leaf runs its action before OnOptionSelected reports its key ("ran"
            // before "where"). The menu then closes and OnClosed fires exactly once.
            ConsoleInput.Execute("click RadialMenuControl/where");
            Assert.Equal(new[] { "ran", "where" }, chosen);
            Assert.False(menu.IsOpen);
            Assert.Equal(1, closed);
        }

        // ---- The companion as the scenes hold it ----

        private static string Face(CompanionController boop) => boop.GetComponentInChildren<EmotionChanger>().Eyes.Single(e => e.activeSelf).name;

        /// <summary>
        /// True when animator layer 0 is currently in the named state.
        /// </summary>
        private static bool Playing(CompanionController boop, string state) => boop.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).IsName(state);

        /// <summary>
        /// Head bone of the humanoid animator under the scene's armature; the follow tests measure
        /// distance to it.
        /// </summary>
        private static Transform Head() => Object.FindFirstObjectByType<ThreeDArmatureControl>().GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Head);

        /// <summary>Signed in with a grid picked, then Scenes/Grid loaded; its companion.</summary>
        private static CompanionController Grid()
        {
            // Opens a session on a fixed grid. Setting the diagnostics warming period to zero
            // before returning the companion means no warm-up delay applies.
            GridSession.Open(new Guid("9c3e1f20-2222-4d6a-b7c8-000000000001"));
            Object.FindFirstObjectByType<ServiceDiagnosticsManagerControl>().WarmingPeriodSeconds = 0f;
            return Object.FindFirstObjectByType<CompanionController>();
        }

        [Fact]
        public void InTheGridTheCompanionFollowsTheAvatarsHeadAndEntertainsWhenItStandsStill()
        {
            var boop = Grid();
            var armature = Object.FindFirstObjectByType<ThreeDArmatureControl>();
            // The focus control must sit directly under the armature.
            Assert.Same(Object.FindFirstObjectByType<ConsumableBlockFocusControl>().transform.parent, armature.transform);
            float Gap() => Vector3.Distance(boop.transform.position, Head().position);
            // The companion starts more than 2 units from the head and must close to 1.55 within
            // 600 frames. After the armature jumps 10 units, it must catch up again within 900.
            Assert.True(Gap() > 2f);
            Assert.True(Engine.RunUntil(() => Gap() <= 1.55f, 600), "followed: " + Gap());
            armature.transform.position += new Vector3(10f, 0f, 0f);
            Assert.True(Engine.RunUntil(() => Gap() <= 1.55f, 900), "followed again: " + Gap());

            // The forced wander skit shows a phone prop, the Wonder face and the Talk clip.
            boop.GetComponent<CompanionFollowAvatar>().ForceSkit(CompanionFollowAvatar.DebugForceSkit.WanderPropSkit);
            Assert.Equal(("Phone(Clone)", "Wonder", true), (boop.ActiveProp.name, Face(boop), Playing(boop, "Talk")));
            // Moving the avatar one unit ends the skit within two frames: the prop is gone, the
            // face is Neutral and the Motions state is back.
            armature.transform.position += new Vector3(0f, 0f, 1f);
            Engine.Run(2);
            Assert.Equal((true, "Neutral", true), (boop.ActiveProp == null, Face(boop), Playing(boop, "Motions")));

            // Thirty seconds of stillness start the idle play (a face flickers first).
            var step = Engine.FrameDelta;
            // At 0.25 s per frame, 110 frames are 27.5 s of stillness, so the face must still be
            // Neutral. The next 20 frames add 5 s and cross the 30 s mark, so the face must change
            // within them.
            Engine.FrameDelta = 0.25f;
            try
            {
                Engine.Run(110);
                Assert.Equal("Neutral", Face(boop));
                Assert.True(Engine.RunUntil(() => Face(boop) != "Neutral", 20));
            }
            finally { Engine.FrameDelta = step; }
        }

        [Fact]
        public void ExpressionsShowTheirFaceAndColourClipsReturnToIdleAndPropsWarpInAndOut()
        {
            // Built with no assistant or chat window, which is enough for faces, clips and props.
            var boop = CompanionBuilder.Build(Vector3.zero, null, null);
            Engine.Run(1);
            boop.SetEmotionAndPlay(CompanionEmotion.Sad);
            // Sad sets the Sad eyes, a blue body colour and the Cry clip. Within 70 frames the
            // clip gives way to the Motions idle.
            Assert.Equal(("Sad", Color.blue, true), (Face(boop), boop.GetComponentInChildren<MeshRenderer>().material.color, Playing(boop, "Cry")));
            Engine.Run(70);
            Assert.True(Playing(boop, "Motions"));
            boop.SetEmotion(CompanionEmotion.Distrust);
            // Eye objects are not named after emotions one to one: Distrust shows the eyes named
            // "Sleeping".
            Assert.Equal("Sleeping", Face(boop));
            boop.PlayAnimation("Win");
            // ResetAnimation returns to Motions at once, with no frame run.
            boop.ResetAnimation();
            Assert.True(Playing(boop, "Motions"));

            var speaking = boop.GetComponentInChildren<EmotionChanger>().transform.Find("SpeakingMouth").gameObject;
            var mouths = boop.GetComponentInChildren<EmotionChanger>().transform.Find("Mouths").gameObject;
            boop.StartSpeaking();
            // Speaking swaps the separate speaking mouth in for the normal mouths; StopSpeaking
            // swaps them back.
            Assert.Equal((true, false), (speaking.activeSelf, mouths.activeSelf));
            boop.StopSpeaking();
            Assert.Equal((false, true), (speaking.activeSelf, mouths.activeSelf));

            // A tilted rotation must be levelled within one frame to upright, keeping the 90
            // degree heading.
            boop.transform.rotation = Quaternion.Euler(30f, 90f, 10f);
            Engine.Run(1);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), boop.transform.rotation) < 0.1f);

            GameObject prefab;
            using (Engine.Assets()) prefab = new GameObject("Book");
            boop.SpawnProp(new CompanionController.CompanionProp { Prefab = prefab, Scale = 0.5f }, null, Vector3.forward);
            var prop = boop.ActiveProp;
            Engine.Run(1);
            // Props warp in: below their target scale after one frame, at 0.5 within 30 more.
            Assert.True(prop.transform.localScale.x < 0.5f);
            Engine.Run(30);
            Assert.Equal(0.5f, prop.transform.localScale.x, 3);
            // Despawn clears ActiveProp at once, but the object lives on while it shrinks. Unity's
            // overloaded == reports it destroyed only after the further 30 frames.
            boop.DespawnProp();
            Assert.Null(boop.ActiveProp);
            Engine.Run(2);
            Assert.True(prop != null);
            Engine.Run(30);
            Assert.True(prop == null);
        }

        [Fact]
        public void TappingTheCompanionOpensItsMenuAndItsFallbackAsksTheAssistantAboutTheView()
        {
            var heard = new List<string>();
            // Log messages are captured so the assistant's echo of the question can be found; the
            // handler is removed in finally.
            Application.LogCallback capture = (m, _, _) => heard.Add(m);
            Application.logMessageReceived += capture;
            try
            {
                new GameObject("Logging", typeof(IF.Unity.Engine.Scripts.Logging.LoggerFactoryControl));
                new GameObject("Tokens", typeof(TokenStorageControl)).GetComponent<TokenStorageControl>().AccessToken =
                    StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "openid api", TimeSpan.FromMinutes(60));
                new GameObject("TokenManager", typeof(TokenManagerControl)).GetComponent<TokenManagerControl>().CloudDetails = new CloudDetails { ApiUrl = StandIns.Api.Address };
                // A tagged main camera at head height, six units back.
                new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.transform.position = new Vector3(0f, 1.5f, -6f);
                AssistantController assistant;
                IF.Unity.Chat.VuplexBridge.Scripts.ChatWindowHost chat;
                using (Engine.Deferred())
                {
                    var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
                    assistant = AssistantBuilder.Build<StandInAssistantBootstrapper>(canvas, "so");
                    chat = ChatWindowBuilder.Build(canvas, assistant);
                    AvatarBuilder.Picking(canvas);
                }
                var boop = CompanionBuilder.Build(new Vector3(0f, 1.5f, 0f), assistant, chat);
                // Shell stays null until the assistant has started; up to 3000 frames are allowed.
                Assert.True(Engine.RunUntil(() => assistant.Shell != null, 3000), "the assistant did not start");
                var menu = Object.FindFirstObjectByType<RadialMenuControl>();
                Assert.False(menu.IsOpen);

                Action tap = null;
                // The handler removes itself before tapping, so the tap is issued exactly once, at
                // the start of the next frame. The mouse button is released after that frame.
                tap = () => { Engine.BeforeFrame -= tap; Assert.Equal("tapped Companion", ConsoleInput.Execute("tap Companion")); };
                Engine.BeforeFrame += tap;
                Engine.Run(1);
                Mouse.current.leftButton.Release();
                // A tap opens the menu with a Happy face and the Hello clip. With nothing else
                // registered, only the fallback option is shown.
                Assert.Equal((true, "Happy", true), (menu.IsOpen, Face(boop), Playing(boop, "Hello")));
                Assert.Equal(new[] { "cat:fallback" }, menu.VisibleKeys);

                // The fallback closes the menu and asks the assistant about the view. Success
                // needs both the question's echo in the log and a chat bridge.
                ConsoleInput.Execute("click RadialMenu/cat:fallback");
                Assert.False(menu.IsOpen);
                Assert.True(Engine.RunUntil(() => heard.Any(m => m.Contains("[You]: What am I looking at right now?")) && chat.Bridge != null, 3000), string.Join("\n", heard));
                Assert.NotNull(chat.Bridge);
            }
            finally { Application.logMessageReceived -= capture; }
        }

        /// <summary>
        /// A 40 ms root span (empty parent) with StatusCode 2. The test relies on this to make the
        /// service's facility rank as Failing.
        /// </summary>
        private static Span Failing(string service) => new Span
        {
            ServiceName = service, SpanKind = 2, TraceId = Guid.NewGuid().ToString("N"), SpanId = Guid.NewGuid().ToString("N")[..16], ParentSpanId = "",
            SpanName = "GET /", StatusCode = 2, StartTime = DateTime.UtcNow, EndTime = DateTime.UtcNow.AddMilliseconds(40), DurationMs = 40,
            ResourceAttributes = new Dictionary<string, object> { ["service.name"] = service, ["service.instance.id"] = service + "-1" },
            Attributes = new Dictionary<string, object>(), Events = new List<SpanEvent>()
        };

        [Fact]
        public void IdleOrThePinSendTheCompanionToTheFailingFacilityAndActivityBringsItBack()
        {
            var boop = Grid();
            var brain = Object.FindFirstObjectByType<CinemachineBrain>();
            // The gameplay camera is kept to check it is active again once the autopilot ends.
            var gameplay = brain.ActiveVirtualCamera;
            var autopilot = boop.GetComponent<CompanionAutopilotControl>();
            var layout = Object.FindFirstObjectByType<ServiceDiagnosticsManagerControl>().LayoutEngine;
            Engine.Run(5);

            // Ten quiet minutes (after the first activity) start the exploration; a key press ends it.
            var step = Engine.FrameDelta;
            // With 10 s frames, 60 frames reach ten minutes, and 80 leave some margin.
            Engine.FrameDelta = 10f;
            try { Assert.True(Engine.RunUntil(() => autopilot.IsActive, 80)); }
            finally { Engine.FrameDelta = step; }
            // Exploration must leave the layout's auto-flatten off.
            Assert.False(layout.AutoFlatten);
            // A key held for two frames counts as activity. It ends the autopilot and hands the
            // view back to the gameplay camera.
            Keyboard.current.FindKey("w").Press();
            Engine.Run(2);
            Keyboard.current.FindKey("w").Release();
            Assert.False(autopilot.IsActive);
            Assert.Same(gameplay, brain.ActiveVirtualCamera);

            // One failing span for "payments" must yield exactly one ranked point, marked Failing,
            // within 300 frames.
            GridSession.Feed(Failing("payments"));
            var pois = Object.FindFirstObjectByType<LiveFacilityPointOfInterestProvider>();
            Assert.True(Engine.RunUntil(() => pois.GetRankedPois().Count == 1 && pois.GetRankedPois()[0].Reason == PoiReason.Failing, 300));

            // The button turns AlwaysOn on. Because the point moves while the layout settles, the
            // point's position is re-read on every check.
            Assert.Equal("clicked Canvas/CompanionAutopilot", ConsoleInput.Execute("click Canvas/CompanionAutopilot"));
            Assert.True(Object.FindFirstObjectByType<CompanionAutopilotManagerControl>().AlwaysOn);
            // The facility drifts as the layout settles; the tour follows it there.
            Assert.True(Engine.RunUntil(() => Vector3.Distance(boop.transform.position, pois.GetRankedPois()[0].WorldPosition) < 1.5f, 1200), "toured");
            Assert.Equal("CompanionFollowCamera", brain.ActiveVirtualCamera.name);

            // A second click ends the autopilot. The companion must return to within 1.55 of the
            // head, and the gameplay camera must be active again.
            ConsoleInput.Execute("click Canvas/CompanionAutopilot");
            Assert.False(autopilot.IsActive);
            Assert.True(Engine.RunUntil(() => Vector3.Distance(boop.transform.position, Head().position) <= 1.55f, 1200), "came back");
            Assert.Same(gameplay, brain.ActiveVirtualCamera);
        }
    }
}
