using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Avatar.Scripts;
using IF.Unity.UI.ContentScreen.Scripts;
using Program.Scenes;
using Scenes.Grid.Scenes.Filter.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Trace.Scripts;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>The filter ring in Scenes/Grid (021/041): its options clicked, the monitor, and where the assistant is told the player is.</summary>
    public class GridFilterTests : EngineTest
    {
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        /// <summary>The grid the filter test publishes a trace to, so the other tests' Checkout telemetry stays as they sent it.</summary>
        private static readonly Guid Search = new("9c3e1f20-2222-4d6a-b7c8-000000000002");

        [Fact]
        public void FilterRing_TheFacetsLandOnServices_IncludeAndRemoveChangeTheBlocks_AndClearFiltersShowsWhileOneIsSet()
        {
            GridSession.Open(Search);
            using (var connection = ConnectionFactory.GetConnectionAsync(BusClientTests.Info()).Result)
                Servers.Bus.TelemetryPublisher.PublishAsync(connection, "apm.telemetry", Search).Wait();
            Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>().WarmingPeriodSeconds = 0f;
            Engine.Run(2);
            var filters = Object.FindAnyObjectByType<FilterManagerControl>();
            Assert.True(Engine.RunUntil(() => ConsoleInput.Find("Canvas/ClearFilters") == null, 200));

            // The API's facets (once it has the trace published) become options on the screen titled Services.
            ConsumableFilterOptionControl[] Options() => Object.FindObjectsByType<ConsumableFilterOptionControl>(FindObjectsSortMode.None);
            var frames = 0;
            Assert.True(Engine.RunUntil(() => Options().Length > 0 || (frames++ % 60 == 0 && ConsoleInput.Execute("click Canvas/Filters") == null), 3000));
            Engine.Run(30);
            Assert.All(Options(), o => Assert.Equal("Services", o.Parent.GetComponent<PanelContentControl>().Title.text));

            // A span none of the offered values names falls while no filter is set.
            string[] Blocks() => Object.FindObjectsByType<TraceBlockControl>(FindObjectsSortMode.None).Select(b => b.RootSpan?.SpanName).ToArray();
            void Fall(string name)
            {
                GridSession.Feed(new Span
                {
                    ServiceName = "elsewhere", SpanKind = 2, TraceId = Guid.NewGuid().ToString("N"), SpanId = Guid.NewGuid().ToString("N")[..16], ParentSpanId = "",
                    SpanName = name, StatusCode = 2, StartTime = DateTime.UtcNow.AddMilliseconds(-40), EndTime = DateTime.UtcNow, DurationMs = 40,
                    Stage = OperationStage.Failed, Events = new List<SpanEvent>(), Attributes = new Dictionary<string, object>(),
                    ResourceAttributes = new Dictionary<string, object> { ["service.name"] = "elsewhere", ["service.instance.id"] = "elsewhere-1", ["host.name"] = "elsewhere.example" }
                });
                Engine.Run(60);
            }

            Fall("before");
            Assert.Contains("before", Blocks());
            // Include sets the option's filter (saved, the other span kept off the grid, ClearFilters shown); Remove unsets it.
            Assert.StartsWith("clicked", ConsoleInput.Execute("click Include"));
            var chosen = Options().Single(o => o.RemoveButton.gameObject.activeSelf);
            Assert.True(filters.Filters.TraceFilters.IsFilterSet(chosen.Filter));
            Fall("while filtered");
            Assert.DoesNotContain("while filtered", Blocks());
            Assert.True(Engine.RunUntil(() => ConsoleInput.Find("Canvas/ClearFilters") != null, 200));
            Assert.StartsWith("clicked", ConsoleInput.Execute("click Remove"));
            Assert.False(filters.Filters.TraceFilters.IsFilterSet(chosen.Filter));
            Fall("unfiltered");
            Assert.Contains("unfiltered", Blocks());
            Assert.True(Engine.RunUntil(() => ConsoleInput.Find("Canvas/ClearFilters") == null, 200));

            // ClearFilters drops every filter set and hides itself again.
            ConsoleInput.Execute("click Include");
            Assert.True(Engine.RunUntil(() => ConsoleInput.Find("Canvas/ClearFilters") != null, 200));
            ConsoleInput.Execute("click Canvas/ClearFilters");
            Assert.False(filters.Filters.TraceFilters.Any());
            Assert.True(Engine.RunUntil(() => ConsoleInput.Find("Canvas/ClearFilters") == null, 200));
        }

        [Fact]
        public void TheAssistantIsToldItIsOnTheGrid_AtTheFilterRingNearIt_AndOnTheGridAgainAway()
        {
            GridSession.Open(Checkout);
            Engine.Run(2);
            var controller = Object.FindFirstObjectByType<AssistantController>();
            var applicator = Object.FindFirstObjectByType<ContextApplicatorControl>();
            string Prompt() => controller.Shell == null ? "" : ((IF.AI.Assistant.Core.Assistant)controller.Shell.Assistant).BuildSystemPrompt();
            string Where() => applicator.GetInnermostActiveProvider(IF.AI.Assistant.Abstractions.Context.ContextCategory.Environmental)?.Key;

            // Where the avatar enters, the grid's location is the one applied.
            Assert.True(Engine.RunUntil(() => Prompt().Contains("[grid:room] ## Current Location: The Grid (Core)"), 3000), Prompt());
            Assert.Equal("grid:room", Where());

            // The avatar placed at the filter ring: the filter controls' location takes over, and gives way again away from it.
            var avatar = Object.FindFirstObjectByType<AvatarHierarchyProvider>().ActiveArmature.Value.transform;
            var spawn = avatar.position;
            avatar.position = GridScene.FilterRingAt;
            Assert.True(Engine.RunUntil(() => Prompt().Contains("[filter:room] ## Current Location: The Grid (Filter Controls)") && !Prompt().Contains("[grid:room]"), 600), Prompt());
            Assert.Equal("filter:room", Where());
            avatar.position = spawn;
            Assert.True(Engine.RunUntil(() => Prompt().Contains("[grid:room]") && !Prompt().Contains("[filter:room]"), 600), Prompt());
        }
    }
}
