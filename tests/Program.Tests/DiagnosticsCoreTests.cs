/*
 * Tests the engine-free diagnostics rules: which graph node and instance a span belongs to, when
 * live or replayed telemetry is admitted, how clearing the service graph proceeds in batches, and
 * how server-side layout enum names and message ordering map to the client's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Diagnostics.Scripts.Layout;
using Xunit;

namespace Program.Tests
{
    /// <summary>036's pure core: node identity, admission, the batched clear, and the layout vocabularies joined to 050/054.</summary>
    public class DiagnosticsCoreTests
    {
        /// <summary>
        /// Test span with trace "t", a random 16-hex span id, resource attributes naming the
        /// service and its instance "&lt;service&gt;-1", and any extra attributes given as
        /// name/value pairs.
        /// </summary>
        private static Span S(string service, int kind, params (string, object)[] attributes) => new Span
        {
            ServiceName = service, SpanKind = kind, TraceId = "t", SpanId = Guid.NewGuid().ToString("N")[..16], StartTime = DateTime.UtcNow,
            ResourceAttributes = new Dictionary<string, object> { ["service.name"] = service, ["service.instance.id"] = service + "-1" },
            Attributes = attributes.ToDictionary(a => a.Item1, a => a.Item2)
        };

        [Fact]
        public void NodeIdentity_NamesTheServiceAndTheDialledDependency()
        {
            var identity = new FacilityIdentity(Guid.NewGuid().ToString("N"));
            var call = S("orders", 3, ("server.address", "db.example"), ("server.port", 5432), ("db.system", "postgresql"));
            // The node id is "service:" plus the service name, and the instance comes from
            // service.instance.id. The peer id gets a "dependency:" prefix and carries the
            // server.address value.
            Assert.Equal("service:orders", identity.NodeIdFor(call));
            Assert.Equal("orders-1", identity.InstanceOf(call));
            Assert.StartsWith("dependency:", identity.PeerAddressNodeIdFor(call));
            Assert.Contains("db.example", identity.PeerAddressNodeIdFor(call));
        }

        [Theory]
        [InlineData(false, false, true, true)]
        [InlineData(false, false, false, false)]
        [InlineData(true, false, true, false)]
        [InlineData(true, true, false, true)]
        public void Admission_LiveWhilePlaying_ReplayOnlyWhileApplied(bool isReplay, bool applying, bool playing, bool admitted)
            => Assert.Equal(admitted, new TelemetryAdmissionPolicy().ShouldAdmit(isReplay, applying, playing));

        [Fact]
        public void Clear_RemovesInBatchesAndSaysWhatItDid()
        {
            // Thirty nodes are cleared in batches of 12. The first 12 are recorded as removed, and
            // every later item as vanished, until IsComplete; that gives 12 and 18.
            var plan = new ServiceGraphClearPlan(Enumerable.Range(0, 30).Select(i => "service:s" + i));
            Assert.Equal(12, plan.NextBatch().Count);
            for (var i = 0; i < 12; i++) plan.RecordRemoved();
            while (!plan.IsComplete) foreach (var _ in plan.NextBatch()) plan.RecordVanished();
            Assert.Equal((12, 18), (plan.Removed, plan.Vanished));
            Assert.False(string.IsNullOrEmpty(plan.Summary()));
        }

        [Fact]
        public void LayoutVocabularies_ServerNamesParseToTheClientLooks()
        {
            // ServerLatest is another name for the same value as ServerOwned.
            Assert.Equal(LayoutGridMode.ServerOwned, LayoutGridMode.ServerLatest);
            Assert.Equal(LayoutPhantomReason.NoConsumer, Enum.Parse<LayoutPhantomReason>(IF.APM.Inference.PhantomReason.NeverConsumed.ToString()));
            Assert.Equal(LayoutIndeterminateReason.NodeLag, Enum.Parse<LayoutIndeterminateReason>(IF.APM.Inference.IndeterminateReason.SubjectWatermarkStale.ToString()));
            var held = new IF.APM.Layout.Messages.LayoutStateMessage { Grid = Guid.Empty, AsOf = 10 };
            var same = new IF.APM.Layout.Messages.LayoutStateMessage { Grid = Guid.Empty, AsOf = 10 };
            // Two messages with equal AsOf: the newer one does not supersede the held one, but it
            // does replace it when it arrives as a reply.
            Assert.Equal((false, true), (same.Supersedes(held), same.ReplacesOnReply(held)));
        }
    }
}
