/*
 * Tests how spans become service identities and node ids, and how an IdentityResolver learns which
 * service answers an address and uses that to resolve calls. It also covers how confirmed renames
 * map old node ids to current ones, and how RenameDetector suggests renames from service activity.
 * The Apm helper builds span observations on the fixed base time T0, each lasting 0.1 seconds,
 * with the service name as the only resource attribute. Apm also makes resolvers with a one-hour
 * window for learned aliases. Each test creates its own resolver and stores, so tests share
 * nothing but these constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;
using IF.APM.Identity.Keys;
using Xunit;

namespace Program.Tests
{
    /// <summary>Spans and resolvers for the telemetry-model tests.</summary>
    internal static class Apm
    {
        public static readonly DateTimeOffset T0 = new DateTimeOffset(2025, 3, 3, 12, 0, 0, TimeSpan.Zero);
        public static readonly GridId Grid = new GridId(new Guid("5b0d7a52-2a4c-4f55-9a5e-1f6f00c0ffee"));

        /// <summary>
        /// Overload for the common case, with status Unset. The attribute tuples become a
        /// dictionary, so a duplicate key makes ToDictionary throw.
        /// </summary>
        public static SpanObservation Span(string trace, string id, string parent, ObservedSpanKind kind, double startSec, string service,
            params (string Key, object Value)[] attributes)
            => Span(trace, id, parent, kind, startSec, service, ObservedSpanStatus.Unset, attributes);

        /// <summary>
        /// A null service leaves the resource attributes null rather than empty, which is how tests
        /// make spans with no service name. The span starts startSec seconds after T0; for example,
        /// 600 gives T0 + 10 min, ending 0.1 s later.
        /// </summary>
        public static SpanObservation Span(string trace, string id, string parent, ObservedSpanKind kind, double startSec, string service,
            ObservedSpanStatus status, params (string Key, object Value)[] attributes)
            => new SpanObservation(trace, id, parent, kind, T0.AddSeconds(startSec), T0.AddSeconds(startSec + 0.1),
                service == null ? null : new Dictionary<string, object> { ["service.name"] = service },
                attributes.ToDictionary(a => a.Key, a => a.Value), status);

        /// <summary>
        /// Without a rename store the resolver gets an InMemoryAliasStore. With one, it gets an
        /// InMemoryGridAliasStore and the renames, so rename tests also run on a different alias
        /// store.
        /// </summary>
        public static IdentityResolver Resolver(IServiceRenameStore renames = null)
            => renames == null
                ? new IdentityResolver(new InMemoryAliasStore(), TimeSpan.FromHours(1))
                : new IdentityResolver(new InMemoryGridAliasStore(), TimeSpan.FromHours(1), renames);
    }

    public class ApmIdentityTests
    {
        private static readonly DateTimeOffset T0 = Apm.T0;
        private static readonly GridId Grid = Apm.Grid;

        [Fact]
        public void A_span_is_its_service_and_node_id_with_host_and_unknown_fallbacks()
        {
            var resolver = Apm.Resolver();
            // Built directly rather than through Apm.Span, so it can set service.instance.id and
            // pass null attributes.
            var span = new SpanObservation("t", "s", null, ObservedSpanKind.Server, T0, T0,
                new Dictionary<string, object> { ["service.name"] = "orders", ["service.instance.id"] = "pod-1" }, null);
            Assert.Equal(new ServiceIdentity("orders", "pod-1"), resolver.Describe(span));
            Assert.Equal("service:orders", NodeIds.ForSpan(resolver, span));
            // A client span with no service name falls back to server.address, lower-cased and
            // with its trailing dot removed: DB.local. becomes db.local.
            Assert.Equal("service:db.local", NodeIds.ForSpan(resolver, Apm.Span("t", "c", null, ObservedSpanKind.Client, 0, null, ("server.address", "DB.local."))));
            // A whitespace-only service name with no address gives an unknown node id.
            Assert.True(NodeIds.IsUnknown(NodeIds.ForSpan(resolver, Apm.Span("t", "x", null, ObservedSpanKind.Internal, 0, " "))));
        }

        [Theory]
        [InlineData("orders", null, null)]
        [InlineData("a/b@c%d", "pod@1", "shop/eu")]
        public void Canonical_service_identity_round_trips_through_a_node_id(string service, string instance, string ns)
        {
            var identity = new ServiceIdentity(service, instance, ns);
            Assert.True(NodeIds.TryParse(NodeIds.ForService(identity), out var kind, out _, out var parsed));
            Assert.Equal(NodeKind.Service, kind);
            Assert.Equal(identity, parsed);
            // Level follows the instance: null gives Service level, and any instance gives
            // Instance level.
            Assert.Equal(instance == null ? IdentityLevel.Service : IdentityLevel.Instance, parsed.Level);
        }

        [Fact]
        public void Node_kind_spellings_of_one_kind_are_one_value()
        {
            // The Destination and BrokerDestination spellings are one enum value, as are
            // DependencyLake and Client. A node id with an empty key fails to parse.
            Assert.True(NodeIds.TryParse(NodeIds.ForDestination("q"), out var kind, out var key, out _));
            Assert.Equal((NodeKind.Destination, "q"), (kind, key));
            Assert.Equal(NodeKind.BrokerDestination, kind);
            Assert.Equal(NodeKind.DependencyLake, NodeKind.Client);
            Assert.False(NodeIds.TryParse("service:", out _, out _, out _));
        }

        [Fact]
        public void Learning_confirms_which_service_answers_an_address_and_refuses_loopback()
        {
            var resolver = Apm.Resolver();
            // A client span teaches nothing: learning returns null for the address it calls.
            Assert.Null(resolver.Learn(Grid, Apm.Span("t", "s0", null, ObservedSpanKind.Client, 0, "orders", ("server.address", "orders.local"))));
            Assert.Null(resolver.Learn(Grid, Apm.Span("t", "s1", null, ObservedSpanKind.Server, 0, "orders", ("server.address", "127.0.0.1"))));
            // First confirmation, at T0; its result is not checked.
            resolver.Learn(Grid, Apm.Span("t", "s2", null, ObservedSpanKind.Server, 0, "orders", ("server.address", "Orders.Local")));
            // Orders.Local and orders.local count as one address, so the two confirmations 600 s
            // apart give a LongestGap of 10 minutes.
            var alias = resolver.Learn(Grid, Apm.Span("t", "s3", null, ObservedSpanKind.Server, 600, "orders", ("server.address", "orders.local")));
            Assert.Equal((2, TimeSpan.FromMinutes(10), T0), (alias.Confirmations, alias.LongestGap, alias.FirstConfirmed));
            // A gap past the window starts a new use of the address.
            var later = resolver.Learn(Grid, Apm.Span("t", "s4", null, ObservedSpanKind.Server, 600 + 7200, "orders", ("server.address", "orders.local")));
            // 7800 s is 600 + 7200, two hours after the last confirmation and past the one-hour
            // window, so FirstConfirmed restarts at this span.
            Assert.Equal(T0.AddSeconds(7800), later.FirstConfirmed);
            var call = Apm.Span("t2", "c", null, ObservedSpanKind.Client, 0, "web", ("server.address", "orders.local"));
            // An answer whose parent id is other, not the call's id c, is rejected with
            // ArgumentException, and so is the default GridId.
            Assert.Throws<ArgumentException>(() => resolver.Learn(Grid, call, Apm.Span("t2", "a", "other", ObservedSpanKind.Server, 0, "orders")));
            Assert.Throws<ArgumentException>(() => resolver.Learn(default(GridId), call));
        }

        [Fact]
        public void Resolving_a_call_edge_goes_answer_then_declared_peer_then_learned_alias()
        {
            var resolver = Apm.Resolver();
            var call = Apm.Span("t", "c", null, ObservedSpanKind.Client, 10, "web", ("server.address", "api.local"), ("server.port", 8080));
            // With no answer, no peer.service and nothing learned, the call is unresolved. Its
            // dependency key still joins address and port: api.local:8080.
            Assert.Equal(ResolutionKind.Unresolved, resolver.Resolve(Grid, call).Kind);
            Assert.Equal("api.local:8080", DependencyKeyResolver.ForDependency(call.Attributes));

            var answer = Apm.Span("t", "a", "c", ObservedSpanKind.Server, 10, "api");
            // A server span whose parent is the call resolves it directly to that span's service.
            var byAnswer = resolver.Resolve(Grid, call, answer);
            Assert.Equal((ResolutionKind.Resolved, ResolutionBasis.AnsweringSpan, "api"), (byAnswer.Kind, byAnswer.Basis, byAnswer.Identity.Service));

            // peer.service resolves a call with no answer. The service name billing comes from the
            // attribute, not from the address x.local.
            var declared = resolver.Resolve(Grid, Apm.Span("t", "d", null, ObservedSpanKind.Client, 10, "web", ("server.address", "x.local"), ("peer.service", "billing")));
            Assert.Equal((ResolutionBasis.DeclaredPeerService, "billing"), (declared.Basis, declared.Identity.Service));

            // Learning from the call and answer records api.local as api, so the same call later
            // resolves with no answer given.
            resolver.Learn(Grid, call, answer);
            var learned = resolver.Resolve(Grid, call);
            Assert.Equal((ResolutionBasis.LearnedAlias, "api"), (learned.Basis, learned.Identity.Service));
            // A landing recorded by address resolves through the host alias.
            Assert.Equal(ResolutionKind.Resolved, resolver.Resolve(Grid, new PeerKey(PeerKeyKind.Address, "api.local"), T0.AddSeconds(20)).Kind);
            // The same host queried by Host key three hours on no longer resolves.
            Assert.Equal(ResolutionKind.Unresolved, resolver.Resolve(Grid, new PeerKey(PeerKeyKind.Host, "api.local"), T0.AddHours(3)).Kind);

            // A second service confirmed for api.local at 30 s makes the host ambiguous between
            // api and api-green at 40 s.
            resolver.Learn(Grid, "api.local", new ServiceIdentity("api-green"), T0.AddSeconds(30));
            Assert.Equal(ResolutionKind.Ambiguous, resolver.Resolve(Grid, new PeerKey(PeerKeyKind.Host, "api.local"), T0.AddSeconds(40)).Kind);

            // A producer span is keyed by its messaging destination, which no alias covers, so it
            // stays unresolved with a Messaging key.
            var messaging = resolver.Resolve(Grid, Apm.Span("t", "p", null, ObservedSpanKind.Producer, 10, "web", ("messaging.destination.name", "orders")));
            Assert.Equal((ResolutionKind.Unresolved, PeerKeyKind.Messaging), (messaging.Kind, messaging.PeerKey.Kind));
            // A client span with neither address nor peer service has no key, and Resolve returns
            // null instead of an Unresolved result.
            Assert.Null(resolver.Resolve(Grid, Apm.Span("t", "i", null, ObservedSpanKind.Client, 10, "web")));
        }

        [Fact]
        public void Confirmed_renames_are_applied_and_cycles_and_conflicts_ignored()
        {
            // The store holds a two-step chain from orders to orders-v2 to orders-v3, two
            // conflicting renames of a, an inactive rename of x, and a rename of x in another
            // grid.
            var store = new InMemoryServiceRenameStore();
            var old = new ServiceIdentity("orders");
            var mid = new ServiceIdentity("orders-v2");
            var now = new ServiceIdentity("orders-v3");
            store.Add(new ServiceRename(Grid, old, mid));
            store.Add(new ServiceRename(Grid, mid, now));
            store.Add(new ServiceRename(Grid, new ServiceIdentity("a"), new ServiceIdentity("b")));
            store.Add(new ServiceRename(Grid, new ServiceIdentity("a"), new ServiceIdentity("c")));
            store.Add(new ServiceRename(Grid, new ServiceIdentity("x"), new ServiceIdentity("y"), isActive: false));
            store.Add(new ServiceRename(new GridId(Guid.NewGuid()), new ServiceIdentity("x"), new ServiceIdentity("z")));
            var map = Apm.Resolver(store).Renames(Grid);

            // The chain collapses to its end and keeps the instance part: orders@pod-1 maps to
            // orders-v3@pod-1.
            Assert.Equal("service:orders-v3@pod-1", map.CanonicalNodeId("service:orders@pod-1"));
            // Former names are listed oldest first.
            Assert.Equal(new[] { old, mid }, map.FormerNames(now));
            // a has two targets, so neither is applied and a keeps its own id.
            Assert.Equal("service:a", map.CanonicalNodeId("service:a"));
            // x keeps its id: its only rename in this grid is inactive, and the other grid's
            // rename is not used.
            Assert.Equal("service:x", map.CanonicalNodeId("service:x"));
            Assert.Equal(2, map.Ignored.Count);
            // A resolver built without a rename store returns the shared Empty map itself.
            Assert.Same(RenameMap.Empty, Apm.Resolver().Renames(Grid));
        }

        [Fact]
        public void A_service_that_hands_over_its_callers_and_address_is_suggested_as_renamed()
        {
            var spans = new List<SpanObservation>();
            // Twenty calls one minute apart from web to orders.local. The first ten are answered
            // by orders and the rest by ordrs, so orders last answers at minute 9 and ordrs first
            // at minute 10.
            for (var i = 0; i < 20; i++)
            {
                var at = i * 60.0;
                var callee = i < 10 ? "orders" : "ordrs";
                spans.Add(Apm.Span("t" + i, "c" + i, null, ObservedSpanKind.Client, at, "web", ("server.address", "orders.local")));
                spans.Add(Apm.Span("t" + i, "s" + i, "c" + i, ObservedSpanKind.Server, at, callee, ("server.address", "orders.local")));
            }
            var resolver = Apm.Resolver();
            // Activity is gathered per service from the spans: orders has web as its only caller
            // and orders.local as its only address.
            var activity = ServiceActivity.From(spans, resolver, Grid);
            var orders = activity.Single(a => a.Service.Service == "orders");
            Assert.Equal(new[] { "service:web" }, orders.Callers);
            Assert.Equal(new[] { "orders.local" }, orders.Addresses);

            // asOf is minute 30, well after the switch at minute 10. The third argument places the
            // start of history an hour before T0.
            var asOf = T0.AddMinutes(30);
            var suggestion = Assert.Single(RenameDetector.Detect(activity, asOf, T0.AddHours(-1)));
            Assert.Equal(("orders", "ordrs"), (suggestion.From.Service, suggestion.To.Service));
            // The basis line gives when the old name stopped, when the new one started, and how
            // many callers moved.
            Assert.StartsWith("orders stopped reporting at 2025-03-03T12:09:00Z. ordrs started at 2025-03-03T12:10:00Z, with 1 of 1 callers", suggestion.Basis.ToLine());

            // A pair already ruled on, or a newcomer explained by the start of history, is withheld.
            var rejected = new[] { new RenamePair(suggestion.From, suggestion.To) };
            // Detect drops a rejected pair, while Screen still lists the candidate and reports
            // RuledOn as the reason it was withheld.
            Assert.Empty(RenameDetector.Detect(activity, asOf, T0.AddHours(-1), rejected: rejected));
            Assert.Equal(RenameRule.RuledOn, RenameDetector.Screen(activity, asOf, T0.AddHours(-1), rejected: rejected)
                .Single(c => c.From.Service == "orders" && c.To.Service == "ordrs").WithheldBy);
            // Moving the start of history to minute 6, after orders began but before ordrs did,
            // withholds the suggestion.
            Assert.Empty(RenameDetector.Detect(activity, asOf, T0.AddMinutes(6)));
        }
    }
}
