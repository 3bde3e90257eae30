/*
 * Drives Scenes/Grid end to end in the test engine without a bus. Each test first calls Open,
 * which signs in through GridSession.Open and caches the scene's receiver, service map and
 * preferences; spans and logs are then pushed straight into the receiver's private subjects by
 * reflection. S builds every span, stamping it from the wall clock plus _ahead, and Chain and Call
 * assemble small traces from it. Ahead moves the phantom detector's private clock and _ahead by
 * the same amount, so span stamps keep pace with the detector. Tests step frames with Engine.Run
 * or Engine.RunUntil and read the map through Node and Keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Preferences.Scripts;
using Scenes.Grid.Scenes.Log.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;
using Scenes.Grid.Scenes.Scripts;
using Scenes.Grid.Scenes.Scripts.Cohort;
using Scenes.Grid.Scenes.Trace.Scripts;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>043: Scenes/Grid as composed by GridScene, fed with spans and logs as the receiver hands them on.</summary>
    public class GridTests : EngineTest
    {
        /// <summary>
        /// The grid id every test in this class picks when opening the session.
        /// </summary>
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        /// <summary>
        /// Set by Open; the Log overload of Feed reads this cached receiver, so every test must
        /// call Open before feeding logs.
        /// </summary>
        private DiagnosticsReceiverControl _receiver;
        private ServiceDiagnosticsManagerControl _map;
        private PreferencesManagerControl _preferences;

        /// <summary>A signed-in session with the Checkout grid picked, then Scenes/Grid loaded.</summary>
        private void Open(float warming = 0f)
        {
            // Builds the services object, picks the Checkout grid under the default environment
            // and loads Scenes/Grid; the returned preferences let tests change settings
            // afterwards.
            _preferences = GridSession.Open(Checkout);
            _receiver = Object.FindAnyObjectByType<DiagnosticsReceiverControl>();
            _map = Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>();
            // The default of zero lets facilities appear as soon as spans are processed; the
            // service map test passes one second so it can first see an empty map.
            _map.WarmingPeriodSeconds = warming;
            // Steps two frames after the warming period is set, before any test feeds data.
            Engine.Run(2);
        }

        /// <summary>
        /// Delegates to GridSession.Feed, which finds the receiver itself, unlike the Log overload
        /// below, which uses the cached one.
        /// </summary>
        private static void Feed(params Span[] spans) => GridSession.Feed(spans);

        private void Feed(params Log[] logs)
        {
            // GetField returns null if the private field is not found, and GetValue on that null
            // then throws, so a renamed field fails the test here rather than silently dropping
            // logs.
            var subject = (Subject<Log>)typeof(DiagnosticsReceiverControl).GetField("_logReceived", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(_receiver);
            foreach (var log in logs) subject.OnNext(log);
        }

        /// <summary>
        /// A GUID in "N" format is 32 lowercase hex characters; the first 16 give a span id of the
        /// W3C trace-context shape.
        /// </summary>
        private static string Id() => Guid.NewGuid().ToString("N")[..16];

        /// <summary>web (server) → orders (server) → orders calls db.example:5432 (client), one trace.</summary>
        private Span[] Chain(string trace = null, bool failed = false)
        {
            // A fresh 32-character id unless the caller passes one, so separate Chain calls make
            // separate traces.
            trace ??= Guid.NewGuid().ToString("N");
            // Both ids are kept so the child spans can name them as parents; the root web span has
            // an empty parent.
            var (web, orders) = (Id(), Id());
            return new[]
            {
                S("web", 2, trace, web, "", "GET /checkout", failed),
                S("orders", 2, trace, orders, web, "POST /orders", failed),
                S("orders", 3, trace, Id(), orders, "SELECT orders", false, ("server.address", "db.example"), ("server.port", 5432L), ("db.system", "postgresql"))
            };
        }

        /// <summary>How far the spans are stamped ahead of the wall clock, as the phantom detector's clock is moved on.</summary>
        private TimeSpan _ahead;

        /// <summary>
        /// Kinds and status follow the OTLP enums: kind 2 is server, 3 client, 4 producer, 5
        /// consumer; status 2 is error and 1 is ok. Start is now plus _ahead, end is 40 ms later.
        /// Each service gets instance "name-1" and host "name.example", which the facility test
        /// looks for. ToDictionary throws if two attributes share a key.
        /// </summary>
        private Span S(string service, int kind, string trace, string id, string parent, string name, bool failed, params (string, object)[] attributes) => new Span
        {
            ServiceName = service, SpanKind = kind, TraceId = trace, SpanId = id, ParentSpanId = parent, SpanName = name,
            StatusCode = failed ? 2 : 1, StartTime = DateTime.UtcNow + _ahead, EndTime = DateTime.UtcNow + _ahead.Add(TimeSpan.FromMilliseconds(40)), DurationMs = 40,
            ResourceAttributes = new Dictionary<string, object> { ["service.name"] = service, ["service.instance.id"] = service + "-1", ["host.name"] = service + ".example" },
            Attributes = attributes.ToDictionary(a => a.Item1, a => a.Item2), Events = new List<SpanEvent>()
        };

        /// <summary>
        /// Null when the map has no facility under the key, so assertions can wait for a node to
        /// appear or disappear.
        /// </summary>
        private GameObject Node(string key) => _map.TryGetFacility(key, out var node) ? node : null;

        /// <summary>
        /// Sorted so an expected array can be compared in order, e.g. the dependency key first,
        /// then "service:orders", then "service:web".
        /// </summary>
        private List<string> Keys() => _map.FacilitiesSnapshot().Select(_map.GetFacilityKey).OrderBy(k => k).ToList();

        [Fact]
        public void ServiceMap_DrawsServicesDependencyAndEdgesFromSpans_AfterWarming_AndPrunesIdleNodes()
        {
            Open(warming: 1f);
            // A short idle limit lets all three nodes be pruned within the final 900-frame wait
            // once no more spans arrive.
            _preferences.Value.IdleServiceRemovalSeconds = 2;
            Feed(Chain());
            // Thirty frames into the one-second warming period the map is still expected to be
            // empty.
            Engine.Run(30);
            Assert.Empty(Keys());
            // RunUntil returns false on timeout; the message lists whatever keys were drawn.
            Assert.True(Engine.RunUntil(() => Keys().Count == 3, 300), string.Join(",", Keys()));
            // The dependency key comes from the client span's server.address and port; only its
            // "dependency:" prefix is fixed here.
            var dependency = Keys().Single(k => k.StartsWith("dependency:"));
            Assert.Equal(new[] { dependency, "service:orders", "service:web" }, Keys());
            // Edges run from caller to callee: web to orders, then orders to the database
            // dependency.
            Assert.True(Node("service:web").GetComponent<DirectedGraphEdgeManagerControl>().EdgeExists("service:orders"));
            Assert.True(Node("service:orders").GetComponent<DirectedGraphEdgeManagerControl>().EdgeExists(dependency));
            Assert.True(Engine.RunUntil(() => Keys().Count == 0, 900));
        }

        [Fact]
        public void SimulateDataPreference_FillsTheGridWithoutABus()
        {
            Open();
            (_preferences.Value.SimulateData, _preferences.Value.SimulatedFacilityCount) = (true, 2);
            // Invoking OnLoaded republishes the edited preferences so the scene reacts as if they
            // had just been loaded.
            _preferences.OnLoaded.Invoke(_preferences.Value);
            Assert.True(Engine.RunUntil(() => Keys().Any(k => k.Contains("if-gsim")) && Object.FindObjectsByType<TraceBlockControl>(FindObjectsSortMode.None).Length > 0
                && Object.FindObjectsByType<LogBlockControl>(FindObjectsSortMode.None).Length > 0, 300), string.Join(",", Keys()));
            // A null connection shows the facilities, trace blocks and log blocks all came from
            // the simulation and not from a bus.
            Assert.Null(_receiver.Connection);
        }

        [Fact]
        public void Facility_KeepsStatisticsInstancesAndErrorState_AndShowsThemOnItsLabels()
        {
            Open();
            Feed(Chain());
            // The failed chain marks the web and orders server spans as errors but not the
            // database client span.
            Feed(Chain(failed: true));
            Assert.True(Engine.RunUntil(() => Node("service:orders") != null, 120));
            Engine.Run(2);
            var orders = Node("service:orders").GetComponent<GenericFacilityControl>();
            var snapshot = orders.Statistics.GetSnapshot();
            // Orders owns two spans per chain, its server span and its client call, so two chains
            // give 4; only the failed POST /orders counts as an error, giving 1.
            Assert.Equal((4L, 1L), (snapshot.TotalSpans, snapshot.TotalErrors));
            Assert.True(orders.IsInErrorState);
            // Passes if the instance id shows either in the collection's string form or among its
            // snapshot's ids.
            Assert.Contains("orders-1", orders.Instances.ToString() + string.Join(",", orders.Instances.Snapshot().Select(i => i.InstanceId)));
            Assert.True(orders.ErrorNeon.activeSelf);
            // Asserts that the two success neons are not both lit.
            Assert.False(Node("service:web").GetComponent<GenericFacilityControl>().SuccessNeon.activeSelf && orders.SuccessNeon.activeSelf);
            Assert.Equal("orders", orders.TagValues[0].GetComponent<TMPro.TextMeshPro>().text);
        }

        [Fact]
        public void ClientLayout_SpreadsNodesApart_AndHoldsAnOccupiedFacility()
        {
            Open();
            Feed(Chain());
            Assert.True(Engine.RunUntil(() => Keys().Count == 3, 120));
            var layout = Object.FindAnyObjectByType<ForceDirectedLayoutEngine>();
            var (web, orders) = (Node("service:web"), Node("service:orders"));
            Assert.True(layout.HasNode(web) && layout.HasNode(orders));
            Engine.Run(120);
            // After 120 frames the force-directed layout is expected to have pushed the two
            // services more than one unit apart.
            Assert.True(Vector3.Distance(web.transform.position, orders.transform.position) > 1f);

            var facility = orders.GetComponent<GenericFacilityControl>();
            // Selecting occupies the facility and registers one holder with the layout, which then
            // keeps the node in place.
            facility.OnSelect();
            Assert.True(facility.IsOccupied);
            Assert.Equal(1, layout.FacilityHolderCount(orders));
            var held = orders.transform.position;
            Engine.Run(60);
            // Exact equality: sixty frames of layout must not move a held node at all.
            Assert.Equal(held, orders.transform.position);
            facility.OnUnselect();
            // Unselecting clears both the occupied flag and the holder.
            Assert.Equal((false, 0), (facility.IsOccupied, layout.FacilityHolderCount(orders)));
        }

        [Fact]
        public void ExitPortal_IsPinnedOnTheRootRingWhileVisited_AndLingersAfter_CameraTargetsFollowTheNodes()
        {
            Open();
            Feed(Chain());
            Assert.True(Engine.RunUntil(() => Keys().Count == 3, 120));
            var group = Object.FindAnyObjectByType<CohortServiceCameraTargetGroupProvider>().GetCohortCameraGroup();
            // One camera target per drawn facility, so three here.
            Assert.Equal(3, group.GetComponent<Unity.Cinemachine.CinemachineTargetGroup>().Targets.Count);

            // Shortened so the lingering portal goes away within the later 120-frame wait.
            _map.ExitPortalLingerSeconds = 1f;
            var (web, orders) = (Node("service:web").GetComponent<GenericFacilityControl>(), Node("service:orders").GetComponent<GenericFacilityControl>());
            // Web is selected before orders; both get offsets on the root ring.
            web.OnSelect();
            orders.OnSelect();
            Engine.Run(1);
            Assert.True(orders.ExitPortal.activeSelf);
            // The exit portal sits exactly at the portal container plus the facility's ring
            // offset.
            Assert.Equal(_map.FacilityPortalContainer.position + orders.ExitPortalRingOffset, orders.ExitPortal.transform.position);
            Assert.Equal(15f, web.ExitPortalRingOffset.magnitude, 3);
            // The ring has radius 15 and the two selected facilities sit 30 degrees apart on it.
            Assert.Equal(30f, Vector3.Angle(web.ExitPortalRingOffset, orders.ExitPortalRingOffset), 1);
            orders.OnUnselect();
            Engine.Run(1);
            // One frame after unselecting, the portal is still shown; it is only hidden after the
            // linger time.
            Assert.True(orders.ExitPortal.activeSelf);
            Assert.True(Engine.RunUntil(() => !orders.ExitPortal.activeSelf, 120));

            _map.BeginClear();
            Assert.True(Engine.RunUntil(() => Keys().Count == 0, 10));
            // Targets may remain in the group, but none may still point at a live object once the
            // map is cleared.
            Assert.Empty(group.GetComponent<Unity.Cinemachine.CinemachineTargetGroup>().Targets.Where(t => t.Object != null));
        }

        [Fact]
        public void TraceFeed_MakesOneBlockPerTrace_WithItsStageLook_TrailAndHighlight()
        {
            Open();
            var traces = Object.FindAnyObjectByType<TraceDiagnosticsManagerControl>();
            var (ok, failed) = (Chain(), Chain(failed: true));
            Feed(ok);
            Feed(failed);
            // The failed trace is fed second, so once its block exists the first one is expected
            // too.
            Assert.True(Engine.RunUntil(() => traces.TryGetTraceBlock(failed[0].TraceId, out _), 120));
            Engine.Run(2);
            Assert.True(traces.TryGetTraceBlock(ok[0].TraceId, out var okBlock));
            traces.TryGetTraceBlock(failed[0].TraceId, out var failedBlock);
            // Every span of a chain, including the database client span, lands in its trace's
            // block.
            Assert.Equal((3, 3), (okBlock.SpanCount, failedBlock.SpanCount));
            // The root is the span with an empty parent, here the web server span.
            Assert.Equal("GET /checkout", okBlock.RootSpan.SpanName);
            Assert.True(failedBlock.HasErrors());
            Assert.False(okBlock.HasErrors());
            Assert.Equal(traces.FailedMaterial, failedBlock.Skin.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.NotEqual(traces.FailedMaterial, okBlock.Skin.GetComponent<MeshRenderer>().sharedMaterial);

            var trail = traces.TraceTrail;
            Assert.True(trail.TryGetPosition("GET /checkout", out var at));
            // Both traces share the root name "GET /checkout", so the trail position may belong to
            // either block.
            Assert.True(at == okBlock.transform || at == failedBlock.transform);
            traces.TraceHighlighter.SetHighlight("GET /checkout", true);
            Assert.True(traces.TraceHighlighter.IsHighlighted("GET /checkout"));
            // Highlighting is per span name: the orders name stays unhighlighted.
            Assert.False(traces.TraceHighlighter.IsHighlighted("POST /orders"));

            okBlock.DestroyRequested = true;
            // okBlock == null uses Unity's overloaded equality, which is true once the object is
            // destroyed.
            Assert.True(Engine.RunUntil(() => !traces.TryGetTraceBlock(ok[0].TraceId, out _) && okBlock == null, 120));
        }

        [Fact]
        public void TraceFeed_APublishedMessageThatIsThenProcessed_ReadsProcessed()
        {
            Open();
            var traces = Object.FindAnyObjectByType<TraceDiagnosticsManagerControl>();
            var (trace, send) = (Guid.NewGuid().ToString("N"), Id());
            // A producer span (kind 4) from orders, then a shipments server span whose parent is
            // the publish.
            Feed(S("orders", 4, trace, send, "", "orders publish", false));
            Feed(S("shipments", 2, trace, Id(), send, "shipments process", false));
            TraceBlockControl block = null;
            Assert.True(Engine.RunUntil(() => traces.TryGetTraceBlock(trace, out block) && block.SpanCount == 2, 120));
            // A publish followed by a processing span raises the block's highest stage to
            // Processed.
            Assert.Equal(OperationStage.Processed, block.HighestStage);
        }

        [Fact]
        public void TraceFeed_ATraceIdThatIsNotHex_StillGetsABlock()
        {
            Open();
            var traces = Object.FindAnyObjectByType<TraceDiagnosticsManagerControl>();
            // Not 32 hex characters, so the block must not depend on the trace id parsing as hex.
            var trace = "checkout-order-4711-placed-by-the-web-shop";
            Feed(S("web", 2, trace, Id(), "", "GET /checkout", false));
            Assert.True(Engine.RunUntil(() => traces.TryGetTraceBlock(trace, out _), 120));
        }

        [Fact]
        public void LogFeed_CollectsATracesLogsInOneBlock_WithTheirHighestSeverity()
        {
            Open();
            var logs = Object.FindAnyObjectByType<LogDiagnosticsManagerControl>();
            var trace = Guid.NewGuid().ToString("N");
            // Every log shares the one trace id and gets its own span id.
            Log L(int severity, string body) => new Log
            {
                ServiceName = "orders", TraceId = trace, SpanId = Id(), Timestamp = DateTime.UtcNow, SeverityNumber = severity, SeverityText = body, Body = body,
                ResourceAttributes = new Dictionary<string, object> { ["host.name"] = "orders.example" }, Attributes = new Dictionary<string, object>()
            };
            // OTel severity numbers: 9 is INFO, 13 WARN, 17 ERROR, so the highest is 17 whatever
            // the order.
            Feed(L(9, "order placed"), L(17, "payment refused"), L(13, "retrying"));
            // A log without a trace id; the Single below requires that it produces no second
            // block.
            Feed(new Log { ServiceName = "orders", Body = "no trace", Timestamp = DateTime.UtcNow, SeverityNumber = 9 });
            Assert.True(Engine.RunUntil(() => Object.FindObjectsByType<LogBlockControl>(FindObjectsSortMode.None).Any(b => b.LogCount == 3), 120));
            Engine.Run(2);
            var block = Object.FindObjectsByType<LogBlockControl>(FindObjectsSortMode.None).Single();
            Assert.Equal(17, block.HighestSeverity);
            Assert.Equal(logs.ErrorMaterial, block.Skin.GetComponent<MeshRenderer>().sharedMaterial);
        }

        [Fact]
        public void FallingBlocks_FallFromThePoolAndGoBackBelowTheFloor()
        {
            Open();
            // A pooled cube placed two units above the floor.
            var cube = FallingBlockPool.Get(new Vector3(0f, 2f, 0f), 0.3f, null, null);
            Assert.True(cube.activeSelf);
            Engine.Run(6);
            // After six frames it is expected to have dropped below its start yet stay at or above
            // zero.
            Assert.InRange(cube.transform.position.y, 0f, 1.5f);
            // Going inactive marks the cube as handed back to the pool.
            Assert.True(Engine.RunUntil(() => !cube.activeSelf, 60));
        }

        [Fact]
        public void CameraFraming_FramesTheServices_AndHoldsStillWhilePaused()
        {
            Open();
            var camera = Camera.main.transform;
            Feed(Chain());
            Assert.True(Engine.RunUntil(() => Keys().Count == 3, 120));
            Engine.Run(2);
            var framed = camera.position;
            // The framed position must differ from this point once the services are drawn.
            Assert.NotEqual(new Vector3(0f, 150f, -300f), framed);
            // While paused, moving a node 500 units must leave the camera where it was.
            Object.FindAnyObjectByType<IF.Unity.UI.PlayerControls.Scripts.PlayerControlsControl>().Pause(false);
            Engine.Run(1);
            Node("service:web").transform.position += new Vector3(500f, 0f, 0f);
            Engine.Run(2);
            Assert.Equal(framed, camera.position);
            Object.FindAnyObjectByType<IF.Unity.UI.PlayerControls.Scripts.PlayerControlsControl>().Play(false);
            Engine.Run(2);
            // Once playing again, the camera reframes around the moved node.
            Assert.NotEqual(framed, camera.position);
        }

        [Fact]
        public void ConsumableControls_HighlightFollowTeleportAndReturn_AtAPublisherConsole()
        {
            Open();
            var traces = Object.FindAnyObjectByType<TraceDiagnosticsManagerControl>();
            var orders = Chain();
            // The tracked consumable type is what the console's H, F, T and B keys act on; here it
            // matches the root span's name.
            orders[0].Attributes["immersive.tracked-consumable-type"] = "GET /checkout";
            Feed(orders);
            Assert.True(Engine.RunUntil(() => traces.TryGetTraceBlock(orders[0].TraceId, out _) && Node("service:orders") != null, 120));
            var console = Object.FindAnyObjectByType<ConsumableBlockFocusControl>();
            Engine.Run(60);   // the avatar carrying the console sensor has landed
            var start = console.transform.position;
            // The publisher is set down at the console so its sensor meets it.
            PublisherAt(start, orders[0]);

            // Each Press holds the key for exactly one frame.
            Press("H");
            Assert.True(traces.TraceHighlighter.IsHighlighted("GET /checkout"));
            Press("F");
            Engine.Run(1);
            // F switches to the following camera one frame later.
            Assert.True(console.FollowingCamera.gameObject.activeSelf);
            Press("T");
            Assert.False(console.FollowingCamera.gameObject.activeSelf);
            traces.TryGetTraceBlock(orders[0].TraceId, out var target);
            // T drops following and moves the console to within ten units of the trace block.
            Assert.True(Vector3.Distance(console.transform.position, target.transform.position) < 10f, console.transform.position + " " + target.transform.position);
            Press("B");
            // B returns the console to within half a unit of where it stood.
            Assert.True(Vector3.Distance(start, console.transform.position) < 0.5f, start + " " + console.transform.position);
        }

        [Fact]
        public void ConsumableControls_BackWhileFollowing_ReturnsToTheMainCamera()
        {
            Open();
            var traces = Object.FindAnyObjectByType<TraceDiagnosticsManagerControl>();
            var orders = Chain();
            orders[0].Attributes["immersive.tracked-consumable-type"] = "GET /checkout";
            Feed(orders);
            Assert.True(Engine.RunUntil(() => traces.TryGetTraceBlock(orders[0].TraceId, out _) && Node("service:orders") != null, 120));
            var console = Object.FindAnyObjectByType<ConsumableBlockFocusControl>();
            Engine.Run(60);   // the avatar carrying the console sensor has landed
            PublisherAt(console.transform.position, orders[0]);

            Press("F");
            Engine.Run(1);
            Assert.True(console.FollowingCamera.gameObject.activeSelf);
            Press("B");
            // Back while following switches off the following camera and brings the main camera
            // back.
            Assert.False(console.FollowingCamera.gameObject.activeSelf);
            Assert.True(console.MainCamera.gameObject.activeSelf);
        }

        [Fact]
        public void ConsumableControls_TurningOneTypeOff_KeepsAnotherTypeHighlighted()
        {
            Open();
            var traces = Object.FindAnyObjectByType<TraceDiagnosticsManagerControl>();
            var orders = Chain();
            orders[0].Attributes["immersive.tracked-consumable-type"] = "GET /checkout";
            // Two types on one trace, so the two highlights can be told apart.
            orders[1].Attributes["immersive.tracked-consumable-type"] = "POST /orders";
            Feed(orders);
            Assert.True(Engine.RunUntil(() => traces.TryGetTraceBlock(orders[0].TraceId, out _) && Node("service:orders") != null, 120));
            var console = Object.FindAnyObjectByType<ConsumableBlockFocusControl>();
            Engine.Run(60);   // the avatar carrying the console sensor has landed
            // A publisher per tagged span, each followed by H; the second carries POST /orders.
            foreach (var order in orders.Take(2))
            {
                PublisherAt(console.transform.position, order);
                Press("H");
            }

            Press("H");   // POST /orders off again
            Assert.False(traces.TraceHighlighter.IsHighlighted("POST /orders"));
            Assert.True(traces.TraceHighlighter.IsHighlighted("GET /checkout"));
            // With one type still highlighted, the highlighter object stays active.
            Assert.True(traces.TraceHighlighter.gameObject.activeSelf);
        }

        [Fact]
        public void ConsumerBlock_ShowsActivityUntilNoMessageHasComeForItsIdleLimit()
        {
            Open();
            var orders = Chain();
            Feed(orders);
            Assert.True(Engine.RunUntil(() => Node("service:orders") != null, 120));
            // The consumer is assembled by hand with plain objects standing in for its visuals and
            // labels.
            var consumer = new GameObject("Consumer orders").AddComponent<ConsumerBlockControl>();
            consumer.Parent = Node("service:orders").GetComponent<GenericFacilityControl>();
            (consumer.ActivityAmbiance, consumer.HightlightIndicator) = (new GameObject("Ambiance"), new GameObject("Highlight"));
            (consumer.ConsumableTypeValue, consumer.ConsumerTypeValue, consumer.StopWatchValue) = (Label(), Label(), Label());
            // Idle after one second without a message.
            consumer.MaxSecondsBeforeIdle = 1;
            // Setting a message starts activity, shown by the ambiance after two frames.
            consumer.Message = orders[0];
            Engine.Run(2);
            Assert.True(consumer.ActivityAmbiance.activeSelf);

            // Waits 1.1 s of wall-clock time, just past the one-second limit, then one frame for
            // the consumer to react.
            System.Threading.Thread.Sleep(1100);
            Engine.Run(1);
            Assert.False(consumer.ActivityAmbiance.activeSelf);
            // TextMeshProUGUI labels so the consumer has text targets to write into.
            static TMPro.TMP_Text Label() => new GameObject("Label").AddComponent<TMPro.TextMeshProUGUI>();
        }

        [Fact]
        public void PhantomDetector_ShowsACalledHostThatNeverAnswers_AndClearsItOnceItAnswers()
        {
            Open();
            var detector = Object.FindAnyObjectByType<PhantomDetectorControl>();
            Feed(S("web", 2, Guid.NewGuid().ToString("N"), Id(), "", "GET /pay", false));   // the watch starts
            Engine.Run(60);
            // The detector and the span stamps move 65 s on together before the unanswered call
            // arrives.
            Ahead(65);
            Feed(Call(answered: false));
            Engine.Run(60);
            // Straight after the call, nothing is reported yet.
            Assert.Empty(detector.Findings());
            Ahead(65);   // past the threshold with no answer

            Assert.True(Engine.RunUntil(() => detector.Findings().Count > 0, 600));
            var finding = Assert.Single(detector.Findings());
            // The phantom node is keyed by the call's server.address, and the reason names a call
            // never answered.
            Assert.Equal(("dependency:billing.local", "NeverAnswered"), (finding.NodeId, finding.Reason));
            Assert.True(Node(finding.NodeId).GetComponent<GenericFacilityControl>().ShowsAsPhantom);

            // The same call now has a billing server span answering it.
            Feed(Call(answered: true));
            Engine.Run(60);
            Ahead(6);   // the next build
            Assert.True(Engine.RunUntil(() => detector.Findings().Count == 0, 600));
            // Passes if the node was removed or no longer shows as a phantom.
            Assert.False(Node(finding.NodeId) is { } node && node.GetComponent<GenericFacilityControl>().ShowsAsPhantom);
        }

        /// <summary>The detector's evaluation clock (a stopwatch on an anchor) is moved on instead of waiting out its window.</summary>
        private void Ahead(int seconds)
        {
            const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var detector = Object.FindAnyObjectByType<PhantomDetectorControl>();
            // Both fields are private, so this depends on the detector holding its clock in _clock
            // and the clock holding a DateTimeOffset in _anchor.
            var clock = typeof(PhantomDetectorControl).GetField("_clock", Private).GetValue(detector);
            var anchor = clock.GetType().GetField("_anchor", Private);
            anchor.SetValue(clock, (DateTimeOffset)anchor.GetValue(clock) + TimeSpan.FromSeconds(seconds));
            // _ahead is never reset within a test, so S keeps stamping at the sum of all moves,
            // e.g. 65 + 65 + 6 = 136 s in the phantom test.
            _ahead += TimeSpan.FromSeconds(seconds);
        }

        /// <summary>web calls billing.local (client span); when answered, billing's server span answers the call.</summary>
        private Span[] Call(bool answered)
        {
            var (trace, call) = (Guid.NewGuid().ToString("N"), Id());
            // A client span (kind 3) with no parent naming billing.local as address and billing as
            // peer service.
            var web = S("web", 3, trace, call, "", "GET /pay", false, ("server.address", "billing.local"), ("peer.service", "billing"));
            // The answering server span's parent is the call, which is what pairs it with the
            // call.
            return answered ? new[] { web, S("billing", 2, trace, Id(), call, "GET /pay", false) } : new[] { web };
        }

        /// <summary>A publisher block of the orders facility carrying the message, set down where the console sensor meets it.</summary>
        private void PublisherAt(Vector3 position, Span message)
        {
            var publisher = new GameObject("Publisher orders", typeof(BoxCollider), typeof(PublisherBlockControl));
            // A trigger collider, so the console's sensor is expected to meet it without any
            // physical push.
            publisher.GetComponent<BoxCollider>().isTrigger = true;
            // Throws if the orders facility is not drawn yet, so callers first wait for it.
            publisher.GetComponent<PublisherBlockControl>().Parent = Node("service:orders").GetComponent<GenericFacilityControl>();
            publisher.GetComponent<PublisherBlockControl>().Message = message;
            publisher.transform.position = position;
            // Two frames let the scene register the block before the next key press.
            Engine.Run(2);
        }

        /// <summary>A key pressed for a frame and released on the next, as the console's `key` line does.</summary>
        private static void Press(string key)
        {
            // Presses the key through the console's key line and holds it for one frame.
            ConsoleInput.Execute("key " + key);
            Engine.Run(1);
            Action release = () => UnityEngine.InputSystem.Keyboard.current.FindKey(key).Release();
            // The release runs before the next frame and is removed again, so later frames are
            // untouched and the key reads as pressed exactly once.
            Engine.BeforeFrame += release;
            Engine.Run(1);
            Engine.BeforeFrame -= release;
        }
    }
}
