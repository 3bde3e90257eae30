using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Client.Abstractions;
using IF.APM.Client.Direct;
using IF.APM.Client.Direct.Receiver;
using IF.APM.Identity;
using IF.APM.Layout;
using IF.APM.Layout.Messages;
using IF.Unity.Diagnostics.Scripts;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client;
using Scenes.Grid.Scenes.Process.Scripts;
using Servers;
using Servers.Api;
using Servers.Bus;
using UnityEngine.StandIn;
using Xunit;
using static Program.Tests.Apm;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>The server-owned grid (036 ServerLayoutReceiver, 043 service map) fed by a layout server on the bus.</summary>
    public class GridLayoutServerTests : EngineTest
    {
        private static readonly Guid Staging = new("4a6b0c2e-1111-4e5f-8a9b-000000000002");
        private static readonly Guid CheckoutStaging = new("9c3e1f20-2222-4d6a-b7c8-000000000003");

        /// <summary>The layout service: answers each request on its grid's request key with 050's record, to the request's reply key.</summary>
        private sealed class LayoutResponder : SparseDiagnosticClient
        {
            private readonly AsyncLocal<string> _replyKey = new();
            public LayoutRecord Record;

            public LayoutResponder(IConnection connection) : base(NullLogger.Instance, connection, "apm.telemetry") { }

            public async Task StartAsync(Guid grid)
            {
                var ledger = new FactLedger();
                var facts = FactExtractor.Extract(grid, new[]
                {
                    Span("t1", "a", null, ObservedSpanKind.Client, 1, "web", ("server.address", "orders.local")),
                    Span("t1", "b", "a", ObservedSpanKind.Server, 1, "orders"),
                }, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Resolver()).Facts;
                for (var i = 0; i < facts.Count; i++) ledger.Accept(facts[i], i, "pod-1");
                Record = LayoutEngine.Compute(LayoutEnvironment.Prod, grid, ledger, displayDelayMs: 0);
                var requests = new Requests(Connection);
                requests.MessageReceivedAsync = (context, cancellationToken) =>
                {
                    _replyKey.Value = context.Message.ReplyToRoutingKey;
                    var reply = LayoutReplyMessage.For(context.Message, grid, Record, Record.FactOffset, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    return SendAsync(reply, new MessageHeaders { ["if-gsid"] = grid.ToString("N") }, null, cancellationToken);
                };
                await requests.StartAsync();
                await requests.BindToAdditionalRoutingKeyAsync(LayoutNames.RequestKey(grid));
            }

            protected override string GetRoutingKey<T>(T message) => _replyKey.Value;

            private sealed class Requests : TransientDiagnosticReceiver<LayoutRequestMessage>
            {
                public Requests(IConnection connection) : base(NullLogger.Instance, connection, "apm.telemetry", null) => BindToDefaultRoutingKey = false;
            }
        }

        /// <summary>The stand-in data with the grid's layout owned by the layout server (a normal run has no layout server).</summary>
        private static StandInData ServerOwned(Guid grid)
        {
            var folder = Directory.CreateTempSubdirectory("serverdata").FullName;
            foreach (var file in Directory.GetFiles(StandInData.DefaultFolder, "*.json")) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var apm = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "apm.json")), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            apm["grids"].AsArray().Single(g => (string)g["secondaryId"] == grid.ToString())["layoutSource"] = "server";
            File.WriteAllText(Path.Combine(folder, "apm.json"), apm.ToJsonString());
            var data = StandInData.Load(folder);
            Directory.Delete(folder, true);
            return data;
        }

        [Fact]
        public async Task ServerOwnedGrid_TakesItsLayoutFromTheLayoutServer_VerifiedAndApplied()
        {
            ReceiverDiagnostics.FailFastOnUnexpectedShutdown = false;
            await using var api = await ApiServer.StartAsync(new ApiOptions { Issuer = StandIns.SignIn.Address, Data = ServerOwned(CheckoutStaging) });
            await using var proxy = await BusProxyServer.StartAsync(new BusProxyOptions { Port = 5083 });
            using var server = await ConnectionFactory.GetConnectionAsync(BusClientTests.Info());
            using (var channel = await server.CreateChannelAsync()) await channel.ExchangeDeclareAsync("apm.telemetry", "topic", durable: true, autoDelete: false);
            var responder = new LayoutResponder(server);
            await responder.StartAsync(CheckoutStaging);

            GridSession.Open(CheckoutStaging, Staging, api.Address);
            var map = Object.FindAnyObjectByType<ServiceDiagnosticsManagerControl>();

            var until = DateTime.UtcNow.AddSeconds(30);
            while (!(map.ServerOwnedGrid && map.ServerLayout.Count == responder.Record.Positions.Count) && DateTime.UtcNow < until) { Engine.Frame(); Thread.Sleep(10); }
            Assert.True(map.ServerOwnedGrid);
            foreach (var placed in responder.Record.Positions)
            {
                Assert.True(map.ServerLayout.TryGet(placed.Id, out var at), placed.Id);
                Assert.Equal((placed.East, placed.North, placed.Up), (at.East, at.North, at.Up));
            }
            Object.FindAnyObjectByType<DiagnosticsReceiverControl>().Disconnect();
        }
    }
}
