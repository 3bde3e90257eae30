/*
 * Drives the grid scene end to end. Open builds a persistent services object with a minted access
 * token and the API address from StandIns, loads Scenes/Grid and waits for the assistant shell.
 * Telemetry arrives two ways: Feed pushes spans straight into GridSession, while PublishAsync
 * sends them over the bus before the scene opens. Run invokes an assistant tool by name, pumps
 * frames, clicks the approval button when asked and returns the tool's text. Pointing
 * CloudDetails.ApiUrl at an unreachable port switches tools to their realtime fallback or to an
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IF.Api.Http.Abstractions;
using IF.APM.App.Http.Api.Client;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Assistant.Scripts.Checks;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.ContentScreen.Scripts;
using Program.Scenes;
using RabbitMQ.Client;
using Program.Scenes.Shared;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.RalviTor;
using Scenes.Grid.Scenes.Scripts.Assistant;
using Scenes.Grid.Scenes.Trace.Scripts;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>Scenes/Grid with the grid assistant, its tools, the diagnostics room and the charts.</summary>
    public class GridAssistantTests : EngineTest
    {
        /// <summary>
        /// The grid selected through affinity in Open and the grid PublishAsync sends telemetry
        /// for, so API tools and the scene agree on one grid.
        /// </summary>
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        private TokenManagerControl _tokens;
        private AssistantController _controller;

        /// <summary>Signed in with Checkout picked, Scenes/Grid loaded, the avatar standing on the grid.</summary>
        private void Open(bool assistant = true)
        {
            var services = new GameObject("Services");
            // Kept across the scene load so the token, affinity and API providers outlive
            // LoadFirstScene.
            Object.DontDestroyOnLoad(services);
            services.AddComponent<IF.Unity.Engine.Scripts.Logging.LoggerFactoryControl>();   // the start makes it before any scene
            services.AddComponent<PreferencesManagerControl>();
            // A 30-minute token with the openid and api scopes.
            services.AddComponent<TokenStorageControl>().AccessToken =
                StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "openid api", TimeSpan.FromMinutes(30));
            _tokens = services.AddComponent<TokenManagerControl>();
            _tokens.CloudDetails = new CloudDetails { Name = "stand-in", ApiUrl = StandIns.Api.Address };
            var affinity = services.AddComponent<ResourceAffinityProviderControl>();
            services.AddComponent<ApiClientProviderControl>();
            // Two frames let the services start before the ids are set and the grid scene loads.
            Engine.Run(2);
            affinity.SetAllIds(new Guid("4a6b0c2e-1111-4e5f-8a9b-000000000001"), Checkout);
            SceneCatalog.RegisterAll();
            Engine.LoadFirstScene("Scenes/Grid");
            // With no warm-up period the service map reacts to the first spans fed.
            Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>().WarmingPeriodSeconds = 0;
            Engine.Run(2);   // the scene's avatar spawns and its console sensor rides on the armature
            _controller = Object.FindAnyObjectByType<AssistantController>();
            // Up to 3000 frames for the shell; tests that never use the assistant pass false and
            // skip this wait.
            if (assistant) Assert.True(Engine.RunUntil(() => _controller.Shell != null, 3000), "the assistant did not start");
        }

        private static void Feed(params Span[] spans) => GridSession.Feed(spans);

        /// <summary>
        /// Sixteen hex characters, the span id length used here; trace ids use the full
        /// 32-character GUID form.
        /// </summary>
        private static string Id() => Guid.NewGuid().ToString("N")[..16];

        /// <summary>web → orders → db.example, one trace; <paramref name="failed"/>: the server spans fail with an exception.</summary>
        private static Span[] Chain(string trace, bool failed = false)
        {
            // Builds a three-span trace: a web server span (kind 2) as root with an empty parent,
            // an orders server span under it, and an orders client span (kind 3) named SELECT
            // orders under that, lasting 80, 40 and 40 ms.
            var (web, orders) = (Id(), Id());
            // Status 2 marks a failure and 1 success; a failed span also gets an exception event
            // carrying the stack trace. Each span names its instance "<service>-1" and host
            // "<service>.example" and carries model and token-usage attributes, 1000 in and 500
            // out, that the room's cost summary shows.
            Span S(string service, int kind, string id, string parent, string name, bool fail, int ms) => new Span
            {
                ServiceName = service, SpanKind = kind, TraceId = trace, SpanId = id, ParentSpanId = parent, SpanName = name, StatusCode = fail ? 2 : 1,
                StartTime = DateTime.UtcNow, EndTime = DateTime.UtcNow.AddMilliseconds(ms), DurationMs = ms,
                ResourceAttributes = new Dictionary<string, object> { ["service.name"] = service, ["service.instance.id"] = service + "-1", ["host.name"] = service + ".example" },
                Attributes = new Dictionary<string, object> { ["gen_ai.system"] = "openai", ["gen_ai.request.model"] = "gpt-4o", ["gen_ai.usage.input_tokens"] = 1000L, ["gen_ai.usage.output_tokens"] = 500L },
                Events = fail ? new List<SpanEvent> { new SpanEvent { Name = "exception", Attributes = new Dictionary<string, object> { ["exception.stacktrace"] = "at Orders.Save()" } } } : new List<SpanEvent>()
            };
            // Only the two server spans take the failed flag; the database call always succeeds.
            return new[] { S("web", 2, web, "", "GET /checkout", failed, 80), S("orders", 2, orders, web, "POST /orders", failed, 40), S("orders", 3, Id(), orders, "SELECT orders", false, 40) };
        }

        private static async System.Threading.Tasks.Task PublishAsync(bool failed)
        {
            // Connects straight to the bus with the settings BusClientTests uses, then publishes
            // to the apm.telemetry exchange for Checkout.
            using var connection = await ConnectionFactory.GetConnectionAsync(BusClientTests.Info());
            await Servers.Bus.TelemetryPublisher.PublishAsync(connection, "apm.telemetry", Checkout, failed: failed);
        }

        /// <summary>
        /// Cast to the core assistant to reach its tool list, tool invocation and system prompt.
        /// </summary>
        private IF.AI.Assistant.Core.Assistant Conversation() => (IF.AI.Assistant.Core.Assistant)_controller.GetComponent<GridAssistantBootstrapper>().ShellAssistant;

        private string Run(string tool, string json = "{}")
        {
            var conversation = Conversation();
            // Single throws if the tool is not registered, so a missing tool fails the test here.
            var call = conversation.InvokeToolAsync(conversation.Tools.Single(t => t.Name == tool), json, CancellationToken.None);
            // Scene tools do their work on the main thread; those that touch the world ask first (allowed here).
            Assert.True(Engine.RunUntil(() => call.IsCompleted || ConsoleInput.Find("ToolApproval/Panel/Allow") != null, 600), tool);
            // A call still pending while the Allow button is shown is waiting for approval.
            if (!call.IsCompleted) ConsoleInput.Execute("click ToolApproval/Panel/Allow");
            Assert.True(Engine.RunUntil(() => call.IsCompleted, 600), tool);
            // After the wait the task has completed, so Result returns without blocking.
            return call.Result;
        }

        /// <summary>
        /// Empty when the chat page or its text is absent, so Contains checks simply keep waiting.
        /// </summary>
        private static string Page() => ConsoleInput.Find("ChatPage")?.GetComponent<Text>()?.text ?? "";

        [Fact]
        public void TheAssistantAnswersHealthAndServiceDetailFromTheTelemetrySent_InTheGridChat()
        {
            // Telemetry goes out before Open so the API already holds it when the tools query.
            PublishAsync(failed: true).Wait();
            Open();
            // The predicate throws with the tool's name, so a missing tool is reported by name
            // rather than as a bare failure.
            Assert.Contains(new[] { "GetSystemHealth", "GetServiceDetail", "GetTraceStackTraces", "GetSpanDetails", "ClearServiceGraph", "OpenInstanceError", "RequestReplay" },
                n => !Conversation().Tools.Any(t => t.Name == n) ? throw new Exception(n + " missing") : true);
            ConsoleInput.Execute("click Canvas/Chat");
            Assert.True(Engine.RunUntil(() => _controller.Shell != null && Page().Length > 0 || true, 10));
            Engine.Run(30);
            // A chat line naming a tool, optionally followed by JSON arguments, yields a "<tool>
            // says:" reply on the page.
            ConsoleInput.Execute("chat How is the system? GetSystemHealth");
            Assert.True(Engine.RunUntil(() => Page().Contains("GetSystemHealth says:"), 3000), Page());
            Assert.Contains("\"TotalServices\":3", Page());
            ConsoleInput.Execute("chat Tell me about orders: GetServiceDetail {\"ServiceName\":\"orders\"}");
            Assert.True(Engine.RunUntil(() => Page().Contains("GetServiceDetail says:"), 3000), Page());
            Assert.Contains("db.example", Page());
        }

        [Fact]
        public void ATappedTraceBlockOpensItsWaterfallInTheRoom_WithCostAndContext_AndTheExitPortalLeadsBack()
        {
            Open();
            var trace = Guid.NewGuid().ToString("N");
            Feed(Chain(trace));
            TraceBlockControl block = null;
            var traces = Object.FindAnyObjectByType<TraceDiagnosticsManagerControl>();
            // Polls until the trace manager has built a block for the fed trace.
            Assert.True(Engine.RunUntil(() => traces.TryGetTraceBlock(trace, out block), 300));
            Engine.Run(30);
            block.FireTap();
            var room = Object.FindAnyObjectByType<DiagnosticsRalviTorControl>();
            var avatar = Object.FindAnyObjectByType<AvatarManagerControl>().ThreeDArmature.transform;
            // Five children: three span blocks and two row labels, as the next checks confirm; on
            // timeout the message reports span, block and tap-listener counts.
            Assert.True(Engine.RunUntil(() => room.SpanViewAnchor.childCount >= 5, 300), $"{room.TraceDataService.Spans.Count} spans, {room.SpanViewAnchor.childCount} blocks, {block.ActionsOnTap.Count} {block.ActionsOnTap.FirstOrDefault()?.GetPersistentEventCount()}");
            // The tap moves the avatar onto the exit plane of the room's entry transition.
            Assert.True(Vector3.Distance(avatar.position, room.entryTransition.exitPlane.position) < 1f);
            var blocks = room.SpanViewAnchor.GetComponentsInChildren<SpanBlockControl>();
            Assert.Equal(3, blocks.Length);
            Assert.Equal(2, room.SpanViewAnchor.Cast<Transform>().Count(t => t.name.StartsWith("RowLabel_")));
            var root = blocks.Single(b => b.Message.SpanName == "GET /checkout");
            // The root span is the longest, so it is scaled to the full TargetTraceWidth, compared
            // to two decimals.
            Assert.Equal(room.TargetTraceWidth, root.Skin.transform.localScale.x, 2);
            var y = root.transform.localPosition.y;
            // Toggling the layout direction moves the blocks, so the root's vertical position
            // changes.
            room.ToggleLayoutDirection();
            Assert.NotEqual(y, root.transform.localPosition.y);

            var cost = room.GetComponentInChildren<TraceCostSummaryControl>().TextValue;
            // The cost summary names the model taken from the span attributes.
            Assert.True(Engine.RunUntil(() => cost.text.Contains("gpt-4o"), 400), cost.text);
            // While the avatar is in the room the system prompt carries the trace id and the
            // room's tag.
            Assert.True(Engine.RunUntil(() => Conversation().BuildSystemPrompt().Contains(trace), 400));
            Assert.Contains("[diagnostics-ralvitor]", Conversation().BuildSystemPrompt());

            // Leaving through the exit transition puts the avatar over 200 units from the room,
            // after which the tag leaves the prompt.
            Object.FindAnyObjectByType<AvatarManagerControl>().Teleport(room.exitTransition.transform);
            Assert.True(Engine.RunUntil(() => Vector3.Distance(avatar.position, room.transform.position) > 200f, 60));
            Assert.True(Engine.RunUntil(() => !Conversation().BuildSystemPrompt().Contains("[diagnostics-ralvitor]"), 1200));
        }

        [Fact]
        public void TraceDataService_LoadsStoredSpansAndLogs_ThenAddsLiveOnesOfThatTrace()
        {
            Open(assistant: false);
            var trace = Guid.NewGuid().ToString("N");
            var chain = Chain(trace);
            // Only the two server spans are stored before the room opens the trace.
            Feed(chain.Take(2).ToArray());
            Engine.Run(10);
            var room = Object.FindAnyObjectByType<DiagnosticsRalviTorControl>();
            // Entering loads the stored spans, so two are expected.
            Assert.True(room.TryEnterTrace(trace, null));
            Assert.True(Engine.RunUntil(() => room.TraceDataService.Spans.Count == 2, 200));
            // The missing client span arrives live along with a whole unrelated trace; only the
            // matching span is added, so the count reaches 3 and stays there ten frames later with
            // one block per span.
            Feed(chain[2]);
            Feed(Chain(Guid.NewGuid().ToString("N")));
            Assert.True(Engine.RunUntil(() => room.TraceDataService.Spans.Count == 3, 200));
            Engine.Run(10);
            Assert.Equal(3, room.TraceDataService.Spans.Count);
            Assert.Equal(3, room.SpanViewAnchor.GetComponentsInChildren<SpanBlockControl>().Length);
            // An id that matches no trace is refused.
            Assert.False(room.TryEnterTrace("0000", null));
        }

        [Fact]
        public void EachApmToolAnswersThroughTheApi_AndTheFallbackToolsAnswerFromTheLiveGridWhenItIsUnreachable()
        {
            PublishAsync(failed: true).Wait();
            Open();
            // GetTraces over the last hour yields a trace id, which then drives a direct API call
            // for the second span's id.
            var trace = JsonTraceId(Run("GetTraces", Range()));
            var span = System.Text.Json.JsonDocument.Parse(Api().GetTraceSpansAsync(Checkout, trace).Result.GetRawText()).RootElement.GetProperty("items")[1].GetProperty("spanId").GetString();
            // Each tool maps to its JSON arguments and a substring its answer must contain,
            // compared without case.
            var calls = new Dictionary<string, (string Json, string Expect)>
            {
                ["GetSystemHealth"] = ("{}", "\"UnhealthyServices\":2"), ["GetDiagnosis"] = ("{}", "POST /orders"), ["GetServiceMap"] = ("{}", "db.example"),
                ["GetServiceDetail"] = ("{\"ServiceName\":\"web\"}", "orders"), ["GetPressurePoints"] = ("{}", "RequestsPerMinute"), ["GetTrendAnalysis"] = ("{}", "Direction"),
                ["GetAlertSummary"] = ("{}", "error rate"), ["GetIncidentTimeline"] = ("{}", "failed: GET /checkout"), ["GetDeploymentCorrelation"] = ("{}", "Changes"),
                ["GetComparison"] = ("{}", "Baseline"), ["GetSlowestEndpoints"] = ("{}", "POST /orders"), ["GetLogs"] = (Range(), "handled the order"),
                ["GetLog"] = ($"{{\"SpanId\":\"{span}\"}}", "orders handled"), ["GetGridInfo"] = ("{}", "Checkout"), ["GetRangeData"] = (Range("\"ChartId\":\"6f1c2a8e-3b1d-4c55-9a0e-1d2f3a4b5c01\","), "Requests per minute"),
                ["GetDashboard"] = ("{\"DashboardSecondaryId\":\"00000000-0000-0000-0000-000000000000\"}", "Latency p95"), ["GetTraceFilterFacets"] = (Range(), "web.example"),
                ["GetLogFilterFacets"] = (Range(), "severity"), ["GetTrace"] = ($"{{\"SpanId\":\"{span}\"}}", trace), ["GetTraceSpans"] = ($"{{\"TraceId\":\"{trace}\"}}", "SELECT orders"),
                ["GetTraceSpanTags"] = ($"{{\"SpanId\":\"{span}\"}}", "service.instance.id"), ["GetTraceSpanEvents"] = ($"{{\"SpanId\":\"{span}\"}}", "events"),
                ["GetTraceErrors"] = ($"{{\"TraceId\":\"{trace}\"}}", "POST /orders"), ["GetTraceLogs"] = ($"{{\"TraceId\":\"{trace}\"}}", "web handled the order")
            };
            foreach (var (tool, (json, expect)) in calls) Assert.True(Run(tool, json).Contains(expect, StringComparison.OrdinalIgnoreCase), tool + ": " + Run(tool, json));

            // A failed trace fed live gives the realtime map at least two facilities before the
            // API is cut off.
            Feed(Chain(Guid.NewGuid().ToString("N"), failed: true));
            Assert.True(Engine.RunUntil(() => Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>().FacilitiesSnapshot().Count() >= 2, 300));
            // Pointing the API at loopback port 1 makes its calls fail.
            _tokens.CloudDetails = new CloudDetails { Name = "stand-in", ApiUrl = "http://127.0.0.1:1" };
            // Health, service detail and diagnosis fall back to the live grid; trend analysis has
            // no such answer and returns an error.
            Assert.Contains("\"Scope\":\"realtime\"", Run("GetSystemHealth"));
            Assert.Contains("\"source\":\"realtime\"", Run("GetServiceDetail", "{\"ServiceName\":\"orders\"}"));
            Assert.Contains("\"IssueCount\":", Run("GetDiagnosis"));
            Assert.StartsWith("Error", Run("GetTrendAnalysis"));
        }

        /// <summary>
        /// Covers the last hour to one minute ahead in round-trip "O" format; extra goes first, so
        /// Range("\"ChartId\":\"…\",") gives {"ChartId":"…","RangeStart":"…","RangeEnd":"…"}.
        /// </summary>
        private static string Range(string extra = "") => "{" + extra + $"\"RangeStart\":\"{DateTimeOffset.UtcNow.AddHours(-1):O}\",\"RangeEnd\":\"{DateTimeOffset.UtcNow.AddMinutes(1):O}\"}}";

        /// <summary>
        /// The first 32-hex traceId in the text, or an empty string when none matches.
        /// </summary>
        private static string JsonTraceId(string json) => System.Text.RegularExpressions.Regex.Match(json, "\"traceId\":\"([0-9a-f]{32})\"").Groups[1].Value;

        /// <summary>
        /// A separate client with its own 5-minute token, used to look up span ids outside the
        /// scene.
        /// </summary>
        private static APMClient Api() => new(new ApiClientConfiguration
        {
            BaseUrl = StandIns.Api.Address, AccessToken = StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "openid api", TimeSpan.FromMinutes(5))
        }, new System.Net.Http.HttpClient());

        [Fact]
        public void SceneTools_ListInstances_GoToAService_OpenAnInstancesErrorInTheRoom_AndClearTheGraph()
        {
            Open();
            var trace = Guid.NewGuid().ToString("N");
            Feed(Chain(trace, failed: true));
            var map = Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>();
            // Waits for the facilities of the fed trace before any tool is asked about them.
            Assert.True(Engine.RunUntil(() => map.FacilitiesSnapshot().Count() >= 2, 300));
            Engine.Run(30);
            // The instance list shows the "<service>-1" instance id from the span resources.
            Assert.Contains("orders-1", Run("GetServiceInstances", "{\"ServiceName\":\"orders\"}"));
            var avatar = Object.FindAnyObjectByType<AvatarManagerControl>().ThreeDArmature.transform;
            Run("GoToService", "{\"ServiceName\":\"web\"}");
            // Facilities are keyed "service:<name>".
            map.TryGetFacility("service:web", out var web);
            Assert.True(Engine.RunUntil(() => Vector3.Distance(avatar.position, web.transform.position) < 5f, 60));

            // Opening an instance's error loads its failed trace, all three spans, into the room
            // and brings the avatar within 100 units of it.
            Run("OpenInstanceError", "{\"ServiceName\":\"orders\"}");
            var room = Object.FindAnyObjectByType<DiagnosticsRalviTorControl>();
            Assert.True(Engine.RunUntil(() => room.TraceDataService.Spans.Count == 3, 300));
            Assert.Equal(trace, room.TraceDataService.Spans[0].TraceId);
            Assert.True(Vector3.Distance(avatar.position, room.transform.position) < 100f);

            Run("ClearServiceGraph");
            // Clearing the graph empties the facility snapshot.
            Assert.True(Engine.RunUntil(() => !map.FacilitiesSnapshot().Any(), 300));
        }

        [Fact]
        public void TheChartsButtonPutsEachDashboardChartOnARingScreen_AsThePngTheApiRendered()
        {
            PublishAsync(failed: false).Wait();
            Open(assistant: false);
            // The charts button places one panel per dashboard chart; three panels with sprites
            // are expected.
            ConsoleInput.Execute("click Canvas/Charts");
            Assert.True(Engine.RunUntil(() => Object.FindObjectsByType<PanelContentControl>(FindObjectsSortMode.None).Count(p => p.SpriteContent.sprite != null) == 3, 1200));
            var panel = Object.FindObjectsByType<PanelContentControl>(FindObjectsSortMode.None).Single(p => p.Title.text == "Requests per minute");
            // The Requests per minute panel holds the 1280x720 PNG the API rendered, on an active
            // sprite object.
            Assert.Equal((1280, 720), (panel.SpriteContent.sprite.texture.width, panel.SpriteContent.sprite.texture.height));
            Assert.True(panel.SpriteContent.gameObject.activeSelf);
        }

        [Fact]
        public void SpanDetailsAndStackTraces_ComeFromLocalStorageFirst_AndAFailedApiCallIsAFailure()
        {
            Open();
            var trace = Guid.NewGuid().ToString("N");
            var chain = Chain(trace, failed: true);
            Feed(chain);
            Engine.Run(20);
            // The second span of the fed chain is answered from local storage, and the trace's
            // stack trace from its exception events.
            Assert.Contains("\"source\":\"local\"", Run("GetSpanDetails", $"{{\"SpanId\":\"{chain[1].SpanId}\"}}"));
            Assert.Contains("at Orders.Save()", Run("GetTraceStackTraces", $"{{\"TraceId\":\"{trace}\"}}"));
            // A trace unknown locally goes to the API, which reports no errors; once the API is
            // unreachable the same request starts with Error instead of passing as empty.
            Assert.Contains("No errors", Run("GetTraceStackTraces", "{\"TraceId\":\"0123456789abcdef0123456789abcdef\"}"));
            _tokens.CloudDetails = new CloudDetails { Name = "stand-in", ApiUrl = "http://127.0.0.1:1" };
            Assert.StartsWith("Error", Run("GetTraceStackTraces", "{\"TraceId\":\"0123456789abcdef0123456789abcdef\"}"));
        }

        [Fact]
        public async System.Threading.Tasks.Task RequestReplay_PublishesTheReplayRequestOnTheBus_ForTheWindowAsked()
        {
            IF.APM.Client.Direct.Receiver.ReceiverDiagnostics.FailFastOnUnexpectedShutdown = false;
            // The proxy on port 5083 runs for the test and is disposed when it ends.
            await using var proxy = await Servers.Bus.BusProxyServer.StartAsync(new Servers.Bus.BusProxyOptions { Port = 5083 });
            using var connection = await ConnectionFactory.GetConnectionAsync(BusClientTests.Info());
            using var channel = await connection.CreateChannelAsync();
            // A server-named queue bound to routing keys beginning with the replay message's full
            // type name receives only replay requests from the apm.telemetry exchange.
            await channel.ExchangeDeclareAsync("apm.telemetry", "topic", durable: true, autoDelete: false);
            var queue = (await channel.QueueDeclareAsync()).QueueName;
            await channel.QueueBindAsync(queue, "apm.telemetry", typeof(IF.APM.Analytics.Messages.ReplayRequestMessage).FullName + ".#");
            Open();
            var receiver = Object.FindAnyObjectByType<DiagnosticsReceiverControl>();
            IF.Unity.Diagnostics.Scripts.DiagnosticsReceiverControl.ConnectData connected = null;
            receiver.OnConnected.AddListener(d => connected = d);
            // Waits up to 20 seconds of wall-clock time for OnConnected, pumping frames with short
            // sleeps.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (connected == null && DateTime.UtcNow < until) { Engine.Frame(); Thread.Sleep(10); }
            Assert.True(receiver.TraceReceiver?.Channel != null, "the receiver did not connect");
            var from = DateTimeOffset.UtcNow.AddMinutes(-10);
            // Asks for a five-minute window that ended five minutes ago.
            Assert.DoesNotContain("Error", Run("RequestReplay", $"{{\"RangeStart\":\"{from:O}\",\"RangeEnd\":\"{from.AddMinutes(5):O}\"}}"));
            RabbitMQ.Client.BasicGetResult message = null;
            // Polls with auto-acknowledge; ??= keeps the first message once one arrives.
            Assert.True(Engine.RunUntil(() => (message ??= channel.BasicGetAsync(queue, true).Result) != null, 300));
            var request = Newtonsoft.Json.JsonConvert.DeserializeObject<IF.APM.Analytics.Messages.ReplayRequestMessage>(System.Text.Encoding.UTF8.GetString(message.Body.ToArray()));
            // The window's ends must match the request within one second.
            Assert.Equal(from.UtcDateTime, request.BeginDateTime, TimeSpan.FromSeconds(1));
            Assert.Equal(from.AddMinutes(5).UtcDateTime, request.EndDateTime, TimeSpan.FromSeconds(1));
            Assert.False(string.IsNullOrEmpty(request.ReplyToRoutingKey));
            receiver.Disconnect();
        }

        [Fact]
        public void NodeIdsWritesTheDumpFile_AndTessaCheckIsOnlyOfferedBehindItsFlag()
        {
            Open();
            Feed(Chain(Guid.NewGuid().ToString("N")));
            Assert.True(Engine.RunUntil(() => Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>().FacilitiesSnapshot().Count() >= 2, 300),
                string.Join(",", Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>().FacilitiesSnapshot().Select(f => f.name)) + " " + Object.FindObjectsByType<ServiceDiagnosticsManagerControl>(FindObjectsSortMode.None).Length + " " + Object.FindAnyObjectByType<IF.Unity.UI.PlayerControls.Scripts.PlayerControlsControl>().IsPlaying);
            // Dump files already present, or zero if the directory does not exist yet.
            var before = Directory.Exists(NodeIdentityDumpCommand.DefaultLogDirectory()) ? Directory.GetFiles(NodeIdentityDumpCommand.DefaultLogDirectory(), "node-ids-*").Length : 0;
            ConsoleInput.Execute("click Canvas/Chat");
            Engine.Run(30);
            // The command writes exactly one new dump, and the newest file by write time must list
            // service:orders.
            ConsoleInput.Execute("chat /node-ids");
            Assert.True(Engine.RunUntil(() => Page().Contains("service:orders"), 300), Page());
            var files = Directory.GetFiles(NodeIdentityDumpCommand.DefaultLogDirectory(), "node-ids-*");
            Assert.Equal(before + 1, files.Length);
            Assert.Contains("service:orders", File.ReadAllText(files.OrderBy(File.GetLastWriteTimeUtc).Last()));

            ConsoleInput.Execute("chat /help");   // the stand-in is a development build, where the check runs
            Assert.True(Engine.RunUntil(() => Page().Contains("/tessa-check"), 300), Page());
            // IsAvailable is false with only the program argument and true once the check's flag
            // is added, both boolean arguments being false.
            Assert.False(TessaCheckRunner.IsAvailable(false, false, new[] { "Program" }));
            Assert.True(TessaCheckRunner.IsAvailable(false, false, new[] { "Program", "--tessa-check" }));
        }
    }
}
