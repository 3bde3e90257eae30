/*
 * Builds OpenTelemetry trace and log export requests by hand, round-trips them through their
 * protobuf bytes, and checks how OtelFlattener turns them into flat span and log rows. Kv and S
 * assemble attributes and spans with a fixed trace id, a span id ending in a given number and a
 * fixed start time; Traces wraps spans under one resource with service, host, replay and cpu
 * attributes. The tests cover copied fields, hex ids, time conversion, error and stage
 * classification, replay and host lookups, and a trip over a RabbitMQ topic exchange.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using IF.APM.Client.Direct;
using IF.APM.Client.Direct.Receiver;
using IF.APM.Dto.Abstractions;
using IF.Unity.Diagnostics.Scripts;
using Microsoft.Extensions.Logging.Abstractions;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Logs.V1;
using OpenTelemetry.Proto.Resource.V1;
using OpenTelemetry.Proto.Trace.V1;
using RabbitMQ.Client;
using Xunit;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;
using OtlpSpan = OpenTelemetry.Proto.Trace.V1.Span;

namespace Program.Tests
{
    public class OtlpFlattenTests
    {
        /// <summary>
        /// Nanoseconds since the Unix epoch; at 100 ns per tick, the sub-second part of 123_456_700
        /// ns becomes 1_234_567 ticks in the flattened times.
        /// </summary>
        private const ulong Start = 1_700_000_000_123_456_700UL;

        /// <summary>
        /// Picks the AnyValue field from the runtime type: bool, long and double map to their own
        /// fields, and anything else is cast to string, so integers are passed as long (4L) to land
        /// in IntValue.
        /// </summary>
        private static KeyValue Kv(string key, object value) => new KeyValue
        {
            Key = key,
            Value = value switch
            {
                bool b => new AnyValue { BoolValue = b },
                long l => new AnyValue { IntValue = l },
                double d => new AnyValue { DoubleValue = d },
                _ => new AnyValue { StringValue = (string)value },
            },
        };

        /// <summary>
        /// ms is the duration, added to Start as ms * 1_000_000 ns; ms = 0 instead puts the end one
        /// nanosecond before the start. The status message is empty only for code 0 (Unset), and
        /// http and evt add a status-code attribute and an event at the start time.
        /// </summary>
        private static OtlpSpan S(int id, OtlpSpan.Types.SpanKind kind, Status.Types.StatusCode code = 0, long? http = null, string evt = null, ulong ms = 5)
        {
            // The trace id is bytes 1 through 16 and the span id ends in 0xab then the id byte, so
            // span 1 renders as 000000000000ab01.
            var span = new OtlpSpan
            {
                TraceId = ByteString.CopyFrom(Enumerable.Range(1, 16).Select(b => (byte)b).ToArray()),
                SpanId = ByteString.CopyFrom(new byte[] { 0, 0, 0, 0, 0, 0, 0xab, (byte)id }),
                Name = "op" + id,
                Kind = kind,
                StartTimeUnixNano = Start,
                EndTimeUnixNano = ms == 0 ? Start - 1 : Start + ms * 1_000_000,
                Status = new Status { Code = code, Message = code == 0 ? "" : "m" },
            };
            if (http != null)
                span.Attributes.Add(Kv("http.response.status_code", http.Value));
            if (evt != null)
                span.Events.Add(new OtlpSpan.Types.Event { Name = evt, TimeUnixNano = Start });
            return span;
        }

        private static ExportTraceServiceRequest Traces(object replay, params OtlpSpan[] spans)
        {
            var resource = new Resource();
            resource.Attributes.Add(new[] { Kv("service.name", "svc"), Kv("service.version", "1.2"), Kv("host.name", "h1"), Kv("if.replay", replay), Kv("cpu", 4L) });
            var scope = new ScopeSpans { Scope = new InstrumentationScope { Name = "lib", Version = "9" } };
            scope.Spans.Add(spans);
            var rs = new ResourceSpans { Resource = resource };
            rs.ScopeSpans.Add(scope);
            var request = new ExportTraceServiceRequest();
            request.ResourceSpans.Add(rs);
            // Read back from the wire form, as the receiver does.
            return ExportTraceServiceRequest.Parser.ParseFrom(request.ToByteArray());
        }

        [Fact]
        public void FlattenSpans_CopiesResourceScopeIdsTimesEventsAndLinks()
        {
            var span = S(1, OtlpSpan.Types.SpanKind.Server, evt: "retry");
            span.ParentSpanId = ByteString.CopyFrom(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            span.Attributes.Add(new[] { Kv("ok", true), Kv("ratio", 0.5) });
            span.Links.Add(new OtlpSpan.Types.Link { TraceId = span.TraceId, SpanId = span.SpanId, TraceState = "k=v" });

            // Span 2 is a Producer with ms: 0, so its end precedes its start, and it has no parent
            // id.
            var rows = OtelFlattener.FlattenSpans(Traces(true, span, S(2, OtlpSpan.Types.SpanKind.Producer, ms: 0))).ToList();

            var row = rows[0];
            // SpanKind is the OTLP wire number, in which Server is 2.
            Assert.Equal(("svc", "1.2", "lib", "9", "op1", 2), (row.ServiceName, row.ServiceVersion, row.ScopeName, row.ScopeVersion, row.SpanName, row.SpanKind));
            Assert.Equal("0102030405060708090a0b0c0d0e0f10", row.TraceId);
            Assert.Equal(("000000000000ab01", "0102030405060708"), (row.SpanId, row.ParentSpanId));
            // The start time is expected to carry the 1_234_567 extra ticks from Start's
            // sub-second nanoseconds.
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc).AddTicks(1_234_567), row.StartTime);
            Assert.Equal(DateTimeKind.Utc, row.StartTime.Kind);
            Assert.Equal(5, row.DurationMs);
            Assert.Equal((4L, true, 0.5), ((long)row.ResourceAttributes["cpu"], (bool)row.Attributes["ok"], (double)row.Attributes["ratio"]));
            Assert.Equal(("retry", row.StartTime), (row.Events.Single().Name, row.Events.Single().Timestamp));
            Assert.Equal((row.TraceId, "k=v"), (row.Links.Single().TraceId, row.Links.Single().TraceState));
            // Rows from the same resource share one attribute dictionary instance rather than each
            // holding a copy.
            Assert.Same(row.ResourceAttributes, rows[1].ResourceAttributes);
            // An end before the start is a zero duration, not a wrapped one; a root span's parent is "".
            Assert.Equal((0L, ""), (rows[1].DurationMs, rows[1].ParentSpanId));
            // A bool true in if.replay counts as replay, and the host name is read from host.name.
            Assert.True(row.IsReplay());
            Assert.Equal("h1", row.GetHostName());
        }

        /// <summary>
        /// Each row gives kind, status code (0 Unset, 1 Ok, 2 Error), HTTP status, event, then the
        /// expected error flag and stage. An Error status, a 5xx response or an exception event
        /// marks an error and INCITED, while an Ok status outweighs both (last row); a 404 is not
        /// an error. Without an error, Producer is AWARE, Consumer ENROLLED, and Server or Client
        /// PROCESSED.
        /// </summary>
        [Theory]
        [InlineData(OtlpSpan.Types.SpanKind.Producer, 0, null, null, false, OperationStage.AWARE)]
        [InlineData(OtlpSpan.Types.SpanKind.Consumer, 0, null, null, false, OperationStage.ENROLLED)]
        [InlineData(OtlpSpan.Types.SpanKind.Server, 1, null, null, false, OperationStage.PROCESSED)]
        [InlineData(OtlpSpan.Types.SpanKind.Producer, 2, null, null, true, OperationStage.INCITED)]
        [InlineData(OtlpSpan.Types.SpanKind.Client, 0, 503L, null, true, OperationStage.INCITED)]
        [InlineData(OtlpSpan.Types.SpanKind.Client, 0, 404L, null, false, OperationStage.PROCESSED)]
        [InlineData(OtlpSpan.Types.SpanKind.Internal, 0, null, "exception", true, OperationStage.INCITED)]
        [InlineData(OtlpSpan.Types.SpanKind.Server, 1, 500L, "exception", false, OperationStage.PROCESSED)]
        public void SpanRows_AreClassifiedByStatusExceptionAndHttp(OtlpSpan.Types.SpanKind kind, int code, long? http, string evt, bool error, OperationStage stage)
        {
            var row = OtelFlattener.FlattenSpans(Traces("TRUE", S(1, kind, (Status.Types.StatusCode)code, http, evt))).Single();

            Assert.Equal((error, stage), (row.HasError(), row.Stage));
            // The string TRUE is not taken as replay, whereas the logs test expects the string
            // True to be.
            Assert.False(row.IsReplay());
        }

        [Fact]
        public void FlattenLogs_CopiesFields_AndErrorsFromSeverity17()
        {
            var resource = new Resource();
            resource.Attributes.Add(new[] { Kv("service.name", "svc"), Kv("if.replay", "True") });
            var scope = new ScopeLogs { Scope = new InstrumentationScope { Name = "lg" } };
            // Severity Error is number 17, the level the flattener counts as an error, while the
            // second record's Warn4 (16) is not; the observed time is 100 ns, one tick, after the
            // record time.
            scope.LogRecords.Add(new LogRecord { TimeUnixNano = Start, ObservedTimeUnixNano = Start + 100, SeverityNumber = SeverityNumber.Error, SeverityText = "ERROR", Body = new AnyValue { StringValue = "boom" }, SpanId = ByteString.CopyFrom(new byte[] { 0xff, 1 }) });
            scope.LogRecords.Add(new LogRecord { SeverityNumber = SeverityNumber.Warn4, Body = new AnyValue { IntValue = 3 } });
            var rl = new ResourceLogs { Resource = resource };
            rl.ScopeLogs.Add(scope);
            var request = new ExportLogsServiceRequest();
            request.ResourceLogs.Add(rl);

            var logs = OtelFlattener.FlattenLogs(ExportLogsServiceRequest.Parser.ParseFrom(request.ToByteArray())).ToList();

            // A two-byte span id still renders as hex, and an unset trace id becomes an empty
            // string.
            Assert.Equal(("svc", "lg", "boom", "ff01", "", 17, "ERROR"), (logs[0].ServiceName, logs[0].ScopeName, logs[0].Body, logs[0].SpanId, logs[0].TraceId, logs[0].SeverityNumber, logs[0].SeverityText));
            Assert.Equal(1, logs[0].ObservedTimestamp.Ticks - logs[0].Timestamp.Ticks);
            Assert.Equal(new[] { true, false }, logs.Select(l => l.HasError()));
            // A body that is not a string flattens to an empty string.
            Assert.Equal("", logs[1].Body);
            Assert.True(logs[0].IsReplay());
            // With no host.name attribute, the host name falls back to the service name.
            Assert.Equal("svc", logs[0].GetHostName());
        }

        [Fact]
        public async Task TraceExport_FromTheBus_FlattensToRows()
        {
            ReceiverDiagnostics.FailFastOnUnexpectedShutdown = false;
            // A new exchange name for each run keeps this test's messages apart from other runs on
            // the same broker; the exchange is deleted at the end.
            var exchange = "test." + Guid.NewGuid().ToString("N");
            var grid = Guid.NewGuid();
            using var connection = await ConnectionFactory.GetConnectionAsync(BusClientTests.Info());
            using var channel = await connection.CreateChannelAsync();
            await channel.ExchangeDeclareAsync(exchange, "topic", durable: true);
            var arrived = new TaskCompletionSource<IF.APM.Dto.Adx.Data.Span[]>();
            // The receiver uses its own connection and binds with a routing suffix built from
            // grid; the client sends with grid as its routing part, so this message matches the
            // binding.
            using var receiver = new TransientDiagnosticReceiver<ExportTraceServiceRequest>(NullLogger.Instance, await ConnectionFactory.GetConnectionAsync(BusClientTests.Info()), exchange, BindingStrategy.Custom($".{grid:N}"));
            // TrySetResult keeps only the first delivery if more arrive.
            receiver.MessageReceived += (_, context) => arrived.TrySetResult(OtelFlattener.FlattenSpans(context.Message).ToArray());
            await receiver.StartAsync();

            await new SparseDiagnosticClient(NullLogger.Instance, connection, exchange).SendAsync(Traces(false, S(1, OtlpSpan.Types.SpanKind.Client, Status.Types.StatusCode.Error)), null, new[] { grid.ToString("N") });

            // WhenAny returns the arrival task only if it finished within 10 seconds; otherwise
            // the delay wins and the assertion fails instead of waiting forever.
            Assert.Same(arrived.Task, await Task.WhenAny(arrived.Task, Task.Delay(10000)));
            // The client span sent with Error status arrives as a single row marked with an error.
            Assert.Equal(("op1", true), (arrived.Task.Result.Single().SpanName, arrived.Task.Result.Single().HasError()));
            await channel.ExchangeDeleteAsync(exchange);
        }
    }
}
