/*
 * Integration tests that run the IF.APM direct clients and receivers against a live RabbitMQ
 * broker. InitializeAsync declares a durable topic exchange under a fresh GUID name, plus a
 * matching .dlx exchange. DisposeAsync disposes every receiver and client collected in _owned,
 * then deletes the stream queue and both exchanges over a new connection. Receivers start through
 * Receive, which hooks up an Inbox whose semaphore lets a test wait for a given number of
 * deliveries with a timeout. The tests cover connection naming, publish headers and limits,
 * binding strategies, retry and dead-lettering, stream offsets, encryption keys, grid and size
 * checks, and restarting after a drain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Client.Abstractions;
using IF.APM.Client.Direct;
using IF.APM.Client.Direct.Receiver;
using IF.Encryption;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;
using ConnectionFactory = IF.APM.Client.Direct.ConnectionFactory;

namespace Program.Tests
{
    /// <summary>053 against the RabbitMQ broker that .ci/broker starts; RABBITMQ_HOST / RABBITMQ_PORT point at it.</summary>
    public sealed class BusClientTests : IAsyncLifetime
    {
        /// <summary>
        /// A new name per test instance keeps separate runs from sharing exchanges, bindings or
        /// queues on the broker.
        /// </summary>
        private readonly string _exchange = "test." + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Everything added here is disposed first in DisposeAsync, before the exchanges it used
        /// are deleted.
        /// </summary>
        private readonly List<IDisposable> _owned = new List<IDisposable>();
        private IConnection _connection;

        /// <summary>
        /// Host and port come from RABBITMQ_HOST and RABBITMQ_PORT, falling back to localhost and
        /// 5672. A non-null port overrides both, which the failure test uses to aim at port 1.
        /// </summary>
        internal static DirectConnectionInformation Info(string port = null) => new DirectConnectionInformation
        {
            Uri = new Uri($"amqp://{Environment.GetEnvironmentVariable("RABBITMQ_HOST") ?? "localhost"}:{port ?? Environment.GetEnvironmentVariable("RABBITMQ_PORT") ?? "5672"}/"),
            UserName = "guest",
            Password = "guest",
            Tls = false,
            Category = "Test",
            Name = "bus",
        };

        public async Task InitializeAsync()
        {
            // Cleared before any connection or receiver exists, so the setting applies to every
            // receiver these tests start.
            ReceiverDiagnostics.FailFastOnUnexpectedShutdown = false;
            _connection = await ConnectionFactory.GetConnectionAsync(Info());
            using var channel = await _connection.CreateChannelAsync();
            // The .dlx exchange is where the retry test's receiver dead-letters spent and
            // undecodable messages.
            await channel.ExchangeDeclareAsync(_exchange, "topic", durable: true);
            await channel.ExchangeDeclareAsync(_exchange + ".dlx", "topic", durable: true);
        }

        public async Task DisposeAsync()
        {
            foreach (var owned in _owned)
                owned.Dispose();
            // Cleanup runs over a new connection, while _connection stays open until the last
            // line.
            using (var connection = await ConnectionFactory.GetConnectionAsync(Info()))
            using (var channel = await connection.CreateChannelAsync())
            {
                await channel.QueueDeleteAsync(_exchange + ":stream");
                await channel.ExchangeDeleteAsync(_exchange);
                await channel.ExchangeDeleteAsync(_exchange + ".dlx");
            }
            _connection.Dispose();
        }

        /// <summary>
        /// Every Add enqueues the delivery and releases the semaphore once, so Await(count) returns
        /// true after count arrivals that no earlier Await consumed.
        /// </summary>
        private sealed class Inbox<T>
        {
            public readonly ConcurrentQueue<MessageContext<T>> All = new ConcurrentQueue<MessageContext<T>>();
            private readonly SemaphoreSlim _arrived = new SemaphoreSlim(0);

            public void Add(object sender, MessageContext<T> context)
            {
                All.Enqueue(context);
                _arrived.Release();
            }

            /// <summary>
            /// The timeout applies to each arrival separately, so Await(3) can take up to three
            /// times ms. It returns false on the first wait that times out.
            /// </summary>
            public async Task<bool> Await(int count, int ms = 10000)
            {
                for (var i = 0; i < count; i++)
                    if (!await _arrived.WaitAsync(ms))
                        return false;
                return true;
            }
        }

        /// <summary>Manual acknowledgement, which the retry, dead-letter and stream paths need.</summary>
        private sealed class ManualReceiver<T> : TransientDiagnosticReceiver<T>
        {
            private readonly string _queue;
            private readonly object _offset;

            /// <summary>
            /// The base receives the same 10 that Transient passes. A non-null streamOffset both
            /// turns on RetryInPlace and adds x-stream-offset to the consume arguments.
            /// </summary>
            public ManualReceiver(IConnection connection, string exchange, BindingStrategy? binding, string queue = null, object streamOffset = null, IReadOnlyList<EncryptionKeyInfo> keys = null)
                : base(NullLogger.Instance, connection, exchange, binding, 10, keys)
            {
                AutoAcknowledge = false;
                _queue = queue;
                _offset = streamOffset;
            }

            protected override bool RetryInPlace => _offset != null;

            /// <summary>
            /// A given queue name replaces the base's own name, which lets the stream test attach
            /// to a queue it declared itself.
            /// </summary>
            protected override string GetQueueName() => _queue ?? base.GetQueueName();

            protected override IDictionary<string, object> GetConsumeArguments()
                => _offset == null ? null : new Dictionary<string, object> { ["x-stream-offset"] = _offset };
        }

        /// <summary>
        /// The inbox is hooked before StartAsync so no early delivery is missed. The optional
        /// handler becomes MessageReceivedAsync and ignores the cancellation token.
        /// </summary>
        private async Task<Inbox<T>> Receive<T>(TransientDiagnosticReceiver<T> receiver, Func<MessageContext<T>, Task> handler = null)
        {
            var inbox = new Inbox<T>();
            receiver.MessageReceived += inbox.Add;
            if (handler != null)
                receiver.MessageReceivedAsync = (context, _) => handler(context);
            // Owned before starting, so DisposeAsync still disposes the receiver if StartAsync
            // throws.
            _owned.Add(receiver);
            await receiver.StartAsync();
            return inbox;
        }

        private TransientDiagnosticReceiver<T> Transient<T>(BindingStrategy? binding, IReadOnlyList<EncryptionKeyInfo> keys = null)
            => new TransientDiagnosticReceiver<T>(NullLogger.Instance, _connection, _exchange, binding, 10, keys);

        /// <summary>
        /// Keys and version go to the client unchanged, and DisposeAsync disposes it.
        /// </summary>
        private SparseDiagnosticClient Client(IReadOnlyList<EncryptionKeyInfo> keys = null, string version = null)
        {
            var client = new SparseDiagnosticClient(NullLogger.Instance, _connection, _exchange, keys, version);
            _owned.Add(client);
            return client;
        }

        private static JObject Msg(int n) => new JObject { ["n"] = n };

        /// <summary>
        /// Yields null when there are no headers or none with that name, because the default
        /// KeyValuePair has a null Value.
        /// </summary>
        private static string Header(MessageContext<JObject> context, string name)
            => context.Headers?.FirstOrDefault(h => h.Key == name).Value;

        [Fact]
        public async Task OpensNamedConnection_AndWrapsAFailedOne()
        {
            using var connection = await ConnectionFactory.GetConnectionAsync(Info());
            Assert.True(connection.IsOpen);
            // The provided name is IF.APM followed by the Category and Name from Info, joined with
            // colons.
            Assert.Equal("IF.APM:Test:bus", connection.ClientProvidedName);

            // Nothing listens on port 1, so the factory throws its own message and keeps the real
            // cause as InnerException.
            var failure = await Assert.ThrowsAsync<Exception>(() => ConnectionFactory.GetConnectionAsync(Info(port: "1")));
            Assert.Equal("Failed to create connection", failure.Message);
            Assert.NotNull(failure.InnerException);
        }

        [Fact]
        public async Task SparsePublish_CarriesHeadersVersionAndExpiry_AndRefusesOversize()
        {
            var inbox = await Receive(Transient<JObject>(BindingStrategy.ZeroOrMore));
            var client = Client(version: "7");
            client.PublisherConfirms = true;

            // Segments a and b are appended to the message type's full name, giving the routing
            // key Newtonsoft.Json.Linq.JObject.a.b.
            await client.SendAsync(Msg(1), new MessageHeaders { ["if-gsid"] = "g1" }, new[] { "a", "b" });

            Assert.True(await inbox.Await(1));
            var got = inbox.All.Single();
            Assert.Equal(1, (int)got.Message["n"]);
            Assert.Equal("Newtonsoft.Json.Linq.JObject.a.b", got.RoutingKey);
            Assert.Equal("g1", Header(got, "if-gsid"));
            // The version given to Client arrives as the mv header.
            Assert.Equal("7", Header(got, "mv"));

            // A 4-byte cap is below any serialized message, so the send throws with Limit 4. A cap
            // of 0 is rejected by the setter itself.
            client.MaxMessageBytes = 4;
            var tooLarge = await Assert.ThrowsAsync<MessageTooLargeException>(() => client.SendAsync(Msg(2)));
            Assert.Equal(4, tooLarge.Limit);
            Assert.Throws<ArgumentOutOfRangeException>(() => client.MaxMessageBytes = 0);
        }

        [Fact]
        public async Task HighSpeedPublish_ConfirmsEveryMessage()
        {
            var inbox = await Receive(Transient<JObject>(BindingStrategy.ZeroOrMore));
            var client = new HighSpeedDiagnosticClient(NullLogger.Instance, _connection, _exchange) { PublisherConfirms = true, MaxOutstandingConfirms = 16 };
            _owned.Add(client);

            // All 200 sends run at once, with at most 16 confirms outstanding. Every task must
            // complete, and the inbox may receive them in any order, hence the OrderBy below.
            await Task.WhenAll(Enumerable.Range(0, 200).Select(i => client.SendAsync(Msg(i))));

            Assert.True(await inbox.Await(200));
            Assert.Equal(Enumerable.Range(0, 200), inbox.All.Select(c => (int)c.Message["n"]).OrderBy(n => n));
        }

        [Fact]
        public async Task BindingStrategies_MatchTheirRoutingKeys()
        {
            // Expected per the assertion below: Exact sees only the bare type key (message 0), One
            // only one extra segment (1), ZeroOrMore all three, and Custom .x.* only message 2
            // with key JObject.x.y.
            var strategies = new[] { BindingStrategy.Exact, BindingStrategy.One, BindingStrategy.ZeroOrMore, BindingStrategy.Custom(".x.*") };
            var inboxes = new List<Inbox<JObject>>();
            foreach (var strategy in strategies)
                inboxes.Add(await Receive(Transient<JObject>(strategy)));
            var client = Client();

            await client.SendAsync(Msg(0));
            await client.SendAsync(Msg(1), null, new[] { "x" });
            await client.SendAsync(Msg(2), null, new[] { "x", "y" });

            // Waiting on the ZeroOrMore inbox, which gets all three, and then a short delay gives
            // the other queues time to receive anything extra before the lists are compared.
            Assert.True(await inboxes[2].Await(3));
            await Task.Delay(300);
            var seen = inboxes.Select(i => string.Join(",", i.All.Select(c => (int)c.Message["n"]).OrderBy(n => n))).ToArray();
            Assert.Equal(new[] { "0", "1", "0,1,2", "2" }, seen);
        }

        [Fact]
        public async Task FailingHandler_IsRetriedByHeader_ThenDeadLettered_AndPoisonSkipsRetries()
        {
            using var channel = await _connection.CreateChannelAsync();
            // A server-named queue bound with # to the .dlx exchange collects whatever is
            // dead-lettered there.
            var dead = (await channel.QueueDeclareAsync()).QueueName;
            await channel.QueueBindAsync(dead, _exchange + ".dlx", "#");
            async Task<BasicGetResult> DeadLettered()
            {
                // Polls with auto-ack up to 100 times, 100 ms apart (about ten seconds), and
                // returns null if nothing arrives.
                for (var i = 0; i < 100; i++, await Task.Delay(100))
                    if (await channel.BasicGetAsync(dead, true) is { } got)
                        return got;
                return null;
            }

            var attempts = new ConcurrentQueue<MessageContext<JObject>>();
            // MaxAttempts 3 yields three handler calls. The if-attempt header is absent on the
            // first call and reads 1 and 2 on the retries, and the dead-lettered copy keeps 2.
            var receiver = new ManualReceiver<JObject>(_connection, _exchange, BindingStrategy.ZeroOrMore)
            {
                MaxAttempts = 3,
                RetryDelay = TimeSpan.FromMilliseconds(10),
                DeadLetterExchange = _exchange + ".dlx",
            };
            await Receive(receiver, context =>
            {
                attempts.Enqueue(context);
                throw new InvalidOperationException("handler fails");
            });

            await Client().SendAsync(Msg(1), null, new[] { "k" });

            var spent = await DeadLettered();
            Assert.Equal("Newtonsoft.Json.Linq.JObject.k", spent.RoutingKey);
            // Headers read from the raw broker properties come back as byte arrays, so the value
            // is decoded as UTF-8 before comparing.
            Assert.Equal("2", Encoding.UTF8.GetString((byte[])spent.BasicProperties.Headers["if-attempt"]));
            Assert.Equal(new string[] { null, "1", "2" }, attempts.Select(c => Header(c, "if-attempt")));
            // Retries keep the original routing key rather than using a retry-specific one.
            Assert.All(attempts, c => Assert.Equal("Newtonsoft.Json.Linq.JObject.k", c.RoutingKey));

            // An undecodable body is poison: never handed to the handler, nacked to the queue's dead-letter exchange.
            await channel.BasicPublishAsync(_exchange, "Newtonsoft.Json.Linq.JObject.p", Encoding.UTF8.GetBytes("null"));
            Assert.Equal("null", Encoding.UTF8.GetString((await DeadLettered()).Body.Span));
            // The count is still 3, so the poison message never reached the handler.
            Assert.Equal(3, attempts.Count);
        }

        [Fact]
        public async Task StreamQueue_IsReadFromAnOffset_WithRetryInPlace()
        {
            // The same name DisposeAsync deletes, so the stream does not outlive the test.
            var stream = _exchange + ":stream";
            using (var channel = await _connection.CreateChannelAsync())
            {
                // The stream's owner declares and binds it; the receiver attaches passively.
                await channel.QueueDeclareAsync(stream, durable: true, exclusive: false, autoDelete: false,
                    arguments: new Dictionary<string, object> { ["x-queue-type"] = "stream" });
                await channel.QueueBindAsync(stream, _exchange, "#");
            }
            var client = Client();
            // Three messages with n = 0, 1, 2 are published before any receiver exists; the stream
            // keeps them for reading by offset.
            for (var i = 0; i < 3; i++)
                await client.SendAsync(Msg(i));

            var failedOnce = 0;
            // Offset 1L starts at the second message. The queue name is passed in, and no binding
            // strategy is given.
            var receiver = new ManualReceiver<JObject>(_connection, _exchange, null, stream, 1L)
            {
                QueueDeclaration = QueueDeclaration.Passive,
                RetryDelay = TimeSpan.FromMilliseconds(10),
            };
            // Interlocked.Exchange lets only the first delivery throw. With RetryInPlace that
            // delivery comes again at the same offset, so offsets read 1, 1, 2 and n reads 1, 1,
            // 2.
            var inbox = await Receive(receiver, context =>
                Interlocked.Exchange(ref failedOnce, 1) == 0 ? throw new InvalidOperationException("once") : Task.CompletedTask);

            Assert.True(await inbox.Await(3));
            Assert.Equal(new long?[] { 1, 1, 2 }, inbox.All.Select(c => c.StreamOffset));
            Assert.Equal(new[] { 1, 1, 2 }, inbox.All.Select(c => (int)c.Message["n"]));

            // Passive attach needs a queue that exists; the default per-start name never does.
            var missing = new TransientDiagnosticReceiver<JObject>(NullLogger.Instance, await ConnectionFactory.GetConnectionAsync(Info()), _exchange, null) { QueueDeclaration = QueueDeclaration.Passive };
            // Owned so DisposeAsync disposes the receiver even though its start fails.
            _owned.Add(missing);
            await Assert.ThrowsAnyAsync<Exception>(() => missing.StartAsync());
        }

        [Fact]
        public async Task EncryptedBodies_RoundTrip_ByKeyVersionOrByTryingEachKey()
        {
            // Builds a 32-byte key with every byte equal to b.
            byte[] Key(byte b) => Enumerable.Repeat(b, 32).ToArray();
            // The receiver knows key versions 1 and 2.
            var inbox = await Receive(Transient<JObject>(BindingStrategy.ZeroOrMore,
                new[] { new EncryptionKeyInfo(1, Key(1)), new EncryptionKeyInfo(2, Key(2)) }));

            // Message 1 names version 2, which the receiver holds with the same key.
            await Client(new[] { new EncryptionKeyInfo(2, Key(2)) }).SendAsync(Msg(1));
            // Message 2 names unknown version 9, but its key equals the receiver's version 1 key,
            // so trying each key decrypts it.
            await Client(new[] { new EncryptionKeyInfo(9, Key(1)) }).SendAsync(Msg(2));
            // Message 3 names version 1 with a key the receiver lacks, so it must never arrive.
            await Client(new[] { new EncryptionKeyInfo(1, Key(3)) }).SendAsync(Msg(3));

            // Only two deliveries are awaited; the delay lets a wrongly decrypted third show up
            // before the exact list is checked.
            Assert.True(await inbox.Await(2));
            await Task.Delay(300);
            Assert.Equal(new[] { 1, 2 }, inbox.All.Select(c => (int)c.Message["n"]));
            // The first delivery carries key version 2 in its ekv header.
            Assert.Equal("2", Header(inbox.All.First(), "ekv"));
        }

        [Fact]
        public async Task GridCheckAndSizeCap_RefuseDeliveries()
        {
            var grid = Guid.NewGuid();
            // Binding on the grid id segment routes all four sends to this receiver; the gsid and
            // size checks then decide what reaches the inbox.
            var receiver = Transient<JObject>(BindingStrategy.Custom($".{grid:N}"));
            receiver.GridCheck = GridRoutingCheck.Gsid;
            receiver.MaxMessageBytes = 64;
            var inbox = await Receive(receiver);
            var client = Client();

            // Message 1's gsid differs from the routing grid, and message 2 has none. Both count
            // as grid mismatches, giving the 2 asserted below.
            await client.SendAsync(Msg(1), new MessageHeaders { ["if-gsid"] = Guid.NewGuid().ToString("N") }, new[] { grid.ToString("N") });
            await client.SendAsync(Msg(2), null, new[] { grid.ToString("N") });
            // Message 3's gsid matches, but its 100-character padding exceeds the 64-byte cap, so
            // it counts as oversized.
            await client.SendAsync(new JObject { ["n"] = 3, ["pad"] = new string('x', 100) }, new MessageHeaders { ["if-gsid"] = grid.ToString("N") }, new[] { grid.ToString("N") });
            await client.SendAsync(Msg(4), new MessageHeaders { ["if-gsid"] = grid.ToString("N") }, new[] { grid.ToString("N") });

            Assert.True(await inbox.Await(1));
            await Task.Delay(300);
            // Only message 4 passes both checks.
            Assert.Equal(4, (int)inbox.All.Single().Message["n"]);
            Assert.Equal(2, receiver.GridMismatchesRefused);
            Assert.Equal(1, receiver.OversizedRefused);
        }

        [Fact]
        public async Task Restart_AfterADrainThatTimedOut_HandsHandlersALiveToken()
        {
            var receiver = Transient<JObject>(BindingStrategy.ZeroOrMore);
            var inbox = await Receive(receiver);
            var cancelled = new ConcurrentQueue<bool>();
            // The message 1 handler waits until its token is cancelled; ContinueWith swallows the
            // cancellation so the handler finishes without throwing.
            receiver.MessageReceivedAsync = async (context, token) =>
            {
                cancelled.Enqueue(token.IsCancellationRequested);
                if ((int)context.Message["n"] == 1)
                    await Task.Delay(Timeout.Infinite, token).ContinueWith(_ => { });
            };
            var client = Client();

            await client.SendAsync(Msg(1));
            Assert.True(await inbox.Await(1));
            // The drain gives up after 100 ms while message 1's handler is still blocked.
            await receiver.DrainAsync(TimeSpan.FromMilliseconds(100));
            // After restarting, message 2's handler must get a token that is not cancelled. Both
            // recorded values must be false.
            await receiver.StartAsync();
            await client.SendAsync(Msg(2));

            Assert.True(await inbox.Await(1));
            // Both handler calls must have recorded their token state within five seconds.
            Assert.True(SpinWait.SpinUntil(() => cancelled.Count == 2, 5000));
            Assert.Equal(new[] { false, false }, cancelled);
        }
    }
}
