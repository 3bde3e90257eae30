/*
 * Engine-level tests of the Unity side, run through the EngineTest harness. They open a grid
 * session, drive the scene with ConsoleInput commands and wait for frame-by-frame effects with
 * Engine.RunUntil. OpenChat, Page and Ask make up the path the chat tests share: open the grid
 * with its assistant, click the chat button, then type a line and wait until the page text holds
 * an expected phrase. Other tests cover exhausted energy, filter facets from published telemetry,
 * tool approval with chart data, log-level filtering, the assistant's line queue, the start entry
 * point's exit code and the telemetry store's hour of retention.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Chat.VuplexBridge.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using Servers.Api;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>The model stand-in's tool choice, energy, facets, charts; a turn that finished at once, who asked, log levels, the start.</summary>
    public class AssistantAndServerSlipsTests : EngineTest
    {
        /// <summary>
        /// Grid id that the sessions open and that telemetry is published for.
        /// </summary>
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        /// <summary>
        /// Key under which the energy test sets an entry in AssistantArea.LiveEnergy and later
        /// removes it.
        /// </summary>
        private static readonly Guid CheckoutInstance = new("5e8d2a10-3333-4b7c-9d0e-000000000001");

        /// <summary>Scenes/Grid on Checkout with its assistant started and the chat page open.</summary>
        private static AssistantController OpenChat(bool chat = true)
        {
            new GameObject("Logging", typeof(LoggerFactoryControl));
            GridSession.Open(Checkout);
            var controller = Object.FindAnyObjectByType<AssistantController>();
            // Fails with a message unless the controller gets a Shell within the wait.
            Assert.True(Engine.RunUntil(() => controller.Shell != null, 3000), "the assistant did not start");
            if (chat)
            {
                // The page counts as open once a ChatWindowHost exists and has a Bridge.
                ConsoleInput.Execute("click Canvas/Chat");
                Assert.True(Engine.RunUntil(() => Object.FindAnyObjectByType<ChatWindowHost>()?.Bridge != null, 1200), "the chat page did not open");
            }
            return controller;
        }

        /// <summary>
        /// Text of the ChatPage's Text component, or empty when either is missing, so callers can
        /// use Contains without null checks.
        /// </summary>
        private static string Page() => ConsoleInput.Find("ChatPage")?.GetComponent<Text>()?.text ?? "";

        private static void Ask(string line, string expect)
        {
            ConsoleInput.Execute("chat " + line);
            // On failure the page text itself is the assertion message, which shows what was
            // answered instead.
            Assert.True(Engine.RunUntil(() => Page().Contains(expect), 3000), Page());
        }

        [Fact]
        public void TheModelStandIn_CallsTheLongestToolNameInThePrompt()
        {
            OpenChat();
            // The line names GetTraceErrors, whose name contains GetTrace; the answer must come
            // from GetTraceErrors and never from the shorter GetTrace or GetTraces.
            Ask("Which spans failed? GetTraceErrors {\"TraceId\":\"0af7651916cd43dd8448eb211c80319c\"}", "GetTraceErrors says:");
            Ask("And its spans? GetTraceSpans {\"TraceId\":\"0af7651916cd43dd8448eb211c80319c\"}", "GetTraceSpans says:");
            Assert.DoesNotContain("GetTrace says:", Page());
            Assert.DoesNotContain("GetTraces says:", Page());
        }

        [Fact]
        public void A429BringsTheEnergySliderToZero_AndEnteringAgainReportsTheLiveLevel()
        {
            OpenChat();
            var energy = Object.FindAnyObjectByType<EnergyStateControl>();
            var context = Object.FindAnyObjectByType<DesktopConfigurationProviderControl>();
            // Waits until the slider is above half and the configuration is loaded, so the later
            // drop to zero can only come from the chat turn.
            Assert.True(Engine.RunUntil(() => energy.EnergyBar.value > 0.5f && context.IsConfigured, 600));
            // Live energy for the checkout instance becomes level 0 with a reset 15 minutes ahead;
            // finally removes the entry so no later test sees it.
            AssistantArea.LiveEnergy[CheckoutInstance] = (0, DateTimeOffset.UtcNow.AddMinutes(15));
            try
            {
                ConsoleInput.Execute("chat Are you there?");
                // Any chat line now takes the slider to exactly 0 and the state to Exhausted.
                Assert.True(Engine.RunUntil(() => energy.EnergyBar.value == 0f, 3000), $"slider at {energy.EnergyBar.value}");
                Assert.Equal(IF.APM.App.Http.Api.Client.EnergyState.Exhausted, energy.CurrentState);

                // Deactivating and reactivating the configuration control makes it enter again,
                // and the energy it then holds must be the live level 0.
                context.gameObject.SetActive(false);
                context.gameObject.SetActive(true);
                Assert.True(Engine.RunUntil(() => context.Value?.Energy?.Level == 0, 600), $"entered with {context.Value?.Energy?.Level}");
            }
            finally
            {
                AssistantArea.LiveEnergy.TryRemove(CheckoutInstance, out _);
            }
        }

        [Fact]
        public void TheApiFacetsBecomeFilters_AndAChosenHostKeepsOnlyItsTracesOnTheGrid()
        {
            // Publishes telemetry for Checkout to apm.telemetry and waits for it; the using block
            // disposes the connection afterwards.
            using (var connection = ConnectionFactory.GetConnectionAsync(BusClientTests.Info()).Result)
                Servers.Bus.TelemetryPublisher.PublishAsync(connection, "apm.telemetry", Checkout).Wait();
            GridSession.Open(Checkout);
            Engine.Run(2);
            // Finds a filter option by its displayed text among those that are active and enabled.
            ConsumableFilterOptionControl Option(string text) => Object.FindObjectsByType<ConsumableFilterOptionControl>(FindObjectsSortMode.None)
                .FirstOrDefault(o => o.Text.text == text && o.isActiveAndEnabled);
            // Counts condition checks so that Canvas/Filters is clicked again every 120 checks
            // until the web.example option shows up.
            var frame = 0;
            Assert.True(Engine.RunUntil(() =>
            {
                if (frame++ % 120 == 0) ConsoleInput.Execute("click Canvas/Filters");
                return Option("web.example") != null;
            }, 2400), string.Join(", ", Object.FindObjectsByType<ConsumableFilterOptionControl>(FindObjectsSortMode.None).Select(o => o.Text.text)));
            // A db.system facet is offered as an option, while service.name=web is not.
            Assert.NotNull(Option("db.system=postgresql"));
            Assert.Null(Option("service.name=web"));

            Option("web.example").IncludeButton.OnSelect();
            // Builds a root span (empty ParentSpanId) whose host.name is the service plus
            // ".example", so only the web spans match the chosen web.example host.
            Span S(string service) => new Span
            {
                ServiceName = service, SpanKind = 2, TraceId = Guid.NewGuid().ToString("N"), SpanId = Guid.NewGuid().ToString("N")[..16], ParentSpanId = "",
                SpanName = "GET /" + service, StatusCode = 1, StartTime = DateTime.UtcNow.AddMilliseconds(-40), EndTime = DateTime.UtcNow, DurationMs = 40,
                Events = new List<SpanEvent>(), Attributes = new Dictionary<string, object>(),
                ResourceAttributes = new Dictionary<string, object> { ["service.name"] = service, ["host.name"] = service + ".example" }
            };
            // Two web spans and one orders span; only the two web traces may stay on the grid.
            GridSession.Feed(S("web"), S("orders"), S("web"));
            string[] Blocks() => Object.FindObjectsByType<TraceBlockControl>(FindObjectsSortMode.None).Select(b => b.RootSpan?.SpanName).ToArray();
            Assert.True(Engine.RunUntil(() => Blocks().Length >= 2, 300), string.Join(", ", Blocks()));
            // Extra frames after two blocks appear give an orders block time to show up if it were
            // drawn, before the exact comparison.
            Engine.Run(8);
            Assert.Equal(new[] { "GET /web", "GET /web" }, Blocks());
        }

        [Fact]
        public void TheAssistantListsTheChartsAsTheUsersRequest_AndFetchesOneOfThemFromTheApi()
        {
            OpenChat();
            ConsoleInput.Execute("chat Which charts are there? GetAvailableCharts");
            // GetAvailableCharts must wait for approval: the Allow button appears, and the console
            // shows the request came from this conversation.
            Assert.True(Engine.RunUntil(() => ConsoleInput.Find("ToolApproval/Panel/Allow") != null, 3000), "no approval asked");
            Assert.Contains("Asked by: this conversation", ConsoleInput.Show());
            ConsoleInput.Execute("click ToolApproval/Panel/Allow");
            Assert.True(Engine.RunUntil(() => Page().Contains("GetAvailableCharts says:"), 3000), Page());
            // Takes the first chart Id from the JSON on the page: 36 lowercase hex digits and
            // hyphens.
            var chart = Regex.Match(Page(), "\"Id\":\"([0-9a-f-]{36})\"").Groups[1].Value;
            // The range is the last hour, both bounds in round-trip (O) format; the doubled braces
            // give literal JSON braces in the interpolated string.
            Ask($"Show it: GetRangeData {{\"ChartId\":\"{chart}\",\"RangeStart\":\"{DateTimeOffset.UtcNow.AddHours(-1):O}\",\"RangeEnd\":\"{DateTimeOffset.UtcNow:O}\"}}",
                "GetRangeData says:");
            // Only the text after the last GetRangeData answer is searched, so the chart title
            // must come from this reply and not from the chart list above it.
            Assert.Contains("Requests per minute", Page().Substring(Page().LastIndexOf("GetRangeData says:", StringComparison.Ordinal)));
        }

        [Fact]
        public void TheLogFileDropsLinesBelowTheConfiguredLevel()
        {
            Directory.CreateDirectory(DataFolder);
            // Sets the default level to Warning in logsettings.json under DataFolder.
            File.WriteAllText(Path.Combine(DataFolder, "logsettings.json"), "{ \"Logging\": { \"LogLevel\": { \"Default\": \"Warning\" } } }");
            // Runs the BeforeSceneLoad initializers of the logging assembly with this settings
            // file already in place.
            Engine.RunInitializers(new[] { typeof(LoggerFactoryControl).Assembly }, RuntimeInitializeLoadType.BeforeSceneLoad);
            var logger = Make<VersionReporterControl>().GetLogger();
            logger.LogDebug("quiet {Level}", "debug");
            logger.LogInformation("quiet {Level}", "information");
            logger.LogWarning("loud {Level}", "warning");
            Engine.Reset();
            // Reads the log only after Engine.Reset and expects exactly one dc2*.log file in
            // LogDirectory.
            var text = File.ReadAllText(Directory.GetFiles(LoggerFactoryControl.LogDirectory, "dc2*.log").Single());
            Assert.Contains("loud warning", text);
            Assert.DoesNotContain("quiet", text);
        }

        /// <summary>Runs continuations where they are queued, so a finished turn completes inside the call that started it.</summary>
        private sealed class InlineScheduler : System.Threading.Tasks.TaskScheduler
        {
            protected override void QueueTask(System.Threading.Tasks.Task task) => TryExecuteTask(task);
            protected override bool TryExecuteTaskInline(System.Threading.Tasks.Task task, bool queued) => TryExecuteTask(task);
            /// <summary>
            /// Nothing is ever left pending, so there is no list of scheduled tasks to report.
            /// </summary>
            protected override IEnumerable<System.Threading.Tasks.Task> GetScheduledTasks() => Array.Empty<System.Threading.Tasks.Task>();
        }

        [Fact]
        public void ALineAfterATurnThatFinishedAtOnceIsStillAnswered()
        {
            // A bare controller on its own GameObject, outside any scene.
            var controller = new GameObject("Assistant", typeof(AssistantController)).GetComponent<AssistantController>();
            // -1 means OnQueueChanged has not fired; both queue tests wait for a count of 0.
            var queued = -1;
            controller.OnQueueChanged.AddListener(count => queued = count);
            // The first turn's task is done before its coroutine looks (no shell yet answers at once).
            System.Threading.Tasks.Task.Factory.StartNew(() => controller.Process(""), System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskCreationOptions.None, new InlineScheduler()).Wait();
            // A few frames let the first turn's coroutine run after its task has already finished.
            Engine.Run(3);
            controller.Process("next");
            Assert.True(Engine.RunUntil(() => queued == 0, 300), "the next line stays queued");
        }

        [Fact]
        public void ALineAfterTheAssistantWasHiddenAndShownAgainIsStillAnswered()
        {
            var controller = new GameObject("Assistant", typeof(AssistantController)).GetComponent<AssistantController>();
            var queued = -1;
            controller.OnQueueChanged.AddListener(count => queued = count);
            controller.Process("first");
            // Hides and shows the object between the two lines; the second line must still drain
            // the queue.
            controller.gameObject.SetActive(false);
            controller.gameObject.SetActive(true);
            controller.Process("next");
            Assert.True(Engine.RunUntil(() => queued == 0, 300), "the lines stay queued");
        }

        [Fact]
        public void AnUnknownSceneEndsTheStartWithALineAndExitCode2()
        {
            var error = new StringWriter();
            var previous = Console.Error;
            // Captures Console.Error for the start's message; finally restores it even if Main
            // throws.
            Console.SetError(error);
            try
            {
                // An unknown scene name makes Main return 2.
                Assert.Equal(2, Start.Main(new[] { "--scene", "Nowhere", "--frames", "1" }));
            }
            finally
            {
                Console.SetError(previous);
            }
            Assert.Contains("no scene 'Nowhere'", error.ToString());
        }

        [Fact]
        public void TheApisStoreKeepsTheLastHour_SoItsCountsStillMovePastTwentyThousandSpans()
        {
            var store = new TelemetryStore();
            var grid = Guid.NewGuid();
            void Receive(DateTime at, int count)
            {
                var spans = new OpenTelemetry.Proto.Trace.V1.ScopeSpans();
                // Converts the time to Unix nanoseconds: a .NET tick is 100 ns, so one second
                // after the epoch is 10,000,000 ticks and 1,000,000,000 ns.
                var nanos = (ulong)(at - DateTime.UnixEpoch).Ticks * 100;
                for (var i = 0; i < count; i++)
                    spans.Spans.Add(new OpenTelemetry.Proto.Trace.V1.Span { Name = "GET /", StartTimeUnixNano = nanos, EndTimeUnixNano = nanos + 1_000_000 });
                var request = new OpenTelemetry.Proto.Collector.Trace.V1.ExportTraceServiceRequest();
                request.ResourceSpans.Add(new OpenTelemetry.Proto.Trace.V1.ResourceSpans { ScopeSpans = { spans } });
                // The key is TraceMessage, a dot, then the grid id in N format.
                store.Add($"{TelemetryStore.TraceMessage}.{grid:N}", Google.Protobuf.MessageExtensions.ToByteArray(request));
            }
            // One span 61 minutes old falls outside the last hour, so 20000 new spans count as
            // exactly 20000.
            Receive(DateTime.UtcNow.AddMinutes(-61), 1);
            Receive(DateTime.UtcNow, 20000);
            Assert.Equal(20000, store.Spans(grid).Count());
            // Five more give 20005, so the count is not held at 20000.
            Receive(DateTime.UtcNow, 5);
            Assert.Equal(20005, store.Spans(grid).Count());
        }
    }
}
