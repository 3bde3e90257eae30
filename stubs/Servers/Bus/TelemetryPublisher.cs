// Stand-in for the instrumented services and their collector: publishes OTLP trace and log export messages for a grid
// to the broker's telemetry exchange, routed as the collector does ("<message type>.<grid:N>", protobuf body, 5 min
// expiry). One trace is the call chain web → orders (server) → orders calls db.example:5432 (client) and publishes an
// OrderPlaced message to the "shipments" queue (producer), which orders-worker consumes (consumer), with a log per
// service. `--publish-demo` on the servers publishes one such trace a second for every grid in the data.
using Google.Protobuf;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Logs.V1;
using OpenTelemetry.Proto.Resource.V1;
using OpenTelemetry.Proto.Trace.V1;
using RabbitMQ.Client;
using OtlpSpan = OpenTelemetry.Proto.Trace.V1.Span;

namespace Servers.Bus;

public static class TelemetryPublisher
{
    /// <summary>Publishes one trace (five spans; failed: the two server spans fail) and its two logs for <paramref name="grid"/>.</summary>
    public static async Task PublishAsync(IConnection connection, string exchange, Guid grid, string traceId = null, bool failed = false)
    {
        var trace = ByteString.CopyFrom(Convert.FromHexString(traceId ?? Guid.NewGuid().ToString("N")));
        var now = DateTime.UtcNow;
        var (root, server, publish) = (Id(), Id(), Id());
        var traces = new ExportTraceServiceRequest();
        traces.ResourceSpans.Add(SpansOf("web", Make(trace, root, ByteString.Empty, "GET /checkout", OtlpSpan.Types.SpanKind.Server, now, failed)));
        traces.ResourceSpans.Add(SpansOf("orders",
            Make(trace, server, root, "POST /orders", OtlpSpan.Types.SpanKind.Server, now, failed),
            Make(trace, Id(), server, "SELECT orders", OtlpSpan.Types.SpanKind.Client, now, false, ("server.address", "db.example"), ("server.port", "5432"), ("db.system", "postgresql")),
            Make(trace, publish, server, "shipments publish", OtlpSpan.Types.SpanKind.Producer, now, false, Message("publish"))));
        traces.ResourceSpans.Add(SpansOf("orders-worker", Make(trace, Id(), publish, "shipments process", OtlpSpan.Types.SpanKind.Consumer, now.AddMilliseconds(40), false, Message("process"))));
        var logs = new ExportLogsServiceRequest();
        foreach (var service in new[] { "web", "orders" })
        {
            var scope = new ScopeLogs();
            scope.LogRecords.Add(new LogRecord
            {
                TraceId = trace, SpanId = server, TimeUnixNano = Nanos(now), SeverityNumber = failed ? SeverityNumber.Error : SeverityNumber.Info,
                SeverityText = failed ? "Error" : "Information", Body = new AnyValue { StringValue = service + " handled the order" }
            });
            var resourceLogs = new ResourceLogs { Resource = ResourceOf(service) };
            resourceLogs.ScopeLogs.Add(scope);
            logs.ResourceLogs.Add(resourceLogs);
        }
        await using var channel = await connection.CreateChannelAsync();
        await channel.ExchangeDeclareAsync(exchange, "topic", durable: true, autoDelete: false);
        var properties = new BasicProperties { Expiration = "300000" };
        foreach (IMessage message in new IMessage[] { traces, logs })
            await channel.BasicPublishAsync(exchange, $"{message.GetType().FullName}.{grid:N}", false, properties, message.ToByteArray());
    }

    /// <summary>Publishes a trace a second (every fifth one failed) for each grid until <paramref name="stop"/>.</summary>
    public static async Task RunDemoAsync(BusProxyOptions broker, string exchange, IReadOnlyList<Guid> grids, CancellationToken stop)
    {
        var factory = new ConnectionFactory { HostName = broker.BrokerHost, Port = broker.BrokerPort, UserName = broker.BrokerUser, Password = broker.BrokerPassword };
        await using var connection = await factory.CreateConnectionAsync(stop);
        for (var i = 0; !stop.IsCancellationRequested; i++)
        {
            foreach (var grid in grids) await PublishAsync(connection, exchange, grid, failed: i % 5 == 4);
            try { await Task.Delay(TimeSpan.FromSeconds(1), stop); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>The messaging attributes of the publish and its consume: the queue, and the consumable's type the grid tracks.</summary>
    private static (string, string)[] Message(string operation) => new[]
    {
        ("messaging.system", "rabbitmq"), ("messaging.destination.name", "shipments"), ("messaging.operation", operation),
        ("immersive.tracked-consumable-type", "OrderPlaced")
    };

    private static ByteString Id() => ByteString.CopyFrom(Guid.NewGuid().ToByteArray().AsSpan(0, 8));

    private static ulong Nanos(DateTime t) => (ulong)(t - DateTime.UnixEpoch).Ticks * 100UL;

    private static OtlpSpan Make(ByteString trace, ByteString id, ByteString parent, string name, OtlpSpan.Types.SpanKind kind, DateTime start, bool failed,
        params (string Key, string Value)[] attributes)
    {
        var span = new OtlpSpan
        {
            TraceId = trace, SpanId = id, ParentSpanId = parent, Name = name, Kind = kind,
            StartTimeUnixNano = Nanos(start), EndTimeUnixNano = Nanos(start.AddMilliseconds(40)),
            Status = new Status { Code = failed ? Status.Types.StatusCode.Error : Status.Types.StatusCode.Ok }
        };
        foreach (var (key, value) in attributes) span.Attributes.Add(new KeyValue { Key = key, Value = new AnyValue { StringValue = value } });
        return span;
    }

    private static Resource ResourceOf(string service)
    {
        var resource = new Resource();
        foreach (var (key, value) in new[] { ("service.name", service), ("service.instance.id", service + "-1"), ("host.name", service + ".example") })
            resource.Attributes.Add(new KeyValue { Key = key, Value = new AnyValue { StringValue = value } });
        return resource;
    }

    private static ResourceSpans SpansOf(string service, params OtlpSpan[] spans)
    {
        var scope = new ScopeSpans { Scope = new InstrumentationScope { Name = "publisher" } };
        scope.Spans.Add(spans);
        var resourceSpans = new ResourceSpans { Resource = ResourceOf(service) };
        resourceSpans.ScopeSpans.Add(scope);
        return resourceSpans;
    }
}
