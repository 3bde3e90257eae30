using System;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using IF.APM.Client.Direct;
using Microsoft.Extensions.Logging.Abstractions;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Logs.V1;
using OpenTelemetry.Proto.Resource.V1;
using OpenTelemetry.Proto.Trace.V1;
using RabbitMQ.Client;
using OtlpSpan = OpenTelemetry.Proto.Trace.V1.Span;

namespace Program.Tests
{
    /// <summary>
    /// Test helper standing in for instrumented services: publishes OTLP traces and logs for a grid to the bus
    /// exchange, routed as the collector does (message type + ".{grid:N}"). One trace is a call chain
    /// web → orders (server) → orders calls db.example:5432 (client), with one log per service.
    /// </summary>
    public static class OtlpPublisher
    {
        public static async Task PublishAsync(IConnection connection, string exchange, Guid grid, string traceId = null, bool failed = false)
        {
            var trace = ByteString.CopyFrom(Convert.FromHexString(traceId ?? Guid.NewGuid().ToString("N")));
            var now = DateTime.UtcNow;
            var root = Id();
            var server = Id();
            var traces = new ExportTraceServiceRequest();
            traces.ResourceSpans.Add(Resource("web", Make(trace, root, ByteString.Empty, "GET /checkout", OtlpSpan.Types.SpanKind.Server, now, failed)));
            traces.ResourceSpans.Add(Resource("orders",
                Make(trace, server, root, "POST /orders", OtlpSpan.Types.SpanKind.Server, now, failed),
                Make(trace, Id(), server, "SELECT orders", OtlpSpan.Types.SpanKind.Client, now, false, ("server.address", "db.example"), ("server.port", "5432"), ("db.system", "postgresql"))));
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
            var client = new SparseDiagnosticClient(NullLogger.Instance, connection, exchange);
            await client.SendAsync(traces, null, new[] { grid.ToString("N") });
            await client.SendAsync(logs, null, new[] { grid.ToString("N") });
        }

        private static ByteString Id() => ByteString.CopyFrom(Guid.NewGuid().ToByteArray().Take(8).ToArray());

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

        private static OpenTelemetry.Proto.Resource.V1.Resource ResourceOf(string service)
        {
            var resource = new OpenTelemetry.Proto.Resource.V1.Resource();
            resource.Attributes.Add(new KeyValue { Key = "service.name", Value = new AnyValue { StringValue = service } });
            resource.Attributes.Add(new KeyValue { Key = "service.instance.id", Value = new AnyValue { StringValue = service + "-1" } });
            resource.Attributes.Add(new KeyValue { Key = "host.name", Value = new AnyValue { StringValue = service + ".example" } });
            return resource;
        }

        private static ResourceSpans Resource(string service, params OtlpSpan[] spans)
        {
            var scope = new ScopeSpans { Scope = new InstrumentationScope { Name = "publisher" } };
            scope.Spans.Add(spans);
            var resourceSpans = new ResourceSpans { Resource = ResourceOf(service) };
            resourceSpans.ScopeSpans.Add(scope);
            return resourceSpans;
        }
    }
}
