/*
 * Tests the path from observed spans to a stored layout. FactExtractor turns spans into layout
 * facts, a FactLedger accepts them with offsets, LayoutEngine computes a record from a ledger, and
 * the record is then verified, judged against another record and carried in wire messages. Facts()
 * gives all but the last test the same four-span input. Ledger() replays facts into a fresh ledger
 * in forward or reversed order, so results built from different arrival orders can be compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;
using IF.APM.Layout;
using IF.APM.Layout.Messages;
using System.Text.Json;
using Xunit;
using static Program.Tests.Apm;

namespace Program.Tests
{
    public class ApmLayoutTests
    {
        /// <summary>
        /// Grid id from the Apm helpers (imported with using static); extraction, topology, records
        /// and state messages here are all bound to it.
        /// </summary>
        private static readonly Guid G = Grid.Value;
        /// <summary>
        /// Fixed extraction time, so the facts do not depend on when the test runs; the membership
        /// test derives its bucket from this same value.
        /// </summary>
        private const long Tick = 1_741_000_000L;

        /// <summary>
        /// Four spans: in t1 a web client call to orders.local is answered by an orders server span
        /// that is its child; in t2 orders calls db.local; t3 is a web call to skip.local marked
        /// if.replay=TRUE. The first test lists the facts that come out of them.
        /// </summary>
        private static IReadOnlyList<LayoutFact> Facts() => FactExtractor.Extract(G, new[]
        {
            Span("t1", "a", null, ObservedSpanKind.Client, 1, "web", ("server.address", "orders.local")),
            Span("t1", "b", "a", ObservedSpanKind.Server, 1, "orders"),
            Span("t2", "c", null, ObservedSpanKind.Client, 2, "orders", ("server.address", "db.local")),
            Span("t3", "d", null, ObservedSpanKind.Client, 3, "web", ("server.address", "skip.local"), ("if.replay", "TRUE")),
        }, Tick, Resolver()).Facts;

        /// <summary>
        /// Rebuilds a ledger from a fact sequence, with every fact tagged "pod-1".
        /// </summary>
        private static FactLedger Ledger(IEnumerable<LayoutFact> facts, bool backwards = false)
        {
            var ledger = new FactLedger();
            // Each offset is taken from the fact's place in the input before any reversal, so a
            // reversed replay gives each fact the same offset as a forward one and only the order
            // of the Accept calls differs.
            var numbered = facts.Select((fact, offset) => (fact, offset)).ToList();
            if (backwards) numbered.Reverse();
            foreach (var (fact, offset) in numbered) ledger.Accept(fact, offset, "pod-1");
            return ledger;
        }

        [Fact]
        public void Spans_become_service_dependency_alias_and_edge_facts_and_replays_are_skipped()
        {
            // Each fact is flattened to its kind followed by its space-joined fields; an Edge with
            // fields service:web and service:orders becomes "Edge service:web service:orders".
            var keys = Facts().Select(f => f.Kind + " " + string.Join(" ", f.Fields)).ToArray();
            Assert.Contains("Service service:orders", keys);
            Assert.Contains("Dependency dependency:db.local", keys);
            // The web call to orders.local is answered by the orders server span in the same
            // trace, so orders.local appears as an alias of service:orders and the call as an edge
            // between the two services.
            Assert.Contains("Alias dependency:orders.local service:orders", keys);
            Assert.Contains("Edge service:web service:orders", keys);
            // Span d carries if.replay=TRUE in upper case, and no fact mentions its skip.local
            // address.
            Assert.DoesNotContain(keys, k => k.Contains("skip.local"));
        }

        [Fact]
        public void The_ledger_keeps_the_first_offset_and_tracks_membership()
        {
            var facts = Facts();
            var ledger = Ledger(facts);
            // Accepting a fact that is already in the ledger returns false, even with a new offset
            // and tag.
            Assert.False(ledger.Accept(facts[0], 99, "pod-2"));
            var topology = ledger.Topology(G);
            Assert.Contains(topology.Nodes, n => n.Id == "dependency:db.local" && n.Kind == LayoutNodeKind.Dependency);
            var subject = facts.First(f => f.Kind == FactKind.Service);
            // Seen membership is keyed by subject and by the bucket BucketOf derives from a time;
            // nothing counts as seen until a Seen fact for that pair is accepted.
            var bucket = FactLedger.BucketOf(Tick);
            Assert.False(ledger.HasSeen(subject, bucket));
            // This Accept overload takes no tag; afterwards HasSeen is true for the same subject
            // and bucket.
            ledger.Accept(LayoutFact.Membership(FactKind.Seen, subject, bucket, Tick), 50);
            Assert.True(ledger.HasSeen(subject, bucket));
        }

        [Fact]
        public void The_layout_is_deterministic_and_its_record_verifies()
        {
            var facts = Facts();
            // Both records use the same facts at the same offsets and differ only in the order the
            // ledger received them.
            var record = LayoutEngine.Compute(LayoutEnvironment.Prod, G, Ledger(facts));
            var shuffled = LayoutEngine.Compute(LayoutEnvironment.Prod, G, Ledger(facts, backwards: true));
            // Positions are compared as sequences, so both ledgers must yield the same order as
            // well as the same coordinates.
            Assert.Equal(record.Positions.Select(p => (p.Id, p.East, p.North, p.Up)), shuffled.Positions.Select(p => (p.Id, p.East, p.North, p.Up)));
            Assert.Equal(LayoutDigests.Hex(record.PositionsDigest), LayoutDigests.Hex(shuffled.PositionsDigest));
            // 64 hex characters, two per byte, mean a 32-byte record digest.
            Assert.Equal(64, LayoutDigests.Hex(record.RecordDigest).Length);

            // Verify takes every part of the record and returns a record whose digest equals the
            // one passed in.
            var verified = LayoutRecord.Verify(LayoutEnvironment.Prod, G, record.AlgorithmVersion, record.FactOffset, record.FactCount, record.FactSetDigest,
                record.EffectiveDisplayMs, record.Topology, record.Positions, record.TopologyDigest, record.PositionsDigest, record.RecordDigest);
            Assert.Equal(record.RecordDigest, verified.RecordDigest);
            // The clone keeps the record's own digest intact while one bit of the copy is flipped;
            // Verify must then throw an ArgumentException or a subclass of it.
            var wrong = (byte[])record.RecordDigest.Clone();
            wrong[0] ^= 1;
            Assert.ThrowsAny<ArgumentException>(() => LayoutRecord.Verify(LayoutEnvironment.Prod, G, record.AlgorithmVersion, record.FactOffset, record.FactCount,
                record.FactSetDigest, record.EffectiveDisplayMs, record.Topology, record.Positions, record.TopologyDigest, record.PositionsDigest, wrong));
            // Changing only the environment, from Prod to Test, changes the record digest.
            Assert.NotEqual(record.RecordDigest, LayoutEngine.Compute(LayoutEnvironment.Test, G, Ledger(facts)).RecordDigest);
        }

        [Fact]
        public void A_holder_accepts_newer_records_and_doubts_conflicting_ones()
        {
            var facts = Facts();
            // first covers only the first two facts and second covers all four.
            var first = LayoutEngine.Compute(LayoutEnvironment.Prod, G, Ledger(facts.Take(2)));
            var second = LayoutEngine.Compute(LayoutEnvironment.Prod, G, Ledger(facts));
            // Under the minimum jump bound, moving from first to second gives Applied, the reverse
            // gives Older, and a record judged against itself gives SameLimit.
            Assert.Equal(RecordVerdict.Applied, second.Judge(first, null, RecordRules.MinimumJumpBound));
            Assert.Equal(RecordVerdict.Older, first.Judge(second, null, RecordRules.MinimumJumpBound));
            Assert.Equal(RecordVerdict.SameLimit, second.Judge(second, null, RecordRules.MinimumJumpBound));
            // With a bound of 0 the same step from first to second gives Doubt instead of Applied.
            Assert.Equal(RecordVerdict.Doubt, second.Judge(first, null, 0));
            // A record computed for the Test environment is NotForThisHolder when judged against
            // the Prod record.
            Assert.Equal(RecordVerdict.NotForThisHolder, LayoutEngine.Compute(LayoutEnvironment.Test, G, Ledger(facts)).Judge(first, null, RecordRules.MinimumJumpBound));
        }

        [Fact]
        public void Wire_messages_round_trip_and_a_current_holder_gets_not_modified()
        {
            var record = LayoutEngine.Compute(LayoutEnvironment.Prod, G, Ledger(Facts()));
            // The record goes through its message form and JSON and back; ToRecord is given the
            // environment, and the digest survives the round trip.
            var json = JsonSerializer.Serialize(LayoutRecordMessage.From(record));
            var back = JsonSerializer.Deserialize<LayoutRecordMessage>(json).ToRecord(LayoutEnvironment.Prod);
            Assert.Equal(record.RecordDigest, back.RecordDigest);

            // A Reconcile request that already names the offset and hex digest of the record being
            // served.
            var request = new LayoutRequestMessage
            {
                RequestId = Guid.NewGuid().ToString("N"),
                ReplyToRoutingKey = Guid.NewGuid().ToString(),
                Purpose = LayoutRequestPurpose.Reconcile,
                HeldFactOffset = record.FactOffset,
                HeldRecordDigest = LayoutDigests.Hex(record.RecordDigest),
            };
            Assert.True(request.IsWellFormed);
            // The time passed is MinPlausibleUnixMs plus 1000, just above the lowest plausible
            // time; for this request object the outcome is Current.
            var reply = LayoutReplyMessage.For(request, G, record, record.FactOffset, LayoutLimits.MinPlausibleUnixMs + 1000, null);
            Assert.Equal(LayoutReplyOutcome.Current, reply.Outcome);
            // A copy of the same request made by a JSON round trip, with the same other arguments,
            // is answered NotModified instead.
            var fresh = LayoutReplyMessage.For(JsonSerializer.Deserialize<LayoutRequestMessage>(JsonSerializer.Serialize(request)), G, record, record.FactOffset, LayoutLimits.MinPlausibleUnixMs + 1000, null);
            Assert.Equal(LayoutReplyOutcome.NotModified, fresh.Outcome);

            // States for a fresh random grid, not G.
            var states = new LayoutStateMessage { Grid = Guid.NewGuid(), AsOf = LayoutLimits.MinPlausibleUnixMs };
            // States for another grid are refused, and the refusal is ReplyStatesFault with
            // ".Grid" appended to name the field.
            LayoutReplyMessage.ForWithStatesOrWithout(request, G, record, record.FactOffset, LayoutLimits.MinPlausibleUnixMs, states, out var refusal);
            Assert.Equal(LayoutRefusalReasons.ReplyStatesFault + ".Grid", refusal);
            // The key is "layout.record." followed by the grid id as 32 hex digits with no hyphens
            // (format N).
            Assert.Equal($"layout.record.{G:N}", LayoutNames.RecordKey(G));
        }

        [Fact]
        public void Pushed_states_verify_and_say_which_record_node_a_renamed_subject_is_drawn_as()
        {
            // Two alias entries that chain service:old to service:mid and then to service:new.
            var states = new LayoutStateMessage
            {
                Grid = G,
                AsOf = LayoutLimits.MinPlausibleUnixMs + 10,
                Aliases = { new LayoutStateMessage.AliasEntry { From = "service:old", To = "service:mid" }, new LayoutStateMessage.AliasEntry { From = "service:mid", To = "service:new" } },
            };
            // A check time equal to AsOf passes.
            states.Verify(G, states.AsOf);
            var record = new HashSet<string> { "service:new" };
            // service:old is not in the record set, but its chain ends at service:new, which is,
            // so that is the node it is drawn as.
            Assert.Equal("service:new", states.DrawnAs("service:old", record));
            // An id with no alias entry that is absent from the set gives null.
            Assert.Null(states.DrawnAs("service:other", record));
            // A check time of AsOf minus MaxStateAheadMs minus 1 leaves AsOf one millisecond past
            // the allowed lead, so Verify throws and names AsOf as the parameter.
            Assert.Equal("AsOf", Assert.Throws<ArgumentException>(() => states.Verify(G, states.AsOf - LayoutLimits.MaxStateAheadMs - 1)).ParamName);
        }
    }
}
