// Stand-in for the layout service on the telemetry bus. For each grid whose layoutSource is "server"
// (ServerData/apm.json) it lays out the spans the API's telemetry area holds with 050's FactExtractor, FactLedger and
// LayoutEngine, folding in the renames confirmed in the rulings area. Whenever the facts change it publishes the record
// on layout.record.<grid> and the node states on layout.state.<grid> (with the confirmed renames as aliases). It
// answers each layout request on the grid's request key, sending 050's reply to the request's reply key.
using IF.APM.Client.Abstractions;
using IF.APM.Client.Direct;
using IF.APM.Client.Direct.Receiver;
using IF.APM.Identity;
using IF.APM.Inference;
using IF.APM.Layout;
using IF.APM.Layout.Messages;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client;
using Servers.Api;

namespace Servers.Bus;

public sealed class LayoutServer : SparseDiagnosticClient
{
    private readonly AsyncLocal<string> _routingKey = new();
    private readonly TelemetryStore _store;
    private readonly Func<Guid, List<(string From, string To)>> _renames;
    private readonly Dictionary<Guid, Layout> _layouts = new();

    private sealed class Layout
    {
        public FactLedger Ledger = new();
        public LayoutRecord Record;
        public LayoutStateMessage States;
        public string Renames = "";
        public DateTime Published;
    }

    private LayoutServer(IConnection connection, string exchange, TelemetryStore store, Func<Guid, List<(string From, string To)>> renames)
        : base(NullLogger.Instance, connection, exchange) => (_store, _renames) = (store, renames);

    /// <summary>Serves the layout of <paramref name="grids"/> until <paramref name="stop"/>; the facts are looked at every second.</summary>
    public static async Task RunAsync(BusProxyOptions broker, string exchange, TelemetryStore store, IReadOnlyList<Guid> grids,
        Func<Guid, List<(string From, string To)>> renames, CancellationToken stop)
    {
        if (grids.Count == 0) return;
        var factory = new RabbitMQ.Client.ConnectionFactory { HostName = broker.BrokerHost, Port = broker.BrokerPort, UserName = broker.BrokerUser, Password = broker.BrokerPassword };
        await using var connection = await factory.CreateConnectionAsync(stop);
        var server = new LayoutServer(connection, exchange, store, renames);
        using var requests = new Requests(connection, exchange);
        requests.MessageReceivedAsync = server.AnswerAsync;
        await requests.StartAsync(stop);
        foreach (var grid in grids) await requests.BindToAdditionalRoutingKeyAsync(LayoutNames.RequestKey(grid), stop);
        while (!stop.IsCancellationRequested)
        {
            foreach (var grid in grids) await server.UpdateAsync(grid, stop);
            try { await Task.Delay(TimeSpan.FromSeconds(1), stop); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>Lays the grid's spans out again when their facts or the confirmed renames changed, and publishes the new record and states.</summary>
    private async Task UpdateAsync(Guid grid, CancellationToken stop)
    {
        var renames = _renames(grid);
        var store = new InMemoryServiceRenameStore();
        foreach (var (from, to) in renames)
            if (NodeIds.TryParse(from, out _, out _, out var old) && NodeIds.TryParse(to, out _, out _, out var now) && old != null && now != null)
                store.Add(new ServiceRename((GridId)grid, old, now));
        var since = DateTime.UtcNow.AddMinutes(-10);
        var spans = _store.Spans(grid).Where(s => s.Start >= since).Select(Observation).TakeLast(FactExtractor.MaxSpansPerBatch).ToList();
        var tick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var facts = FactExtractor.Extract(grid, spans, tick, new IdentityResolver(new InMemoryGridAliasStore(), TimeSpan.FromHours(1), store)).Facts;
        var renamed = string.Join("\n", renames);
        Layout layout;
        lock (_layouts)
        {
            layout = _layouts.TryGetValue(grid, out var held) ? held : _layouts[grid] = new Layout();
            // Known facts and the same renames: the record stands (its states renewed every ten seconds). Otherwise a new
            // ledger continues the offsets, so records only move forward.
            if (facts.Count == 0 || layout.Renames == renamed && facts.All(f => layout.Ledger.Contains(f.Key)))
            {
                if (layout.Record == null || DateTime.UtcNow - layout.Published < TimeSpan.FromSeconds(10)) return;
                layout.States.AsOf = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else Lay(grid, layout, facts, renames, renamed);
            layout.Published = DateTime.UtcNow;
        }
        await PublishAsync(LayoutNames.RecordKey(grid), LayoutRecordMessage.From(layout.Record), grid, stop);
        await PublishAsync(LayoutNames.StateKey(grid), layout.States, grid, stop);
    }

    private static void Lay(Guid grid, Layout layout, IReadOnlyList<LayoutFact> facts, IReadOnlyList<(string From, string To)> renames, string renamed)
    {
        var ledger = new FactLedger();
        var offset = layout.Ledger.Offset;
        foreach (var fact in facts) ledger.Accept(fact, ++offset, "stand-in");
        layout.Ledger = ledger;
        layout.Renames = renamed;
        layout.Record = LayoutEngine.Compute(LayoutEnvironment.Prod, grid, ledger, displayDelayMs: 0);
        var asOf = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        layout.States = new LayoutStateMessage
        {
            Grid = grid, AsOf = asOf, StateDigest = layout.Record.FactOffset.ToString(),
            States = layout.Record.Topology.Nodes.Select(n => new LayoutStateMessage.StateEntry
            {
                Subject = n.Id, State = n.Kind == LayoutNodeKind.Service ? PlatformState.Observed : PlatformState.Dependency, Since = asOf
            }).ToList(),
            Aliases = renames.Select(r => new LayoutStateMessage.AliasEntry { From = r.From, To = r.To }).ToList()
        };
    }

    private Task AnswerAsync(MessageContext<LayoutRequestMessage> context, CancellationToken stop)
    {
        var grid = Guid.TryParseExact(context.RoutingKey[(context.RoutingKey.LastIndexOf('.') + 1)..], "N", out var g) ? g : Guid.Empty;
        if (!context.Message.TryGetReplyKey(out var replyKey) || !context.Message.IsWellFormed) return Task.CompletedTask;
        Layout layout;
        lock (_layouts) _layouts.TryGetValue(grid, out layout);
        var reply = LayoutReplyMessage.For(context.Message, grid, layout?.Record, layout?.Record?.FactOffset ?? 0,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), layout?.Record == null ? null : layout.States);
        return PublishAsync(replyKey, reply, grid, stop);
    }

    private Task PublishAsync<T>(string routingKey, T message, Guid grid, CancellationToken stop)
    {
        _routingKey.Value = routingKey;
        return SendAsync(message, new MessageHeaders { ["if-gsid"] = grid.ToString("N") }, null, stop);
    }

    protected override string GetRoutingKey<T>(T message) => _routingKey.Value;

    /// <summary>A span as the identity rules read it.</summary>
    public static SpanObservation Observation(SpanRecord s)
        => new(s.TraceId, s.SpanId, s.ParentSpanId == "" ? null : s.ParentSpanId, (ObservedSpanKind)s.Kind, s.Start, s.End,
            s.Resource.ToDictionary(a => a.Key, a => (object)a.Value), s.Tags.ToDictionary(a => a.Key, a => (object)a.Value),
            s.Error ? ObservedSpanStatus.Error : ObservedSpanStatus.Ok, s.Events.Select(e => e.Name));

    private sealed class Requests : TransientDiagnosticReceiver<LayoutRequestMessage>
    {
        public Requests(IConnection connection, string exchange) : base(NullLogger.Instance, connection, exchange, null) => BindToDefaultRoutingKey = false;
    }
}
