/*
 * Feeds generated telemetry into the span and log subjects, so the diagnostics views can run
 * without a live connection. DiagnosticSimulator is driven as a Unity coroutine. Each pass asks
 * BasicSimulatorScenario for one batch, pushes every span and then every log through the subjects,
 * and waits TraceDelay before the next pass. The loop ends when play mode stops or Dispose cancels
 * the shared token source. BasicSimulatorScenario keeps no state between batches, so every batch
 * has fresh trace and span ids.
 */
using OpenTelemetry.Proto.Collector.Trace.V1;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Random = System.Random;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using IF.APM.Client.Abstractions;
using IF.APM.Dto.Adx.Data;
using RabbitMQ.Client;
using Span = IF.APM.Dto.Adx.Data.Span;

namespace IF.Unity.Diagnostics.Scripts
{
    public class DiagnosticSimulator : IDiagnosticsReceiverControl, IDisposable
    {
        private readonly Subject<Span> _spanReceived;
        private readonly Subject<Log> _logReceived;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly BasicSimulatorScenario _scenario;

        // The simulator has no live connection and no trace receiver.
        public IConnection Connection => null;
        public IDiagnosticReceiver<ExportTraceServiceRequest> TraceReceiver => null;

        // No window is ever replayed, so the simulator is never in one.
        public bool IsApplyingReplay => false;
        public (DateTime, DateTime)? ReplayWindow => null;
        public void BeginReplay(DateTime from, DateTime to) { }
        public void EndReplay() { }

        /// <summary>
        /// facilityCount sets how many traces one batch holds, and traceDelay sets the pause
        /// between batches; with the defaults, each pass yields 10 traces and then waits 100 ms.
        /// </summary>
        public DiagnosticSimulator(Subject<Span> spanReceived, Subject<Log> logReceived, int facilityCount = 10, TimeSpan? traceDelay = null)
        {
            _spanReceived = spanReceived;
            _logReceived = logReceived;
            _scenario = new BasicSimulatorScenario(facilityCount, traceDelay ?? TimeSpan.FromMilliseconds(100));
        }

        public System.Collections.IEnumerator Run()
        {
            // Built once and reused by every yield, since the delay never changes; the default 100
            // ms becomes 0.1 seconds.
            var waitFor = new WaitForSeconds(Convert.ToSingle(_scenario.TraceDelay.TotalSeconds));
            var token = _cts.Token;
            // Checked once per pass, so after cancellation the current wait runs out before the
            // coroutine ends, and a batch already started is always pushed whole.
            while (Application.isPlaying && !token.IsCancellationRequested)
            {
                var messages = _scenario.GetMessages();
                var spanMessages = new Queue<Span>(messages.Item1);
                var logMessages = new Queue<Log>(messages.Item2);

                // All spans of a batch go out before any of its logs, and Subject.OnNext calls its
                // observers synchronously, so subscribers run inside this coroutine on the main
                // thread.
                while (spanMessages.TryDequeue(out var spanMessage))
                    _spanReceived.OnNext(spanMessage);

                while (logMessages.TryDequeue(out var logMessage))
                    _logReceived.OnNext(logMessage);

                yield return waitFor;
            }

        }

        public void Dispose()
        {
            if (_cts != null)
            {
                // Cancelling first lets Run see the request at its next loop check and stop.
                _cts.Cancel();
                _cts.Dispose();
            }
        }

    }


    /// <summary>
    /// Each facility becomes one trace of seven messages. Each message is a producer span, a server
    /// span sharing its span id, and a log tied to the same ids. With 10 facilities, a batch holds
    /// 140 spans and 70 logs.
    /// </summary>
    class BasicSimulatorScenario
    {
        private const int MessagesPerTrace = 7;

        private readonly int _facilityCount;

        public TimeSpan TraceDelay { get; }

        public BasicSimulatorScenario(int facilityCount, TimeSpan traceDelay)
        {
            TraceDelay = traceDelay;
            _facilityCount = facilityCount;
        }

        public Tuple<IEnumerable<Span>, IEnumerable<Log>> GetMessages()
        {
            var count = 0;
            var spans = new Queue<Span>();
            var logs = new Queue<Log>();
            for (var i = 0; i < _facilityCount; i++)
            {
                // One trace id per facility, written as 32 hex characters in N format.
                var traceId = Guid.NewGuid().ToString("N");

                for (var message = 0; message < MessagesPerTrace; message++)
                {
                    // The first 16 hex characters, the width of an OpenTelemetry span id; the
                    // producer span, the server span and the log of this message all share it.
                    var spanId = Guid.NewGuid().ToString("N").Substring(0, 16);

                    spans.Enqueue(new Span()
                    {
                        TraceId = traceId,
                        SpanId = spanId,
                        SpanName = "IF.Test.Message",
                        ServiceName = "if-gsim",
                        SpanKind = 4, // Producer
                        StartTime = DateTime.UtcNow,
                        DurationMs = 0,
                        StatusCode = 0,
                        Attributes = new Dictionary<string, object>(),
                        ResourceAttributes = new Dictionary<string, object>
                        {
                            { "service.name", "if-gsim" },
                            { "service.instance.id", count.ToString() },
                            { "host.name", "if-gsim" }
                        }
                    });
                    // The server side of the same message, from the consumer service, with a 100
                    // ms duration. Its instance id is one past the producer's, except for the last
                    // facility, which wraps to 0. With 3 facilities the producers are 0, 1 and 2
                    // and the consumers are 1, 2 and 0, closing a ring.
                    spans.Enqueue(new Span()
                    {
                        TraceId = traceId,
                        SpanId = spanId,
                        SpanName = "IF.Test.Message",
                        ServiceName = "IF.Test.Consumer",
                        SpanKind = 2, // Server
                        StartTime = DateTime.UtcNow,
                        DurationMs = 100,
                        StatusCode = 0,
                        Attributes = new Dictionary<string, object>
                        {
                            { "peer.service", "redis" }
                        },
                        ResourceAttributes = new Dictionary<string, object>
                        {
                            { "service.name", "IF.Test.Consumer" },
                            { "service.instance.id", (i == _facilityCount-1 ? 0 : count+1).ToString() },
                            { "host.name", "if-gsim" }
                        }
                    });

                    // The log carries the producer's trace id, span id and instance id; severity
                    // number 9 is the OpenTelemetry INFO level, matching its text.
                    logs.Enqueue(new Log()
                    {
                        TraceId = traceId,
                        SpanId = spanId,
                        ScopeName = "IF.Test.Message",
                        ServiceName = "if-gsim",
                        Timestamp = DateTime.UtcNow,
                        Body = "Test log message",
                        SeverityNumber = 9,
                        SeverityText = "Information",
                        ResourceAttributes = new Dictionary<string, object>
                        {
                            { "service.instance.id", count.ToString() },
                            { "host.name", "if-gsim" }
                        },
                        Attributes = new Dictionary<string, object>()
                    });
                }
                // count advances once per facility, so inside the loop it always equals i.
                count++;
            }
            return new Tuple<IEnumerable<Span>, IEnumerable<Log>>(spans, logs);
        }
    }

}
