/*
 * Tests GraphBuilder, which takes spans one at a time inside a time window and builds a graph of
 * nodes, edges, per-node metrics and scan completeness. Its window can slide forward, which drops
 * spans that fall out of it. Window() places both bounds at second offsets from the shared T0. The
 * tests also cover what is refused: spans out of scan order or outside the window, spans beyond a
 * cap, a default grid id and a backward slide. They also check that a rename store folds a service
 * into its survivor.
 */
using System;
using System.Linq;
using IF.APM.Identity;
using IF.APM.Topology;
using Xunit;
using static Program.Tests.Apm;

namespace Program.Tests
{
    public class ApmTopologyTests
    {
        /// <summary>
        /// Both bounds are given as seconds after T0.
        /// </summary>
        private static GraphWindow Window(double fromSec, double toSec) => GraphWindow.Unclamped(T0.AddSeconds(fromSec), T0.AddSeconds(toSec));

        [Fact]
        public void Spans_in_a_sliding_window_become_nodes_edges_and_metrics_and_old_spans_age_out()
        {
            var resolver = Resolver();
            var builder = new GraphBuilder(Grid, resolver, Window(0, 600));
            // The second argument is the time the span was received; the web->orders edge later
            // reports T0+3 s, the time of the orders server span, not the web span's T0+2 s.
            Assert.True(builder.Add(Span("t1", "a", null, ObservedSpanKind.Client, 1, "web", ("server.address", "orders.local")), T0.AddSeconds(2)));
            Assert.True(builder.Add(Span("t1", "b", "a", ObservedSpanKind.Server, 1, "orders", ObservedSpanStatus.Error, ("server.address", "orders.local")), T0.AddSeconds(3)));
            // Span b of trace t1 arrives again without an error; it is counted as a duplicate, yet
            // Add still returns true.
            Assert.True(builder.Add(Span("t1", "b", "a", ObservedSpanKind.Server, 1, "orders")));
            // A producer span with messaging.destination.name creates the destination:shipments
            // node; because this span fails, orders ends with Count 2 and ErrorCount 2 (the first
            // b and c), and the duplicate adds nothing.
            Assert.True(builder.Add(Span("t2", "c", null, ObservedSpanKind.Producer, 2, "orders", ObservedSpanStatus.Error, ("messaging.destination.name", "shipments"))));
            // A db.system span that names a server address becomes a dependency node named after
            // that host, with db.local as its only host.
            Assert.True(builder.Add(Span("t3", "d", null, ObservedSpanKind.Client, 3, "web", ("db.system", "postgresql"), ("server.address", "db.local"))));
            // The batch span starts at offset 400, so it is the only one that survives the later
            // slide to 300-900; it calls orders.local, which the alias learned from t1 ties to
            // service:orders.
            Assert.True(builder.Add(Span("t4", "e", null, ObservedSpanKind.Client, 400, "batch", ("server.address", "orders.local"))));

            var graph = builder.Build(SamplingState.Unknown);
            // Nodes and edges are expected in exactly this order, ascending by id.
            Assert.Equal(new[] { "dependency:db.local", "destination:shipments", "service:batch", "service:orders", "service:web" }, graph.Nodes.Select(n => n.Id));
            Assert.Equal(new[] { "service:batch->service:orders", "service:orders->destination:shipments", "service:web->dependency:db.local", "service:web->service:orders" },
                graph.Edges.Select(e => e.Caller + "->" + e.Callee));
            Assert.Equal(T0.AddSeconds(3), graph.Received[new GraphEdge("service:web", "service:orders")]);
            var orders = graph.Nodes.Single(n => n.Id == "service:orders");
            Assert.Equal((2L, 2L, "orders.local"), (orders.Metrics.Count, orders.Metrics.ErrorCount, Assert.Single(orders.Aliases)));
            Assert.True(orders.IsObserved);
            var landed = Assert.Single(graph.Nodes.Single(n => n.Kind == NodeKind.Destination).Calls);
            Assert.True(landed.Failed);
            Assert.Equal(NodeKind.DependencyPipeline, graph.Nodes.Single(n => n.Id == "destination:shipments").Kind);
            Assert.Equal(new[] { "db.local" }, graph.Nodes.Single(n => n.Id == "dependency:db.local").Hosts);
            // One duplicate alone does not mark the scan incomplete.
            Assert.Equal((1, true), (graph.Completeness.Scan.Duplicates, graph.Completeness.IsComplete));

            // The slide returns 4, matching the distinct spans a, b, c and d that start before 300
            // s; the duplicate b was never stored.
            Assert.Equal(4, builder.Slide(Window(300, 900)));
            var later = builder.Build(SamplingState.Unknown);
            Assert.Equal(new[] { "service:batch", "service:orders" }, later.Nodes.Select(n => n.Id));
            Assert.Equal(new GraphEdge("service:batch", "service:orders"), Assert.Single(later.Edges));
            // A new start of 200 lies before the current 300, so the slide is refused.
            Assert.Throws<ArgumentException>(() => builder.Slide(Window(200, 900)));
        }

        [Fact]
        public void Scan_order_the_window_and_the_cap_are_enforced()
        {
            // Window 0-60 s with room for two spans.
            var builder = new GraphBuilder(Grid, Resolver(), Window(0, 60), maxSpans: 2);
            builder.Add(Span("t", "b", null, ObservedSpanKind.Internal, 5, "web"));
            // Within a trace, span ids must arrive in ascending order: a after b throws.
            Assert.Throws<ArgumentException>(() => builder.Add(Span("t", "a", null, ObservedSpanKind.Internal, 5, "web")));
            // A start at 60 is refused in a 0-60 window, so the end bound is exclusive.
            Assert.Throws<ArgumentOutOfRangeException>(() => builder.Add(Span("t", "z", null, ObservedSpanKind.Internal, 60, "web")));
            Assert.True(builder.Add(Span("t", "c", null, ObservedSpanKind.Internal, 6, "web")));
            // A third span exceeds the cap: Add returns false instead of throwing, and the scan
            // reports incomplete with c as the last span counted.
            Assert.False(builder.Add(Span("t", "d", null, ObservedSpanKind.Internal, 7, "web")));
            var scan = builder.Build(SamplingState.Unknown).Completeness;
            Assert.False(scan.IsComplete);
            Assert.Equal("c", scan.Scan.LastCounted.SpanId);
            Assert.Throws<ArgumentException>(() => new GraphBuilder(default(GridId), Resolver(), Window(0, 60)));
        }

        [Fact]
        public void A_renamed_service_is_merged_into_its_survivor()
        {
            var store = new InMemoryServiceRenameStore();
            // The rename ties orders to ordrs; spans under either name fold into service:ordrs
            // with Count 2, and orders is kept as its former name.
            store.Add(new ServiceRename(Grid, new ServiceIdentity("orders"), new ServiceIdentity("ordrs")));
            var builder = new GraphBuilder(Grid, Resolver(store), Window(0, 60));
            builder.Add(Span("t", "a", null, ObservedSpanKind.Server, 1, "orders"));
            builder.Add(Span("t", "b", null, ObservedSpanKind.Server, 2, "ordrs"));
            var node = Assert.Single(builder.Build(SamplingState.Unknown).Nodes);
            Assert.Equal(("service:ordrs", 2L, "orders"), (node.Id, node.Metrics.Count, node.FormerNames.Single().Service));
        }
    }
}
