/*
 * Generates synthetic trace spans and logs in a Unity coroutine and pushes them into
 * caller-supplied Rx subjects, standing in for a live diagnostics stream. DiagnosticSimulator owns
 * the loop and its cancellation, and BasicSimulatorScenario builds each batch. Each pass of Run
 * gets a fresh batch, publishes all spans and then all logs, and waits the scenario's delay. Run
 * reads the token when it starts, so it has to be started before Dispose cancels and disposes the
 * token source.
 */
namespace Scenes.Grid.Scripts
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reactive.Subjects;
    using System.Threading;
    using IF.APM.Dto.Adx.Data;
    using UnityEngine;
    using Span = IF.APM.Dto.Adx.Data.Span;

    /// <summary>
    /// Simulates Grid Diagnostics streaming on demand for exhibit / demo grids.
    /// </summary>
    public class DiagnosticSimulator : IDiagnosticsReceiverControl, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DiagnosticSimulator"/> class.
        /// </summary>
        public DiagnosticSimulator(
            Subject<Span> spanReceived,
            Subject<Log> logReceived,
            int facilityCount = 10,
            TimeSpan? traceDelay = null)
        {
            _spanReceived = spanReceived;
            _logReceived = logReceived;

            // The defaults are ten facilities and a 100 ms pause between batches; the scenario
            // keeps the delay so Run can read it back.
            var count = facilityCount;
            var delay = traceDelay;
            _scenario = new BasicSimulatorScenario(count, delay ?? TimeSpan.FromMilliseconds(100));
        }

        private readonly Subject<Span> _spanReceived;
        private readonly Subject<Log> _logReceived;
        private readonly BasicSimulatorScenario _scenario;
        /// <summary>
        /// Dispose cancels this source. Run checks the token once per pass, so a batch already sent
        /// or a wait in progress finishes before the loop ends.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        public IEnumerator Run()
        {
            var delay = _scenario.TraceDelay;
            // One WaitForSeconds is built up front and yielded on every pass, so the delay is
            // fixed for the life of the coroutine; for example, 100 ms becomes 0.1 seconds.
            var waitFor = new WaitForSeconds(Convert.ToSingle(delay.TotalSeconds));
            var token = _cts.Token;

            while (Application.isPlaying && !token.IsCancellationRequested)
            {
                var (spans, logs) = _scenario.GetMessages();

                // Dequeuing keeps the scenario's order, so each kind-4 span is published just
                // before its matching kind-2 span, and every span of a batch goes out before any
                // log.
                var spansQueue = new Queue<Span>(spans); // FIFO
                var logsQueue = new Queue<Log>(logs); // FIFO

                while (spansQueue.TryDequeue(out var span))
                {
                    _spanReceived.OnNext(span);
                }

                while (logsQueue.TryDequeue(out var log))
                {
                    _logReceived.OnNext(log);
                }

                yield return waitFor;
            }
        }

        public void Dispose()
        {
            _cts?.Cancel();
            _cts?.Dispose();
        }
    }

    /// <summary>
    /// Builds one batch of linked test messages per call, keeping nothing between calls except the
    /// facility count and the delay.
    /// </summary>
    internal class BasicSimulatorScenario
    {
        private readonly int _facilityCount;

        public TimeSpan TraceDelay { get; }

        public BasicSimulatorScenario(int facilityCount, TimeSpan traceDelay)
        {
            TraceDelay = traceDelay;
            _facilityCount = facilityCount;
        }

        public Tuple<IEnumerable<Span>, IEnumerable<Log>> GetMessages()
        {
            var instanceId = 0;
            var spans = new Queue<Span>();
            var logs = new Queue<Log>();

            for (var facility = 0; facility < _facilityCount; facility++)
            {
                // Each facility gets one trace id, shared by all 7 of its messages; format N gives
                // 32 hex digits with no dashes.
                var traceId = Guid.NewGuid().ToString("N");

                for (var message = 0; message < 7; message++)
                {
                    // The span id is the first 16 hex digits of a new GUID, and both spans and the
                    // log of one message share it.
                    var spanId = Guid.NewGuid().ToString("N").Substring(0, 16);
                    // Links each facility to the next one and the last back to instance 0, forming
                    // a ring: with 3 facilities, 0 points to 1, 1 to 2 and 2 to 0, and a single
                    // facility points to itself.
                    var nextInstanceId = facility == _facilityCount - 1 ? 0 : instanceId + 1;

                    spans.Enqueue(new Span
                    {
                        TraceId = traceId,
                        SpanId = spanId,
                        SpanName = "IF.Test.Message",
                        ServiceName = "if-gsim",
                        SpanKind = 4,
                        StartTime = DateTime.UtcNow,
                        DurationMs = 0L,
                        StatusCode = 0,
                        Attributes = new Dictionary<string, object>(),
                        ResourceAttributes = new Dictionary<string, object>
                        {
                            ["service.instance.id"] = instanceId.ToString(),
                            ["host.name"] = "if-gsim"
                        }
                    });

                    // This is the receiving side: kind 2, 100 ms long, with a redis peer, tagged
                    // with the next instance in the ring.
                    spans.Enqueue(new Span
                    {
                        TraceId = traceId,
                        SpanId = spanId,
                        SpanName = "IF.Test.Message",
                        ServiceName = "IF.Test.Consumer",
                        SpanKind = 2,
                        StartTime = DateTime.UtcNow,
                        DurationMs = 100L,
                        StatusCode = 0,
                        Attributes = new Dictionary<string, object>
                        {
                            ["peer.service"] = "redis"
                        },
                        ResourceAttributes = new Dictionary<string, object>
                        {
                            ["service.instance.id"] = nextInstanceId.ToString(),
                            ["host.name"] = "if-gsim"
                        }
                    });

                    logs.Enqueue(new Log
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
                            ["service.instance.id"] = instanceId.ToString(),
                            ["host.name"] = "if-gsim"
                        },
                        Attributes = new Dictionary<string, object>()
                    });
                }

                instanceId++;
            }

            // Each call yields facilityCount × 7 × 2 spans and facilityCount × 7 logs, so the
            // default of 10 gives 140 spans and 70 logs; a count of zero gives empty sequences.
            return new Tuple<IEnumerable<Span>, IEnumerable<Log>>(spans, logs);
        }
    }
}
