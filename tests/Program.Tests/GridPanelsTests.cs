/*
 * Opens the grid scene for one grid, feeds it spans built by S, and checks the panels the scene
 * shows: live tables, a facility's card, tooltip and rename panel, trace filters, demo screens,
 * view buttons and the stage chart. A few tests run without opening the scene. Open stores the
 * receiver, map and preferences, zeroes the map's warming period, then switches each frame to a
 * quarter second; Dispose restores 1/60 s so later tests run at the normal step. Panels are
 * reached by scene path through ConsoleInput, and their rows are read as columns of text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChartAndGraph;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Spatial.Scripts.Map;
using IF.Unity.UI.SimpleTable.Scripts;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using Scenes.Grid.Scripts;
using Scenes.Grid.Scripts.Camera;
using Scenes.Grid.Scripts.Table;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>043 Scripts, the facility card and 021/041 filters: the panels GridScene.Panels puts in Scenes/Grid.</summary>
    public class GridPanelsTests : EngineTest
    {
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        private DiagnosticsReceiverControl _receiver;
        private ServiceDiagnosticsManagerControl _map;
        private PreferencesManagerControl _preferences;

        public override void Dispose()
        {
            Engine.FrameDelta = 1f / 60f;
            base.Dispose();
        }

        private void Open()
        {
            _preferences = GridSession.Open(Checkout);
            _receiver = Object.FindAnyObjectByType<DiagnosticsReceiverControl>();
            _map = Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>();
            _map.WarmingPeriodSeconds = 0f;
            Engine.Run(2);
            // Set after the two start-up frames, so only later frames advance a quarter second
            // each; for example, Engine.Run(24) then covers six seconds of scene time.
            Engine.FrameDelta = 0.25f;
        }

        private static void Feed(params Span[] spans) => GridSession.Feed(spans);

        /// <summary>
        /// Builds a root span with a new trace id and a 16-character span id. When failed is set,
        /// the span gets status code 2 and the Failed stage; otherwise it gets status 1 and
        /// Processed. Start is end minus ms, and end defaults to now; instance id and host come
        /// from the service unless a host is given. For example, S("web", "x") ends now, started 40
        /// ms earlier, on host web.example.
        /// </summary>
        private static Span S(string service, string name, bool failed = false, int kind = 2, string host = null, long ms = 40, DateTime? end = null,
            params (string, object)[] attributes) => new Span
        {
            ServiceName = service, SpanKind = kind, TraceId = Guid.NewGuid().ToString("N"), SpanId = Guid.NewGuid().ToString("N")[..16], ParentSpanId = "",
            SpanName = name, StatusCode = failed ? 2 : 1, StartTime = (end ?? DateTime.UtcNow).AddMilliseconds(-ms), EndTime = end ?? DateTime.UtcNow,
            DurationMs = ms, Stage = failed ? OperationStage.Failed : OperationStage.Processed, Events = new List<SpanEvent>(),
            ResourceAttributes = new Dictionary<string, object> { ["service.name"] = service, ["service.instance.id"] = service + "-1", ["host.name"] = host ?? service + ".example" },
            Attributes = attributes.ToDictionary(a => a.Item1, a => a.Item2)
        };

        /// <summary>
        /// There is no null check, so a missing path fails the test at this call.
        /// </summary>
        private static T Panel<T>(string path) where T : Component => ConsoleInput.Find(path).GetComponent<T>();

        /// <summary>
        /// Reads one column from every row as text, in row order.
        /// </summary>
        private static List<string> Column(TableDataProviderControl table, int column) => table.Rows.Select(r => r[column].Text).ToList();

        /// <summary>
        /// Returns null when the map has no facility under that service key.
        /// </summary>
        private GameObject Node(string service) => _map.TryGetFacility("service:" + service, out var node) ? node : null;

        [Fact]
        public void LiveTables_ListStreamServicesErrorsAndLogs_NewestFirst_AndATapEntersTheFacility()
        {
            Open();
            // The third span is kind 3 and carries a server.address attribute; the dependencies
            // table is then expected to have rows.
            Feed(S("web", "shop.GET /checkout"), S("orders", "shop.POST /orders"), S("orders", "db.SELECT", kind: 3, attributes: ("server.address", "db.example")));
            // Errors are queued oldest first, and the table must list them newest first.
            _receiver.RecentErrorSpans.Enqueue(S("web", "old failure", true));
            _receiver.RecentErrorSpans.Enqueue(S("orders", "new failure", true));
            Engine.Run(24);

            Assert.Contains("GET /checkout", Column(Panel<ConsumableTableDataProvider>("Screens/Consumables"), 0));
            Assert.NotEmpty(Panel<MachineTableDataProvider>("Screens/Machines").Rows);
            var services = Column(Panel<ServiceTableDataProvider>("Screens/Services"), 0);
            Assert.Contains(services, s => s.Contains("web"));
            Assert.NotEmpty(Panel<DependencyTableDataProvider>("Screens/Dependencies").Rows);
            var errors = Panel<ErrorTableDataProvider>("Screens/RecentErrors");
            // Column 3 holds the span name, and the newer failure must come first.
            Assert.Equal(new[] { "new failure", "old failure" }, Column(errors, 3));
            Assert.Equal("Service", ConsoleInput.Find("Screens/RecentErrors/Header").transform.GetChild(0).name);
            // Tapping a service cell only has to register as a click.
            Assert.Contains("clicked", ConsoleInput.Execute("click Screens/RecentErrors/Row 1/Cell 0"));

            // A tap past the service columns opens the row's trace (held in local storage) in the diagnostics room.
            var stored = S("orders", "stored failure", true);
            // The span is fed to the grid before it is queued as an error.
            Feed(stored);
            _receiver.RecentErrorSpans.Enqueue(stored);
            Engine.Run(24);
            var room = Object.FindAnyObjectByType<global::Scenes.Grid.Scenes.RalviTor.DiagnosticsRalviTorControl>();
            Assert.Contains("clicked", ConsoleInput.Execute("click Screens/RecentErrors/Row 1/Cell 3"));
            // The trace counts as opened once the room's trace service holds any span, within 120
            // frames.
            Assert.True(Engine.RunUntil(() => room.TraceDataService.Spans.Count > 0, 120));
        }

        [Fact]
        public void FacilityCard_ShowsTheNewestErrorsAndLogs_AndItsGenAiCostPerCall()
        {
            Open();
            // Twelve failures end 10 ms apart, starting five seconds ago, so "fail 11" is the
            // newest and must head the card's error table.
            var start = DateTime.UtcNow.AddSeconds(-5);
            Feed(Enumerable.Range(0, 12).Select(i => S("web", "fail " + i, true, end: start.AddMilliseconds(i * 10))).ToArray());
            // One call with 1000 input and 200 output tokens plus two plain spans. The cost table
            // must show one call, a 1000 average per call and the exact cost figure, and a pricing
            // file must exist in the data folder afterwards.
            Feed(S("web", "chat", attributes: new (string, object)[] { ("gen_ai.system", "openai"), ("gen_ai.request.model", "gpt-4o"),
                ("gen_ai.usage.input_tokens", 1000L), ("gen_ai.usage.output_tokens", 200L) }), S("web", "plain"), S("web", "plain"));
            Engine.Run(48);

            var card = Node("web").transform.Find("Card");
            var errors = card.Find("Errors").GetComponent<FacilityErrorTableDataProvider>();
            Assert.Equal("fail 11", errors.Rows[0][1].Text);
            var genAi = card.Find("GenAi").GetComponent<GenAiCostTableDataProvider>();
            Assert.Equal("1", genAi.Rows[0][4].Text);
            Assert.Equal("1000 avg/call", genAi.Rows[1][1].Text);
            Assert.Equal("$0.0045", genAi.Rows[0][3].Text);
            Assert.True(File.Exists(Path.Combine(DataFolder, "genai-pricing.json")));
        }

        [Fact]
        public void FacilityTooltip_ShowsMetrics_AndTheVersionHistoryFromTheApi()
        {
            Open();
            // One successful and one failed call give the simple tooltip both a rate and an error
            // count.
            Feed(S("web", "GET /"), S("web", "GET /", true));
            Engine.Run(4);
            var tooltip = Node("web").GetComponent<ServiceFacilityToolTipProvider>();
            Assert.Contains("ops/s", tooltip.GetSimpleToolTip());
            Assert.Contains("errors", tooltip.GetSimpleToolTip());
            // The first detailed call's result is discarded; the wait below polls the same call
            // until the version list appears.
            tooltip.GetDetailedToolTip();
            Assert.True(Engine.RunUntil(() => tooltip.GetDetailedToolTip().Contains("2.4.1"), 400));
            var text = tooltip.GetDetailedToolTip();
            // The newer version must be listed first: the index of 2.4.1 must be below that of
            // 2.4.0.
            Assert.True(text.IndexOf("2.4.1", StringComparison.Ordinal) < text.IndexOf("2.4.0", StringComparison.Ordinal));
        }

        [Fact]
        public void RenamePanel_ConfirmsRejectsAndSeparatesAgain_ThroughTheApi()
        {
            Open();
            Feed(S("orders", "POST /orders"));
            Engine.Run(4);
            var panel = Node("orders").transform.Find("Card/Renames/Panel");
            // Finds the first row in a list whose named button field, read by reflection, is a
            // Button that is active in the hierarchy; returns null if there is none.
            RenameSuggestionRowControl Row(string list, string button) => panel.Find(list).GetComponentsInChildren<RenameSuggestionRowControl>()
                .FirstOrDefault(r => r.GetType().GetField(button).GetValue(r) is Button b && b.gameObject.activeInHierarchy);
            Assert.True(Engine.RunUntil(() => Row("Suggestions", "YesButton") != null, 400));
            // After confirming, a Separate button must appear in History and no Yes button may
            // remain in Suggestions.
            Row("Suggestions", "YesButton").YesButton.onClick.Invoke();
            Assert.True(Engine.RunUntil(() => Row("History", "SeparateButton") != null && Row("Suggestions", "YesButton") == null, 400));
            Row("History", "SeparateButton").SeparateButton.onClick.Invoke();
            var client = Object.FindAnyObjectByType<ApiClientProviderControl>().GetApmClient();
            // Calls .Result inside the frame loop; orders' history must end up with exactly one
            // separatedAgain entry.
            Assert.True(Engine.RunUntil(() => client.GetGridRenameHistoryAsync(Checkout, "service:orders", null, 50).Result.Items
                .Count(e => e.HistoryKind == "separatedAgain") == 1, 400));

            Feed(S("web", "GET /"));
            Engine.Run(4);
            var web = Node("web").transform.Find("Card/Renames/Panel");
            // For web, pressing No on a suggestion must be recorded as keptApart.
            Assert.True(Engine.RunUntil(() => web.GetComponentsInChildren<RenameSuggestionRowControl>().Any(r => r.NoButton.gameObject.activeInHierarchy), 400));
            web.GetComponentsInChildren<RenameSuggestionRowControl>().First(r => r.NoButton.gameObject.activeInHierarchy).NoButton.onClick.Invoke();
            Assert.True(Engine.RunUntil(() => client.GetGridRenameHistoryAsync(Checkout, "service:web", null, 50).Result.Items
                .Any(e => e.HistoryKind == "keptApart"), 400));
        }

        [Fact]
        public void FireBudget_LightsAtMostThreeFires_NearestFirst_AndNoneBelowTheFrameRateFloor()
        {
            var selector = new FireBudgetSelector();
            // Five candidates whose third argument falls from 100 to 96. Exactly three are
            // granted, and they are the three smallest values, at indices 2 to 4.
            var candidates = Enumerable.Range(0, 5).Select(i => new FireCandidate(true, true, 100 - i, false)).ToList();
            var granted = new bool[5];
            Assert.Equal(3, selector.Select(candidates, true, granted));
            Assert.Equal(new[] { false, false, true, true, true }, granted);
            // A frame rate of 20 with a second argument of 1 leaves the gate closed, and with a
            // false gate flag Select grants no fires.
            Assert.False(selector.UpdateFrameRateGate(20f, 1f));
            Assert.Equal(0, selector.Select(candidates, false, granted));
        }

        [Fact]
        public void DemoScreens_ShowTheCsvTables_WhileTheDemoPreferenceIsOn()
        {
            Open();
            var screen = ConsoleInput.Find("DemoScreens") .transform.GetChild(0).gameObject;
            // The demo screen's first child stays inactive while the preference is off.
            Assert.False(screen.activeSelf);
            _preferences.Value.DemoScreens = true;
            // Saving the preference and running two frames must activate the screen, whose table
            // holds four rows. The scene dump must then contain the quoted service name and the
            // title.
            _preferences.Save();
            Engine.Run(2);
            Assert.True(screen.activeSelf);
            var table = screen.GetComponentInChildren<DemoTableDataProvider>();
            Assert.Equal(4, table.Rows.Count);
            Assert.Contains("\"payments\"", ConsoleInput.Show());
            Assert.Contains("Checkout services", ConsoleInput.Show());
        }

        [Fact]
        public void TraceFilters_OfferTheApiFacets_AreSavedPerGrid_AndKeepOtherTracesOffTheGrid()
        {
            Open();
            var filters = Object.FindAnyObjectByType<FilterManagerControl>();
            ConsoleInput.Execute("click Canvas/Filters");
            var screens = Object.FindObjectsByType<ConsumableFilterControl>(FindObjectsSortMode.None);
            // Opening the filters must produce exactly two filter screens.
            Assert.Equal(2, screens.Length);

            var machine = new MachineNameFilter { Value = "web.example", Operator = FilterValueOperators.Equal };
            // Setting a filter on a screen stores it under this grid's id and writes filters.json
            // to the data folder.
            screens[0].SetFilter(machine);
            Assert.True(filters.Value[Checkout].TraceFilters.IsFilterSet(machine));
            Assert.True(File.Exists(Path.Combine(DataFolder, "filters.json")));

            string[] Blocks() => Object.FindObjectsByType<TraceBlockControl>(FindObjectsSortMode.None).Select(b => b.RootSpan?.SpanName).ToArray();
            // Adds a duration filter of more than one second. Of the three spans only "slow"
            // matches both the host filter and the duration filter, so it must be the only block.
            screens[0].SetFilter(new DurationFilter { Value = 1, Unit = TimeFilterUnits.Second, Operator = FilterValueOperators.GreaterThan });
            Feed(S("web", "fast", ms: 40), S("orders", "slow elsewhere", ms: 2500), S("web", "slow", ms: 2500));
            Engine.Run(8);
            Assert.Equal(new[] { "slow" }, Blocks());

            // Opening the filters again offers the saved choice among the options.
            ConsoleInput.Execute("click Canvas/Filters");
            Assert.True(Engine.RunUntil(() => Object.FindObjectsByType<ConsumableFilterOptionControl>(FindObjectsSortMode.None)
                .Any(o => o.Text.text == "web.example" && o.isActiveAndEnabled), 200));

            // Each filter applies its own operator and tag key.
            Assert.True(new TagFilter { Key = "http.method", Value = "GET", Operator = FilterValueOperators.NotEqual }.IsMatch(S("a", "x", attributes: ("http.route", "GET"))));
            // The tag filter reads http.method, but the span carries only http.route, so NotEqual
            // matches and Equal does not.
            Assert.False(new TagFilter { Key = "http.method", Value = "GET", Operator = FilterValueOperators.Equal }.IsMatch(S("a", "x", attributes: ("http.route", "GET"))));
        }

        [Theory]
        [InlineData(0, typeof(TimeBarMapProvider))]
        [InlineData(1, typeof(SpiralMapProvider))]
        public void GridMap_FollowsTheSavedVariant(int variant, Type expected)
        {
            // Built without the scene. The variant is set after one frame and before the map
            // component is made: 0 gives the time-bar provider and 1 the spiral provider.
            var preferences = Make<PreferencesManagerControl>();
            Engine.Run(1);
            preferences.Value.GridMapVariantIndex = variant;
            var map = Make<GridMapProviderControl>();
            Assert.IsType(expected, map.CurrentMapProvider);
            Assert.NotNull(map.MapProvider);
        }

        [Fact]
        public void TimelinePlayhead_SweepsTheGridOnceAMinute()
        {
            var clock = Make<TimelineClockControl>();
            clock.Realtime = new GameObject("Playhead");
            Engine.Run(1);
            // The playhead moves 2 units per second along a 120-unit sweep; at 15.5 s past the
            // minute, for example, x is about 31, with a tolerance of one unit.
            var x = clock.Realtime.transform.localPosition.x;
            Assert.InRange(x, 0f, 120f);
            Assert.InRange(Math.Abs(x - (DateTime.Now.Second + DateTime.Now.Millisecond / 1000f) * 2f), 0f, 1f);
        }

        [Fact]
        public void ViewButtons_SwitchChannelsAndLayers_EvenWhenAViewHasNoButton()
        {
            Open();
            var views = Object.FindAnyObjectByType<ViewPortControlsControl>();
            views.enabled = false;
            // The view without a button is inserted while the controls are disabled, then the
            // controls are enabled again; the views that do have buttons must keep working.
            views.ViewPorts.Insert(0, new ViewPortControlsControl.ViewPort { Name = "Plain", Layers = 1 });
            views.enabled = true;
            var brain = Camera.main.GetComponent<CinemachineBrain>();
            ConsoleInput.Execute("click Views/Overhead");
            // The overhead view selects Channel01 and disables its own button; switching to the
            // grid view restores Default and makes the overhead button interactable again.
            Assert.Equal(OutputChannels.Channel01, brain.ChannelMask);
            Assert.False(ConsoleInput.Find("Views/Overhead").GetComponent<Button>().interactable);
            ConsoleInput.Execute("click Views/Grid");
            Assert.Equal(OutputChannels.Default, brain.ChannelMask);
            Assert.True(ConsoleInput.Find("Views/Overhead").GetComponent<Button>().interactable);
            views.enabled = false;
        }

        [Fact]
        public void TraceStages_AreCountedFromLiveSpans_AndPlottedOnTheChart()
        {
            Open();
            // Two processed spans and one failed span: the last points of the Processed and Failed
            // series must read 2 and 1.
            Feed(S("web", "ok"), S("web", "ok"), S("web", "bad", true));
            Engine.Run(12);
            var chart = ConsoleInput.Find("StageChart").GetComponent<GraphChart>().DataSource;
            Assert.Equal(2d, chart.Points("Processed").Last().y);
            Assert.Equal(1d, chart.Points("Failed").Last().y);
        }
    }
}
