/*
 * Checks that a server-owned grid takes its node positions from layout records published on the
 * bus, and that confirming a rename proposal through the HTTP API folds one service's facility
 * into another's. A Records receiver listens on the telemetry exchange under this grid's record
 * key only and queues every message it gets. Drawn compares the newest queued record with the
 * map's server layout, and Until pumps engine frames for up to 60 seconds of wall-clock time until
 * its condition holds. Telemetry is published once before the session opens and again after the
 * confirm.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Client.Direct.Receiver;
using IF.APM.Layout.Messages;
using IF.Unity.Diagnostics.Scripts;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client;
using Scenes.Grid.Scenes.Process.Scripts;
using Servers.Bus;
using UnityEngine.StandIn;
using Xunit;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>The server-owned grid (036 ServerLayoutReceiver, 043 service map) fed by the servers' layout server on the bus.</summary>
    public class GridLayoutServerTests : EngineTest
    {
        private static readonly Guid Staging = new("4a6b0c2e-1111-4e5f-8a9b-000000000002");
        private static readonly Guid CheckoutStaging = new("9c3e1f20-2222-4d6a-b7c8-000000000003");

        /// <summary>
        /// Id of the rename proposal confirmed below.
        /// </summary>
        private static readonly Guid WorkerIsOrders = new("2f7a9d40-5555-4c1e-9a2b-000000000003");

        /// <summary>The layout records published on the bus for a grid.</summary>
        private sealed class Records : TransientDiagnosticReceiver<LayoutRecordMessage>
        {
            /// <summary>
            /// Passes no routing key and turns off the default binding, so the only binding is the
            /// one the test adds.
            /// </summary>
            public Records(IConnection connection) : base(NullLogger.Instance, connection, "apm.telemetry", null) => BindToDefaultRoutingKey = false;
        }

        [Fact]
        public async Task ServerOwnedGrid_TakesItsLayoutFromTheLayoutServer_AndAConfirmedRenameFoldsTwoFacilitiesIntoOne()
        {
            ReceiverDiagnostics.FailFastOnUnexpectedShutdown = false;
            await using var proxy = await BusProxyServer.StartAsync(new BusProxyOptions { Port = 5083 });
            using var bus = await ConnectionFactory.GetConnectionAsync(BusClientTests.Info());
            using (var channel = await bus.CreateChannelAsync()) await channel.ExchangeDeclareAsync("apm.telemetry", "topic", durable: true, autoDelete: false);
            // A concurrent queue, because the receiver's handler may enqueue from another thread
            // while the test thread reads.
            var records = new ConcurrentQueue<LayoutRecordMessage>();
            using var listener = new Records(bus);
            listener.MessageReceived += (_, context) => records.Enqueue(context.Message);
            await listener.StartAsync();
            // Only records under this grid's record key are received.
            await listener.BindToAdditionalRoutingKeyAsync(LayoutNames.RecordKey(CheckoutStaging));
            // The property is read only for its side effect; the value is discarded.
            _ = StandIns.Api;   // the servers, whose layout server owns Checkout (staging)
            await TelemetryPublisher.PublishAsync(bus, "apm.telemetry", CheckoutStaging);

            GridSession.Open(CheckoutStaging, Staging);
            var map = Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>();
            // True only when the newest record passes the filter, the map reports a server-owned
            // grid, and every position in that record matches the map's layout on all three axes.
            // An empty queue gives false.
            bool Drawn(Func<LayoutRecordMessage, bool> wanted) => records.LastOrDefault() is { } record && wanted(record) && map.ServerOwnedGrid
                && record.Positions.All(p => map.ServerLayout.TryGet(p.Id, out var at) && (p.East, p.North, p.Up) == (at.East, at.North, at.Up));
            // Bounded by wall-clock time rather than frame count, with a 10 ms sleep between
            // frames; the condition is checked once more after the loop ends.
            bool Until(Func<bool> done) { var until = DateTime.UtcNow.AddSeconds(60); while (!done() && DateTime.UtcNow < until) { Engine.Frame(); Thread.Sleep(10); } return done(); }

            Assert.True(Until(() => Drawn(r => r.Nodes.Any(n => n.Id == "service:orders-worker"))), "the record with orders-worker drawn");
            // Before the rename, the worker's span node maps to a facility of its own.
            Assert.Equal("service:orders-worker", map.FacilityKeyForSpanNode("service:orders-worker"));

            // Confirming "orders-worker is orders" (the rulings area's proposal) folds its facility into orders'.
            using var http = new System.Net.Http.HttpClient();
            // A five-minute token with the openid and api scopes authorizes the confirm call.
            http.DefaultRequestHeaders.Authorization = new("Bearer", StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "openid api", TimeSpan.FromMinutes(5)));
            (await http.PostAsync($"{StandIns.Api.Address}/api/grids/{CheckoutStaging}/rulings/proposals/{WorkerIsOrders}/confirm", null)).EnsureSuccessStatusCode();
            // The wait below passes only when the newest record has no orders-worker node and the
            // worker's span node maps to orders' facility.
            await TelemetryPublisher.PublishAsync(bus, "apm.telemetry", CheckoutStaging);
            Assert.True(Until(() => Drawn(r => r.Nodes.All(n => n.Id != "service:orders-worker"))
                && map.FacilityKeyForSpanNode("service:orders-worker") == "service:orders"), "orders-worker drawn as orders");
            // Safe to disconnect here because fail-fast was turned off at the start.
            Object.FindAnyObjectByType<DiagnosticsReceiverControl>().Disconnect();
        }
    }
}
