// Stand-in for the analytics worker's replay on the telemetry bus: answers each ReplayRequestMessage by publishing the
// spans the API's telemetry area holds for the requested window again, an OTLP trace export a trace, marked
// "if.replay", to the request's reply key. The grid is the one the request's gsid header names; a request without one (the
// developer console's) is answered with every grid's spans of the window.
using Google.Protobuf;
using IF.APM.Analytics.Messages;
using IF.APM.Client.Direct.Receiver;
using Microsoft.Extensions.Logging.Abstractions;
using OpenTelemetry.Proto.Collector.Trace.V1;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Resource.V1;
using OpenTelemetry.Proto.Trace.V1;
using RabbitMQ.Client;
using Servers.Api;
using OtlpSpan = OpenTelemetry.Proto.Trace.V1.Span;

namespace Servers.Bus;

public static class ReplayServer
{
    /// <summary>Answers replay requests from <paramref name="store"/> until <paramref name="stop"/>.</summary>
    public static async Task RunAsync(BusProxyOptions broker, string exchange, TelemetryStore store, CancellationToken stop)
    {
        var factory = new RabbitMQ.Client.ConnectionFactory { HostName = broker.BrokerHost, Port = broker.BrokerPort, UserName = broker.BrokerUser, Password = broker.BrokerPassword };
        await using var connection = await factory.CreateConnectionAsync(stop);
        using var requests = new TransientDiagnosticReceiver<ReplayRequestMessage>(NullLogger.Instance, connection, exchange, null);
        requests.MessageReceivedAsync = async (context, cancellationToken) =>
        {
            var request = context.Message;
            if (string.IsNullOrEmpty(request?.ReplyToRoutingKey)) return;
            var named = Guid.TryParse(context.Headers?.FirstOrDefault(h => h.Key == "gsid").Value, out var g) ? g : (Guid?)null;
            var (begin, end) = (request.BeginDateTime.ToUniversalTime(), request.EndDateTime.ToUniversalTime());
            var spans = store.Spans(named).Where(s => s.Start >= begin && s.Start <= end).ToList();
            if (spans.Count == 0) return;
            await using var channel = await connection.CreateChannelAsync(cancellationToken: cancellationToken);
            foreach (var trace in spans.GroupBy(s => s.TraceId))
                await channel.BasicPublishAsync(exchange, request.ReplyToRoutingKey, false, new BasicProperties { Expiration = "300000" },
                    Export(trace).ToByteArray(), cancellationToken);
        };
        await requests.StartAsync(stop);
        try { await Task.Delay(Timeout.Infinite, stop); } catch (OperationCanceledException) { }
    }

    /// <summary>The spans as a trace export, a resource (marked as a replay) per service.</summary>
    private static ExportTraceServiceRequest Export(IEnumerable<SpanRecord> spans)
    {
        var export = new ExportTraceServiceRequest();
        foreach (var service in spans.GroupBy(s => s.Service))
        {
            var resource = new Resource();
            foreach (var (key, value) in service.First().Resource.Append(new("if.replay", "true"))) resource.Attributes.Add(Value(key, value));
            var scope = new ScopeSpans { Scope = new InstrumentationScope { Name = "replay" } };
            foreach (var s in service)
            {
                var span = new OtlpSpan
                {
                    TraceId = Bytes(s.TraceId), SpanId = Bytes(s.SpanId), ParentSpanId = Bytes(s.ParentSpanId), Name = s.Name, Kind = (OtlpSpan.Types.SpanKind)s.Kind,
                    StartTimeUnixNano = Nanos(s.Start), EndTimeUnixNano = Nanos(s.End),
                    Status = new Status { Code = s.Error ? Status.Types.StatusCode.Error : Status.Types.StatusCode.Ok, Message = s.StatusMessage ?? "" }
                };
                foreach (var (key, value) in s.Tags) span.Attributes.Add(Value(key, value));
                foreach (var e in s.Events)
                {
                    var added = new OtlpSpan.Types.Event { Name = e.Name, TimeUnixNano = Nanos(e.Time) };
                    foreach (var (key, value) in e.Attributes) added.Attributes.Add(Value(key, value));
                    span.Events.Add(added);
                }
                scope.Spans.Add(span);
            }
            var resourceSpans = new ResourceSpans { Resource = resource };
            resourceSpans.ScopeSpans.Add(scope);
            export.ResourceSpans.Add(resourceSpans);
        }
        return export;
    }

    private static KeyValue Value(string key, string value) => new() { Key = key, Value = new AnyValue { StringValue = value ?? "" } };
    private static ByteString Bytes(string hex) => ByteString.CopyFrom(Convert.FromHexString(hex ?? ""));
    private static ulong Nanos(DateTime t) => (ulong)(t - DateTime.UnixEpoch).Ticks * 100UL;
}
