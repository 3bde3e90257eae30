using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.APM.Client.Direct;
using IF.APM.Client.Direct.Receiver;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.Bus.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Preferences.Scripts;
using Servers.Bus;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>036: the live feed through the bus proxy stand-in, the simulator, demo scrubbing and the local copy.</summary>
    public class DiagnosticsTests : EngineTest
    {
        /// <summary>
        /// Fixed ids handed to the affinity provider; Checkout is also the grid the proxy tests
        /// issue tokens for.
        /// </summary>
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        private static readonly Guid Production = new("4a6b0c2e-1111-4e5f-8a9b-000000000001");

        /// <summary>The services the receiver finds in a signed-in session with the Checkout grid picked.</summary>
        internal static DiagnosticsReceiverControl SignedInReceiver(bool simulate = false, bool demo = false)
        {
            // The services share one object. Two frames let them start before the affinity ids and
            // preferences are set. The receiver is added only after that, so it finds everything
            // ready.
            var services = new GameObject("Services");
            var preferences = services.AddComponent<PreferencesManagerControl>();
            services.AddComponent<TokenStorageControl>().AccessToken =
                StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "openid api", TimeSpan.FromMinutes(30));
            services.AddComponent<TokenManagerControl>().CloudDetails = new CloudDetails { Name = "stand-in", ApiUrl = StandIns.Api.Address };
            var affinity = services.AddComponent<ResourceAffinityProviderControl>();
            services.AddComponent<ApiClientProviderControl>();
            services.AddComponent<DesktopConfigurationProviderControl>();
            services.AddComponent<SanitizerControl>();
            Engine.Run(2);
            affinity.SetAllIds(Production, Checkout);
            preferences.Value.SimulateData = simulate;
            // Two simulated facilities; StorageWriter's expected counts of 2 × 7 depend on it.
            preferences.Value.SimulatedFacilityCount = 2;
            preferences.Value.DemoMode = demo;
            var receiver = new GameObject("Receiver").AddComponent<DiagnosticsReceiverControl>();
            Engine.Run(1);
            return receiver;
        }

        private static bool Within(Func<bool> done, int ms = 20000)
        {
            // Pumps one frame every 10 ms until done or ms milliseconds pass (20 s by default). It
            // returns the final check, so success on the last pass still counts.
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done() && DateTime.UtcNow < until) { Engine.Frame(); System.Threading.Thread.Sleep(10); }
            return done();
        }

        [Fact]
        public async Task LiveFeed_EntersTheGrid_ConnectsThroughTheBusProxyWithAGridToken_ReceivesSpansAndLogs_AndReportsTheDisconnect()
        {
            ReceiverDiagnostics.FailFastOnUnexpectedShutdown = false;
            // The address and exchange the API stand-in's "enter instance" answer names (ServerData/bus.json).
            await using var proxy = await BusProxyServer.StartAsync(new BusProxyOptions { Port = 5083 });
            using var publisher = await ConnectionFactory.GetConnectionAsync(BusClientTests.Info());
            // The topic exchange is declared before the receiver connects, so the publishes below
            // have an exchange to go to.
            using (var channel = await publisher.CreateChannelAsync()) await channel.ExchangeDeclareAsync("apm.telemetry", "topic", durable: true, autoDelete: false);

            var receiver = SignedInReceiver();
            var spans = new ConcurrentQueue<Span>();
            var logs = new ConcurrentQueue<Log>();
            receiver.SpanReceived.Subscribe(spans.Enqueue);
            receiver.LogReceived.Subscribe(logs.Enqueue);
            DiagnosticsReceiverControl.ConnectData connected = null;
            string failure = null;
            var disconnected = false;
            receiver.OnConnected.AddListener(d => connected = d);
            receiver.OnConnectFailed.AddListener(r => failure = r);
            receiver.OnDisconnected.AddListener(() => disconnected = true);

            Assert.True(Within(() => connected != null || failure != null), "connected");
            // Exactly one tunnel went through the proxy, and the environment is reported as
            // Checkout.
            Assert.Equal((null, 1, "Checkout"), (failure, proxy.Tunnels, connected.EnvironmentName));

            await Servers.Bus.TelemetryPublisher.PublishAsync(publisher, "apm.telemetry", Checkout);
            // Telemetry for a random grid is published too. The exact five-span and two-log match
            // below shows it never reaches this receiver; the two extra frames give stray messages
            // time to arrive.
            await Servers.Bus.TelemetryPublisher.PublishAsync(publisher, "apm.telemetry", Guid.NewGuid());
            Assert.True(Within(() => spans.Count >= 5 && logs.Count >= 2), "spans and logs");
            Engine.Run(2);
            Assert.Equal(new[] { "GET /checkout", "POST /orders", "SELECT orders", "shipments process", "shipments publish" }, spans.Select(s => s.SpanName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "orders", "web" }, logs.Select(l => l.ServiceName).OrderBy(n => n));

            receiver.Disconnect();
            // Disconnect raises OnDisconnected without any frame running.
            Assert.True(disconnected);
        }

        [Theory]
        [InlineData("pat_unknown", HttpStatusCode.Unauthorized)]
        [InlineData(null, HttpStatusCode.Forbidden)]
        public async Task BusProxy_RefusesTunnelsWithoutAValidGridToken(string token, HttpStatusCode expected)
        {
            await using var proxy = await BusProxyServer.StartAsync(new BusProxyOptions());
            if (token == null)
            {
                token = "pat_" + Guid.NewGuid().ToString("N");
                Servers.Api.SecurityArea.Issued[token] = new Servers.Api.SecurityArea.PersonalAccessToken(StandIns.Alice, Checkout,
                    new List<string> { "write" }, DateTimeOffset.UtcNow.AddMinutes(5));
            }
            // A refusal surfaces as an HttpRequestException carrying the HTTP status.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => ProxiedTcpClient.ConnectAsync(proxy.Address, token, default));
            Assert.Equal(expected, refused.StatusCode);
        }

        [Fact]
        public async Task EnteringAGrid_NamesTheBusProxyAndExchange()
        {
            var client = new GeneralClient(new IF.Api.Http.Abstractions.ApiClientConfiguration
            {
                BaseUrl = StandIns.Api.Address,
                AccessToken = StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "openid api", TimeSpan.FromMinutes(5))
            }, new HttpClient());
            var entered = await client.EnterInstanceAsync(new EnterInstanceInputModel(Checkout));
            Assert.Equal(("http://127.0.0.1:5083", "apm.telemetry"), (entered.Bus.ProxyUrl, entered.Bus.Exchange));
        }

        [Fact]
        public void Simulator_EmitsSevenMessagePairsAndALogPerFacility_AndStopsWhenDisposed()
        {
            var spans = new Subject<Span>();
            var logs = new Subject<Log>();
            var (spanCount, logCount) = (0, 0);
            spans.Subscribe(_ => spanCount++);
            logs.Subscribe(_ => logCount++);
            var simulator = new DiagnosticSimulator(spans, logs, facilityCount: 3, traceDelay: TimeSpan.FromMilliseconds(10));
            var host = new GameObject("Host").AddComponent<TemporaryStorageProviderControl>();
            host.StartCoroutine(simulator.Run());
            // Three facilities × 7 traces: 2 spans and 1 log per trace gives 42 spans and 21 logs.
            // They are counted without running a frame, so the coroutine emits the whole round as
            // soon as it starts.
            Assert.Equal((3 * 7 * 2, 3 * 7), (spanCount, logCount));

            simulator.Dispose();
            // After Dispose, 60 frames add no spans.
            Engine.Run(60);
            Assert.Equal(3 * 7 * 2, spanCount);
        }

        [Fact]
        public void SimulateDataPreference_FeedsTheReceiverWithoutABus()
        {
            var receiver = SignedInReceiver(simulate: true);
            var spans = new List<Span>();
            receiver.SpanReceived.Subscribe(spans.Add);
            receiver.GetComponent<DiagnosticsReceiverControl>();
            // Invoking OnLoaded by hand makes the receiver read the SimulateData preference. It
            // then emits "if-gsim" spans and opens no bus connection.
            Object.FindAnyObjectByType<PreferencesManagerControl>().OnLoaded.Invoke(Object.FindAnyObjectByType<PreferencesManagerControl>().Value);
            Engine.Run(3);
            Assert.Contains(spans, s => s.ServiceName == "if-gsim");
            Assert.Null(receiver.Connection);
        }

        [Fact]
        public void DemoMode_ScrubsHostsPartitionKeysAndOtherAttributes()
        {
            var preferences = Make<PreferencesManagerControl>();
            var sanitizer = preferences.gameObject.AddComponent<SanitizerControl>();
            Engine.Run(1);
            preferences.Value.DemoMode = true;
            var span = new Span
            {
                ServiceName = "orders",
                ResourceAttributes = new Dictionary<string, object> { ["host.name"] = "db01.corp.internal" },
                Attributes = new Dictionary<string, object> { ["http.url"] = "https://corp.internal/x", ["customer.email"] = "a@b.c" }
            };
            sanitizer.Sanitize(span);
            Assert.StartsWith("if-g", (string)span.ResourceAttributes["host.name"]);
            Assert.StartsWith("https://app", span.Attributes["http.url"].ToString());
            Assert.DoesNotContain("corp.internal", span.Attributes["http.url"].ToString());
            Assert.Equal("###", span.Attributes["customer.email"]);

            // With demo mode off, the same call leaves attributes unchanged.
            preferences.Value.DemoMode = false;
            var plain = new Span { ResourceAttributes = new Dictionary<string, object> { ["host.name"] = "db01" }, Attributes = new Dictionary<string, object>() };
            sanitizer.Sanitize(plain);
            Assert.Equal("db01", plain.ResourceAttributes["host.name"]);
        }

        [Fact]
        public async Task StorageWriter_CopiesSpansAndLogsToTemporaryStorage()
        {
            var receiver = SignedInReceiver(simulate: true);
            var storage = new GameObject("Storage").AddComponent<TemporaryStorageProviderControl>();
            // Storage and receiver are assigned inside the deferred scope, before the writer
            // begins its work.
            using (Engine.Deferred())
            {
                var writer = new GameObject("Writer").AddComponent<DiagnosticsStorageWriterControl>();
                writer.StorageProvider = storage;
                writer.Receiver = receiver;
            }
            Object.FindAnyObjectByType<PreferencesManagerControl>().OnLoaded.Invoke(Object.FindAnyObjectByType<PreferencesManagerControl>().Value);
            // Two facilities × 7 traces give 14 logs. Exactly 14 of the stored spans carry the
            // if-gsim service name.
            Assert.True(Within(() => storage.GetRepository<Log>().Items.Count >= 2 * 7, 5000));
            var stored = new List<Span>();
            await foreach (var span in storage.GetRepository<Span>().FindAsync(s => s.ServiceName == "if-gsim")) stored.Add(span);
            Assert.Equal(2 * 7, stored.Count);
        }
    }
}
