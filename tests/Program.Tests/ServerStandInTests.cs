using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;
using IF.Unity.Diagnostics.Scripts;
using IF.APM.Client.Direct.Receiver;
using Scenes.Grid.Scenes.Process.Scripts;
using Servers.Bus;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>Scenes/Grid against the server stand-ins' bus side: replays and the demo's messaging spans.</summary>
    public class ServerStandInTests : EngineTest
    {
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");

        /// <summary>A Checkout session connected through the bus proxy, with what its receiver hands on.</summary>
        private static async Task<(BusProxyServer Proxy, ConcurrentQueue<Span> Spans)> Connected()
        {
            ReceiverDiagnostics.FailFastOnUnexpectedShutdown = false;
            var proxy = await BusProxyServer.StartAsync(new BusProxyOptions { Port = 5083 });
            _ = StandIns.Api;
            GridSession.Open(Checkout);
            var receiver = Object.FindAnyObjectByType<DiagnosticsReceiverControl>();
            Assert.True(Until(() => receiver.Connection != null), "connected");
            var spans = new ConcurrentQueue<Span>();
            receiver.SpanReceived.Subscribe(spans.Enqueue);
            // The receivers bind their queues just after the connection opens: a first trace is sent until one arrives.
            for (var i = 0; i < 20 && spans.IsEmpty; i++) { await Publish(); Engine.RunUntil(() => !spans.IsEmpty, 100); }
            spans.Clear();
            return (proxy, spans);
        }

        /// <summary>Runs frames until <paramref name="done"/>, for up to a minute.</summary>
        private static bool Until(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!done() && DateTime.UtcNow < until) { Engine.Frame(); System.Threading.Thread.Sleep(10); }
            return done();
        }

        private static async Task Publish(string trace = null)
        {
            using var bus = await ConnectionFactory.GetConnectionAsync(BusClientTests.Info());
            await TelemetryPublisher.PublishAsync(bus, "apm.telemetry", Checkout, trace);
        }

        [Fact]
        public async Task AReplayInTheDeveloperConsole_BringsTheWindowsSpansBackAsReplays()
        {
            var (proxy, spans) = await Connected();
            await using var _ = proxy;
            var trace = Guid.NewGuid().ToString("N");
            await Publish(trace);
            Assert.True(Until(() => spans.Any(s => s.TraceId == trace)), "live");

            // The window around the trace (replay last60s asks the same way, for the last minute; other publishers on the bus may fill that).
            var at = spans.First(s => s.TraceId == trace).StartTime;
            var output = ConsoleInput.Find("DeveloperConsole/Output").GetComponent<Text>();
            ConsoleInput.Execute($"type DeveloperConsole/Command replay period {at.AddSeconds(-1):yyyy-MM-ddTHH:mm:ssZ} {at.AddSeconds(2):yyyy-MM-ddTHH:mm:ssZ}");
            Assert.True(Until(() => output.text.Contains("Replay request submitted.")), output.text);
            Assert.True(Until(() => spans.Where(s => s.TraceId == trace && s.IsReplay()).Select(s => s.SpanId).Distinct().Count() == 5), "replayed");
            Object.FindAnyObjectByType<DiagnosticsReceiverControl>().Disconnect();
        }

        [Fact]
        public async Task TheDemoTrace_PublishesToAQueueThatItsWorkerConsumes_AsTheServiceMapDrawsThem()
        {
            var (proxy, spans) = await Connected();
            await using var _ = proxy;
            var trace = Guid.NewGuid().ToString("N");
            await Publish(trace);
            var map = Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>();
            Assert.True(Until(() => map.TryGetFacility("destination:shipments", out var _) && map.TryGetFacility("service:orders-worker", out var _)),
                string.Join(", ", map.FacilitiesSnapshot().Select(map.GetFacilityKey)));
            // The publish and its consume carry the consumable's type the Publisher/Consumer blocks and the console sensor read.
            var messaging = spans.Where(s => s.TraceId == trace && (s.IsProducer() || s.SpanKind == 5));
            Assert.True(Until(() => messaging.Count() == 2), "publish and consume");
            Assert.Equal(new[] { ("orders", "OrderPlaced"), ("orders-worker", "OrderPlaced") },
                messaging.Select(s => (s.ServiceName, s.Attributes["immersive.tracked-consumable-type"]?.ToString())).OrderBy(m => m.ServiceName));
            Object.FindAnyObjectByType<DiagnosticsReceiverControl>().Disconnect();
        }
    }
}
