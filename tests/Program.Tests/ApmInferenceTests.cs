/*
 * Tests the inference layer that judges messaging destinations and called hosts from span
 * evidence. An InferenceEngine records spans into an InMemoryEvidence ledger through Observe, and
 * Evaluate turns a snapshot of that ledger into state transitions. The caller applies those
 * transitions to an InMemoryStateStore, which later Evaluate and Observe calls read. Further tests
 * cover byte round trips of evidence and state, pairing calls with their answers, learning a call
 * schedule, and overlaying stored states on a topology graph. All spans come from the Apm helpers,
 * and the options use a 60-second threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;
using IF.APM.Inference;
using IF.APM.Topology;
using Xunit;
using static Program.Tests.Apm;

namespace Program.Tests
{
    public class ApmInferenceTests
    {
        /// <summary>
        /// With this threshold, a publish at 0 s yields nothing in a snapshot at 30 s and a phantom
        /// in one at 120 s.
        /// </summary>
        private static readonly InferenceOptions Options = new InferenceOptions(threshold: TimeSpan.FromSeconds(60));
        private static readonly DateTimeOffset Horizon = T0.AddMinutes(-5);
        private static InferenceEngine Engine(IdentityResolver resolver = null) => new InferenceEngine(Grid, resolver ?? Resolver(), Options);
        /// <summary>
        /// Publish and Consume share the destination shipments: orders publishes and shipper
        /// consumes, and each span gets its own trace id.
        /// </summary>
        private static SpanObservation Publish(string id, double at) => Span("t" + id, id, null, ObservedSpanKind.Producer, at, "orders", ("messaging.destination.name", "shipments"));
        private static SpanObservation Consume(string id, double at) => Span("t" + id, id, null, ObservedSpanKind.Consumer, at, "shipper", ("messaging.destination.name", "shipments"));

        [Fact]
        public void A_queue_nobody_reads_becomes_a_phantom_and_a_consumer_clears_it()
        {
            var engine = Engine();
            var evidence = new InMemoryEvidence(Options);
            var store = new InMemoryStateStore();
            // Observing a publish yields no transition on its own.
            Assert.Empty(engine.Observe(Publish("p", 0), evidence, store));
            Assert.Empty(engine.Evaluate(evidence.Snapshot(T0.AddSeconds(30), Horizon), store));

            // At 120 s, past the threshold with no consumer seen, the destination's consumer is
            // judged a phantom.
            var verdicts = engine.Evaluate(evidence.Snapshot(T0.AddSeconds(120), Horizon), store);
            var phantom = Assert.Single(verdicts);
            Assert.Equal(("phantom:consumer:shipments", PlatformState.Phantom, PhantomReason.NeverConsumed), (phantom.Subject, phantom.To, phantom.PhantomReason));
            Assert.Equal("no-consumer", Rules.TagFor(phantom.PhantomReason.Value));
            // Once the phantom is stored, evaluating again at 150 s reports nothing new.
            store.Apply(verdicts);
            Assert.Empty(engine.Evaluate(evidence.Snapshot(T0.AddSeconds(150), Horizon), store));

            // A consume at 130 s, received at 131 s, clears the phantom directly from Observe and
            // resolves it as service:shipper.
            var cleared = Assert.Single(engine.Observe(Consume("c", 130), evidence, store, links: null, receivedAt: T0.AddSeconds(131)));
            Assert.Equal((PlatformState.Observed, "service:shipper"), (cleared.To, cleared.ResolvedAs));
            store.Apply(new[] { cleared });
            // The subject stays in the store, now holding a state that is not an absence.
            Assert.True(store.TryGet("phantom:consumer:shipments", out var now) && !now.IsAbsence);
        }

        [Theory]
        [InlineData(ReceiveCompleteness.Patchy, false, IndeterminateReason.SamplingUnknown)]
        [InlineData(ReceiveCompleteness.Unknown, true, IndeterminateReason.FalseAlarmBudgetExceeded)]
        public void Guards_turn_a_would_be_phantom_indeterminate(ReceiveCompleteness completeness, bool budget, IndeterminateReason expected)
        {
            // The same publish as the first test, but the grid signals change what would be a
            // phantom. Patchy completeness gives SamplingUnknown, and the budget flag with unknown
            // completeness gives FalseAlarmBudgetExceeded.
            var engine = Engine();
            var evidence = new InMemoryEvidence(Options);
            engine.Observe(Publish("p", 0), evidence, new InMemoryStateStore());
            // Completeness comes first and the budget flag third; the other two signals are null.
            var signals = new GridSignals(completeness, null, budget, null);
            var verdict = Assert.Single(engine.Evaluate(evidence.Snapshot(T0.AddSeconds(120), Horizon, signals), new InMemoryStateStore()));
            Assert.Equal((PlatformState.Indeterminate, expected), (verdict.To, verdict.IndeterminateReason));
        }

        [Fact]
        public void A_called_host_is_judged_only_inside_the_telemetry_boundary()
        {
            var engine = Engine();
            var evidence = new InMemoryEvidence(Options);
            var store = new InMemoryStateStore();
            // Of the two calls, one to billing.local declared as billing and one to a bare IP,
            // only the first becomes a verdict.
            engine.Observe(Span("t1", "a", null, ObservedSpanKind.Client, 0, "web", ("server.address", "billing.local"), ("peer.service", "billing")), evidence, store);
            engine.Observe(Span("t2", "b", null, ObservedSpanKind.Client, 0, "web", ("server.address", "10.0.0.9")), evidence, store);
            var verdict = Assert.Single(engine.Evaluate(evidence.Snapshot(T0.AddSeconds(120), Horizon), store));
            Assert.Equal(("host:billing.local", PlatformState.Phantom, PhantomReason.NoServer), (verdict.Subject, verdict.To, verdict.PhantomReason));

            // An answer linked to the call shows the host answered: the belief resolves to a dependency.
            store.Apply(new[] { verdict });
            // The links pair call c with server span d, whose parent is c, 50 ms later. Both
            // Observe calls get the same links, so the answer finds its call.
            var links = new InMemoryCallAnswerLinks();
            engine.Observe(Span("t3", "c", null, ObservedSpanKind.Client, 130, "web", ("server.address", "billing.local"), ("peer.service", "billing")), evidence, store, links);
            var cleared = engine.Observe(Span("t3", "d", "c", ObservedSpanKind.Server, 130.05, "billing"), evidence, store, links);
            // The answer moves the stored host phantom to Dependency.
            Assert.Equal((PlatformState.Dependency, "host:billing.local"), (Assert.Single(cleared).To, cleared[0].Subject));
        }

        [Fact]
        public void The_ledger_caps_expires_holds_and_round_trips_through_its_snapshot()
        {
            // A limit of one destination admits a and refuses b, which is counted in
            // Refusals.Destinations, and the snapshot flags the cap. The host call is still
            // recorded.
            var evidence = new InMemoryEvidence(Options.WithCaps(new EvidenceCaps(maxDestinations: 1)));
            evidence.Published("a", T0);
            evidence.Published("b", T0.AddSeconds(5));
            evidence.Called("host.local", "service:web", T0.AddSeconds(10));
            Assert.Equal(1, evidence.Refusals.Destinations);
            var capped = evidence.Snapshot(T0.AddSeconds(20), Horizon);
            Assert.True(capped.Signals.EvidenceCapped);

            // Capture, serialise, parse and serialise again must give identical bytes, and the
            // rehydrated ledger holds only destination a.
            var bytes = evidence.Capture().ToBytes();
            var back = EvidenceSnapshot.FromBytes(bytes);
            Assert.Equal(bytes, back.ToBytes());
            Assert.Equal(new[] { "a" }, InMemoryEvidence.Rehydrate(back).Snapshot(T0.AddSeconds(20), Horizon).Destinations.Select(d => d.Key));
            // Flipping one bit of the first byte must make parsing fail with FormatException.
            bytes[0] ^= 0x20;
            Assert.Throws<FormatException>(() => EvidenceSnapshot.FromBytes(bytes));

            // HoldTo at 8 s returns 2. Afterwards the host's last call, made at 10 s, reads as 8
            // s.
            Assert.Equal(2, evidence.HoldTo(T0.AddSeconds(8)));
            Assert.Equal(T0.AddSeconds(8), evidence.Snapshot(T0.AddSeconds(20), Horizon).Hosts.Single().LastCalled);
            // Forgetting at 9 s leaves neither the destination nor the host in the snapshot.
            evidence.Forget(T0.AddSeconds(9));
            var forgotten = evidence.Snapshot(T0.AddSeconds(20), Horizon);
            Assert.Empty(forgotten.Destinations);
            Assert.Empty(forgotten.Hosts);
        }

        [Fact]
        public void Verdicts_are_stored_later_wins_and_persist_through_snapshot_and_envelope()
        {
            var engine = Engine();
            var evidence = new InMemoryEvidence(Options);
            var store = new InMemoryStateStore();
            engine.Observe(Publish("p", 0), evidence, store);
            var phantom = engine.Evaluate(evidence.Snapshot(T0.AddSeconds(120), Horizon), store).Single();
            // Apply returns how many transitions it stored. The phantom counts 1, and an Observed
            // transition dated T0, older than the phantom's 120 s, counts 0.
            Assert.Equal(1, store.Apply(new[] { phantom }));
            var older = new StateTransition(phantom.Subject, null, PlatformState.Observed, null, null, null, T0, phantom.Inputs, null);
            Assert.Equal(0, store.Apply(new[] { older }));

            // The state bytes rehydrate into a new store that holds the phantom's reason and its
            // Since time of 120 s.
            var state = StateSnapshot.Capture(store).ToBytes();
            var restored = InMemoryStateStore.Rehydrate(StateSnapshot.FromBytes(state));
            Assert.True(restored.TryGet(phantom.Subject, out var held));
            Assert.Equal((PlatformState.Phantom, PhantomReason.NeverConsumed, T0.AddSeconds(120)), (held.State, held.PhantomReason, held.Since));
            // Only a copy is tampered, so the envelope below still gets intact bytes. One flipped
            // bit at offset 30 must fail parsing.
            var tampered = (byte[])state.Clone();
            tampered[30] ^= 1;
            Assert.Throws<FormatException>(() => StateSnapshot.FromBytes(tampered));

            // The envelope carries both parts under their named keys, and after a byte round trip
            // each part reads back.
            var envelope = InferenceEnvelope.FromBytes(new InferenceEnvelope(new Dictionary<string, byte[]>
            {
                [InferenceEnvelope.StatePart] = state,
                [InferenceEnvelope.EvidencePart] = evidence.Capture().ToBytes(),
            }).ToBytes());
            Assert.True(envelope.TryReadState(out var read) && read.Subjects.Single() == phantom.Subject);
            Assert.True(envelope.TryReadEvidence(out var ev) && ev.ToBytes().Length > 0);
            // Remove reports true for a held subject and leaves the store empty.
            Assert.True(store.Remove(phantom.Subject));
            Assert.Empty(store.Subjects);
        }

        [Fact]
        public void Calls_pair_with_their_answers_until_they_age_out()
        {
            // Holds up to 10 entries, each kept at most five minutes.
            var links = new InMemoryCallAnswerLinks(capacity: 10, maxAge: TimeSpan.FromMinutes(5));
            // A call alone gives no pair. The answer for c1 one second later completes it and
            // carries the call's host.
            Assert.Null(links.ObserveCall("t", new CallHalf("c1", T0, "api.local", "api.local")));
            var pair = links.ObserveAnswer("t", "c1", new AnswerHalf("s1", T0.AddSeconds(1), new ServiceIdentity("api")));
            Assert.True(pair.AnswerFollowsCall);
            Assert.Equal("api.local", pair.Call.Host);

            // An answer whose call has not been seen waits and returns null.
            Assert.Null(links.ObserveAnswer("t", "c2", new AnswerHalf("s2", T0.AddSeconds(2), null)));
            // Calls ten minutes later, past the five-minute limit, return null, including c2,
            // which does not pair with its earlier answer. Waiting then reads (2, 0).
            Assert.Null(links.ObserveCall("t", new CallHalf("c3", T0.AddMinutes(10), "x", null)));
            Assert.Null(links.ObserveCall("t", new CallHalf("c2", T0.AddMinutes(10), "x", null)));
            Assert.Equal((2, 0), links.Waiting);
        }

        [Fact]
        public void A_regular_call_is_learned_as_a_schedule_and_checked()
        {
            // Eight hourly passes, with two learning cycles. Each pass gets the calls at minute 7k
            // + 1 that fall inside its hour, so one call every seven minutes.
            var options = new LearningOptions(new InferenceOptions(learningCycles: 2));
            var records = new List<ExpectationRecord>();
            var changes = new List<LearningChange>();
            for (var pass = 0; pass < 8; pass++)
            {
                var from = T0.AddHours(pass);
                var result = ExpectationLearner.Fold(records, new LearningPass
                {
                    CallerId = "service:batch",
                    CalleeId = "service:orders",
                    Calls = Enumerable.Range(0, 80).Select(k => T0.AddMinutes(7 * k + 1)).Where(c => c >= from && c < from.AddHours(1)).ToArray(),
                    WindowStart = from,
                    ObservedFrom = from,
                    AsOf = from.AddHours(1),
                    Completeness = ReceiveCompleteness.Complete,
                }, options);
                // Each pass replaces the records with the fold's output and collects its changes.
                records = result.Items.Select(i => i.Record).ToList();
                changes.AddRange(result.Items.SelectMany(i => i.Changes));
            }
            // The single non-discovery record is the learned seven-minute interval, which was
            // activated along the way.
            var learned = records.Single(r => !r.IsDiscovery);
            Assert.Equal((ExpectationStatus.Active, CadenceKind.Interval, TimeSpan.FromMinutes(7)), (learned.Status, learned.Kind, learned.Period));
            Assert.Contains(LearningChange.Activated, changes);

            // A hand-built hourly expectation checked at 3 h 30 min. Reached at 3 h 1 min gives
            // NotDue, last reached at 1 h gives Missed, and never reached gives Missing.
            var expectation = new Expectation("service:batch", "service:orders", CadenceKind.Interval, TimeSpan.FromHours(1), TimeSpan.Zero,
                TimeSpan.FromMinutes(2), 5, 0, null, ExpectationStatus.Active, null, TimeZoneInfo.Utc, null);
            var asOf = T0.AddHours(3).AddMinutes(30);
            var kinds = new DateTimeOffset?[] { T0.AddHours(3).AddMinutes(1), T0.AddHours(1), null }
                .Select(reached => ExpectationCheck.Check(expectation, reached, asOf, Options).Kind);
            Assert.Equal(new[] { ExpectationOutcomeKind.NotDue, ExpectationOutcomeKind.Missed, ExpectationOutcomeKind.Missing }, kinds);
        }

        [Fact]
        public void The_overlay_adds_the_missing_consumer_to_the_graph()
        {
            // The graph itself holds only the publish span. The phantom consumer comes from the
            // store when the overlay is built.
            var builder = new GraphBuilder(Grid, Resolver(), GraphWindow.Unclamped(T0, T0.AddMinutes(5)));
            builder.Add(Publish("p", 0));
            var store = new InMemoryStateStore();
            var engine = Engine();
            var evidence = new InMemoryEvidence(Options);
            engine.Observe(Publish("p", 0), evidence, store);
            store.Apply(engine.Evaluate(evidence.Snapshot(T0.AddSeconds(120), Horizon), store));

            var overlay = InferredGraph.Create(builder.Build(SamplingState.Unknown), store);
            Assert.True(overlay.TryGetNode("phantom:consumer:shipments", out var added));
            // The added node is named after the destination and is a DependencyPipeline, joined by
            // an edge from the destination, which itself reads Indeterminate.
            Assert.Equal((PlatformState.Phantom, NodeKind.DependencyPipeline, "consumer of shipments"), (added.State, added.Kind, added.Name));
            Assert.Contains(new GraphEdge("destination:shipments", "phantom:consumer:shipments"), overlay.Edges);
            Assert.True(overlay.TryGetNode("destination:shipments", out var queue));
            Assert.Equal(PlatformState.Indeterminate, queue.State);
        }
    }
}
