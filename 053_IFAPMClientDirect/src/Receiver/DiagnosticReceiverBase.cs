using IF.APM.Client.Abstractions;
using IF.Encryption;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IF.APM.Client.Direct.Receiver
{
    public abstract class DiagnosticReceiverBase<T> : IDiagnosticReceiver<T>, IDisposable
    {
        private readonly ConcurrentQueue<string> _additionalRoutingKeys = new ConcurrentQueue<string>();

        private readonly ILogger _log;
        private readonly BindingStrategy _bindingStrategy;
        private readonly ushort _prefetchCount;
        private readonly IReadOnlyList<EncryptionKeyInfo> _encryptionKeys;
        private readonly SemaphoreSlim _syncRoot = new SemaphoreSlim(1, 1);
        private CancellationTokenSource _consumingCancellation = new CancellationTokenSource();
        private CancellationTokenSource _retryCancellation = new CancellationTokenSource();
        private int? _maxAttempts;
        private TimeSpan _retryDelay = TimeSpan.FromSeconds(1);
        private TimeSpan _maxRetryDelay = TimeSpan.FromSeconds(30);
        private volatile bool _disposing;
        private string _consumerTag;
        private int _inFlight;
        private int? _maxMessageBytes;
        private long _oversizedRefused;
        private long _gridMismatchesRefused;

        public int InFlightCount => Volatile.Read(ref _inFlight);

        public JsonSerializerSettings SerializerSettings { get; set; } = new JsonSerializerSettings();

        protected IConnection Connection { get; }

        protected bool AutoAcknowledge { get; set; } = true;

        protected bool DurableQueue { get; set; } = false;

        protected bool ExclusiveQueue { get; set; } = true;

        protected bool BindToDefaultRoutingKey { get; set; } = true;

        protected bool AutoDeleteQueue { get; set; } = true;

        public IChannel Channel { get; private set; }

        public string ExchangeName { get; }

        public string QueueName { get; set; }

        public string RoutingKey { get; }

        public string[] AdditionalRoutingKeys => _additionalRoutingKeys.ToArray();

        public event EventHandler<MessageContext<T>> MessageReceived;

        public Func<MessageContext<T>, CancellationToken, Task> MessageReceivedAsync { get; set; }

        /// <inheritdoc />
        public string DeadLetterExchange { get; set; }

        /// <inheritdoc />
        public int? MaxMessageBytes
        {
            get => _maxMessageBytes;
            set
            {
                if (value.HasValue && value.Value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(MaxMessageBytes), value, "A cap is at least one byte.");
                _maxMessageBytes = value;
            }
        }

        /// <inheritdoc />
        public GridRoutingCheck GridCheck { get; set; }

        /// <inheritdoc />
        public long OversizedRefused => Interlocked.Read(ref _oversizedRefused);

        /// <inheritdoc />
        public long GridMismatchesRefused => Interlocked.Read(ref _gridMismatchesRefused);

        /// <inheritdoc />
        public TimeSpan RetryDelay
        {
            get => _retryDelay;
            set => _retryDelay = ValidDelay(value, nameof(RetryDelay));
        }

        /// <inheritdoc />
        public TimeSpan MaxRetryDelay
        {
            get => _maxRetryDelay;
            set => _maxRetryDelay = ValidDelay(value, nameof(MaxRetryDelay));
        }

        /// <inheritdoc />
        public int? MaxAttempts
        {
            get => _maxAttempts;
            set
            {
                if (value.HasValue && value.Value < 1)
                    throw new ArgumentOutOfRangeException(nameof(MaxAttempts), value, "At least one attempt, or null for no limit.");
                _maxAttempts = value;
            }
        }

        /// <inheritdoc />
        public QueueDeclaration QueueDeclaration { get; set; }

        private static TimeSpan ValidDelay(TimeSpan value, string name)
        {
            if (value < TimeSpan.Zero || value.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException(name, value, "A retry delay is zero or more, and at most int.MaxValue milliseconds.");
            return value;
        }

        /// <summary>
        /// Whether a failed handler is retried in place, by invoking it again on the same
        /// message, rather than republishing or requeueing the delivery. Off by default.
        /// </summary>
        protected virtual bool RetryInPlace => false;

        /// <summary>
        /// Whether a delivery is handed to the handler, evaluated before anything is
        /// decoded or a context is built.
        /// </summary>
        /// <remarks>
        /// Declining acknowledges the delivery, and never nacks it, so declined input is
        /// not retried, dead-lettered, or redelivered.
        /// </remarks>
        protected virtual bool ShouldDeliver(IReadOnlyBasicProperties properties) => true;

        /// <summary>
        /// The grid a delivery was received on, for checking against the tagged grid.
        /// </summary>
        protected virtual string DeliveredForGrid(string routingKey) => GridRoutingCheck.GridOf(routingKey);

        protected DiagnosticReceiverBase(
            ILogger log,
            IConnection connection,
            string exchangeName,
            BindingStrategy? bindingStrategy,
            ushort prefetchCount = 10,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null)
        {
            _log = log;
            Connection = connection;
            ExchangeName = exchangeName;
            _bindingStrategy = bindingStrategy ?? BindingStrategy.ZeroOrMore;
            _prefetchCount = prefetchCount;
            _encryptionKeys = encryptionKeys;

            RoutingKey = GetRoutingKey();
        }

        public TimeSpan DefaultIdleQueueExpiration { get; set; } = TimeSpan.FromHours(24);

        public async Task StartAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await _syncRoot.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A drain cancels the retry source, so a restart after a drain replaces it;
                // otherwise every backoff would end at once. After dispose it is left cancelled.
                if (_retryCancellation.IsCancellationRequested && !_disposing)
                    _retryCancellation = new CancellationTokenSource();
                if (_consumingCancellation.IsCancellationRequested && !_disposing)
                    _consumingCancellation = new CancellationTokenSource();
                await StartConsumingAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _syncRoot.Release();
            }
        }

        private async Task StartConsumingAsync(CancellationToken cancellationToken)
        {
            _log.LogInformation("Consuming...");

            // Each start creates a new channel and queue name; the old channel is closed first.
            Channel?.Dispose();
            Channel = await Connection.CreateChannelAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            QueueName = GetQueueName();

            // A passive declare only checks that the queue exists, so its arguments and bindings
            // are left as the owner made them.
            var passive = QueueDeclaration == QueueDeclaration.Passive;
            if (passive)
            {
                _log.LogInformation($"Attaching to {QueueName} (passive)");
                await Channel.QueueDeclarePassiveAsync(QueueName, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _log.LogInformation($"Declaring {QueueName}");
                await Channel.QueueDeclareAsync(
                    QueueName,
                    DurableQueue,
                    exclusive: ExclusiveQueue,
                    autoDelete: AutoDeleteQueue,
                    arguments: GetQueueArguments(),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            // Prefetch limits unacknowledged deliveries per consumer. It only throttles when acks
            // are manual.
            await Channel.BasicQosAsync(0, _prefetchCount, false, cancellationToken).ConfigureAwait(false);

            if (BindToDefaultRoutingKey && !passive)
            {
                _log.LogInformation($"Binding to {QueueName}");
                await Channel.QueueBindAsync(
                    QueueName,
                    ExchangeName,
                    RoutingKey,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            foreach (var additionalKey in _additionalRoutingKeys)
            {
                await Channel.QueueBindAsync(QueueName, ExchangeName, additionalKey, cancellationToken: cancellationToken).ConfigureAwait(false);
            }

            var consumer = new AsyncEventingBasicConsumer(Channel);
            consumer.ReceivedAsync += OnMessageReceivedAsync;
            consumer.ShutdownAsync += OnChannelShutdownAsync;

            _consumerTag = await Channel.BasicConsumeAsync(
                QueueName,
                AutoAcknowledge,
                string.Empty,
                false,
                false,
                GetConsumeArguments(),
                consumer,
                cancellationToken).ConfigureAwait(false);
        }

        protected virtual IDictionary<string, object> GetQueueArguments()
        {
            var arguments = new Dictionary<string, object>
            {
                ["x-expires"] = Convert.ToInt32(DefaultIdleQueueExpiration.TotalMilliseconds)
            };

            if (!string.IsNullOrWhiteSpace(DeadLetterExchange))
                arguments["x-dead-letter-exchange"] = DeadLetterExchange;

            return arguments;
        }

        protected virtual IDictionary<string, object> GetConsumeArguments()
        {
            return null;
        }

        /// <inheritdoc />
        public async Task DrainAsync(
            TimeSpan drainTimeout,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // With no active consumer there is nothing to cancel, but the wait below still runs.
            if (_consumerTag != null && Channel?.IsOpen == true)
            {
                // Stop receiving new prefetched deliveries. The channel stays
                // open so the in-flight handlers can still ack and publish.
                try
                {
                    await Channel.BasicCancelAsync(_consumerTag, false, cancellationToken).ConfigureAwait(false);
                    _log.LogInformation(
                        $"Cancelled consumer for {QueueName}; draining {InFlightCount} in-flight message(s)");
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Failed to cancel consumer during drain");
                }
            }

            // Stop waiting for a broker that is coming back. A retry that has not
            // yet published its continuation has not lost it: that delivery is
            // still unacknowledged, and the cancellation below requeues it.
            _retryCancellation.Cancel();

            var deadline = DateTime.UtcNow + drainTimeout;
            // The loop polls every 50 ms. Cancelling the token throws out of Task.Delay instead of
            // falling through to the timeout branch.
            while (InFlightCount > 0 && DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
            }

            var outstanding = InFlightCount;
            if (outstanding > 0)
            {
                _log.LogWarning(
                    $"Drain timed out with {outstanding} message(s) still in flight; "
                    + "cancelling so they requeue");
                // Cancel any handler still running so it exits promptly; the
                // unacknowledged deliveries then requeue when the channel closes.
                _consumingCancellation.Cancel();
            }
            else
            {
                _log.LogInformation($"Drained cleanly for {QueueName}");
            }
        }

        private async Task OnMessageReceivedAsync(object sender, BasicDeliverEventArgs args)
        {
            Exception failure = null;
            var nacked = false;
            MessageContext<T> context = null;
            var channel = Channel;

            try
            {
                // Returns before any failure is set, so the finally block acks a declined
                // delivery.
                if (!ShouldDeliver(args.BasicProperties))
                    return;

                if (_maxMessageBytes is int cap && args.Body.Length > cap)
                {
                    Interlocked.Increment(ref _oversizedRefused);
                    throw new PoisonMessageException(
                        $"A delivery of {args.Body.Length} bytes is over the {cap}-byte cap; refused before decoding.");
                }

                var gridCheck = GridCheck;
                if (gridCheck != null)
                {
                    // Compared as the grid a delivery is for, read from where it travelled.
                    var source = string.IsNullOrEmpty(args.Exchange)
                        ? HeaderText(args.BasicProperties, "if-routing-key") ?? args.RoutingKey
                        : args.RoutingKey;
                    var deliveredFor = DeliveredForGrid(source);
                    var tagged = HeaderText(args.BasicProperties, gridCheck.HeaderName);

                    if (!GridRoutingCheck.Matches(tagged, deliveredFor))
                    {
                        Interlocked.Increment(ref _gridMismatchesRefused);
                        throw new PoisonMessageException(
                            $"The grid header '{gridCheck.HeaderName}' ({tagged ?? "none"}) does not name the grid this was delivered for ({deliveredFor ?? "none"}); refused.");
                    }
                }

                // Decryption comes before decoding because the body stays ciphertext until a key
                // opens it.
                var bodyBytes = DecryptBody(args.Body, args.BasicProperties);

                var message = DecodeOrPoison(bodyBytes);

                // A republished retry carries its first routing key in this header, so handlers
                // see the same key on every attempt.
                var routingKey = HeaderText(args.BasicProperties, "if-routing-key") ?? args.RoutingKey;

                context = new MessageContext<T>(
                    args.ConsumerTag,
                    args.DeliveryTag,
                    args.Redelivered,
                    routingKey,
                    message,
                    args.BasicProperties.Priority);

                if (args.BasicProperties.Headers != null && args.BasicProperties.Headers.Count > 0)
                {
                    context.Headers = new MessageHeaders(
                        args.BasicProperties.Headers.ToDictionary(kvp => kvp.Key, kvp =>
                        {
                            if (kvp.Value == null)
                                return string.Empty;
                            if (kvp.Value is byte[] data)
                                return Encoding.UTF8.GetString(data);
                            // A null from Convert.ToString becomes empty, so every header value
                            // handed on is non-null.
                            return Convert.ToString(kvp.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                        }));
                }

                // The offset is kept only when the header holds a long; any other type leaves
                // StreamOffset unset.
                if (args.BasicProperties.Headers != null && args.BasicProperties.Headers.TryGetValue("x-stream-offset", out var offsetValue) && offsetValue is long offset)
                {
                    context.StreamOffset = offset;
                }

                await InvokeHandlersAsync(context).ConfigureAwait(false);
            }
            // Poison is caught before the general handler, so it is neither logged
            // as a handler failure nor retried.
            catch (PoisonMessageException poison)
            {
                failure = poison;
                _log.LogError(poison, "Poison message, dead-lettering");

                if (!AutoAcknowledge)
                {
                    nacked = true;
                    // Not requeued, so the broker routes it to the dead-letter exchange if the
                    // queue has one, and drops it otherwise.
                    await channel.BasicNackAsync(args.DeliveryTag, false, false).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                failure = ex;
                _log.LogError(ex, "Failed to deliver");

                if (!AutoAcknowledge)
                {
                    if (RetryInPlace)
                    {
                        // A context means the message was delivered and the handler
                        // failed: the message is good, so redeliver it. None means the
                        // failure was in reading it, so it is skipped.
                        var redeliver = context != null;
                        if (redeliver)
                            nacked = !await RetryInPlaceAsync(context, ex).ConfigureAwait(false);
                        else
                        {
                            _log.LogError(
                                ex,
                                "Could not read the message from the stream; skipping it");
                        }

                        // Returning here still runs the finally block, which acks a skipped
                        // message or one that is finished.
                        return;
                    }

                    // RetryAsync settles the delivery itself with an ack, a nack or a republish,
                    // so the finally block must not ack it too.
                    nacked = true;
                    await RetryAsync(channel, args, ex).ConfigureAwait(false);
                }
            }
            finally
            {
                // Consumers run with autoAck off are acknowledged here so the
                // handler does not have to.
                if (!AutoAcknowledge && !nacked)
                    await channel.BasicAckAsync(args.DeliveryTag, false, CancellationToken.None).ConfigureAwait(false);
            }
        }

        private async Task InvokeHandlersAsync(MessageContext<T> context)
        {
            // Synchronous subscribers run before the async handler and are not counted as in
            // flight. If one throws, the async handler is skipped for that delivery.
            MessageReceived?.Invoke(this, context);

            var handler = MessageReceivedAsync;
            if (handler != null)
            {
                // The count is raised only around the async handler, which is what DrainAsync
                // waits on.
                Interlocked.Increment(ref _inFlight);
                try
                {
                    await handler(context, _consumingCancellation.Token).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Decrement(ref _inFlight);
                }
            }
        }

        /// <summary>
        /// Redelivers a message whose handler failed, by invoking the handler again
        /// on the same context, until it succeeds or the attempts are spent.
        /// </summary>
        /// <returns>True when the message is finished with: it was handled, it was
        /// poison, or the attempts are spent.
        /// False when this is shutting down, leaving the delivery unacknowledged.</returns>
        private async Task<bool> RetryInPlaceAsync(MessageContext<T> context, Exception failure)
        {
            // The retry loop counts as one more in-flight unit, so a drain waits through the
            // backoff delays as well as the handler calls.
            Interlocked.Increment(ref _inFlight);
            try
            {
                // The first failure comes from the original call, so MaxAttempts of 1 skips
                // without retrying at all.
                var failures = 1;
                while (true)
                {
                    // Checked before each wait, so a shutdown that starts between attempts stops
                    // the loop without another handler call.
                    if (ShuttingDown(failure))
                    {
                        // The delivery stays unacknowledged and is redelivered
                        // to the next consumer.
                        return false;
                    }

                    if (MaxAttempts is int max && failures >= max)
                    {
                        _log.LogError(
                            failure,
                            $"Failed {failures} time(s), the most allowed; skipping offset {context.StreamOffset}");
                        return true;
                    }

                    try
                    {
                        await Task.Delay(RetryDelayFor(failures, false), _retryCancellation.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelled while waiting; the delivery stays unacknowledged so it can be
                        // redelivered.
                        return false;
                    }

                    try
                    {
                        await InvokeHandlersAsync(context).ConfigureAwait(false);
                        return true;
                    }
                    catch (PoisonMessageException poison)
                    {
                        _log.LogError(poison, $"Poison message, skipping offset {context.StreamOffset}");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, "Failed to deliver");
                        failure = ex;
                    }

                    failures++;
                }
            }
            finally
            {
                Interlocked.Decrement(ref _inFlight);
            }
        }

        private async Task RetryAsync(IChannel channel, BasicDeliverEventArgs args, Exception failure)
        {
            // Raised for the whole retry so a drain waits out the backoff delay and the republish.
            Interlocked.Increment(ref _inFlight);
            try
            {
            // The budget is counted on the delivery itself rather than carried on the message.
            var failures = MaxAttempts == null ? 0 : FailuresSoFar(args.BasicProperties) + 1;
            var originalRoutingKey = HeaderText(args.BasicProperties, "if-routing-key") ?? args.RoutingKey;

            var shuttingDown = ShuttingDown(failure);
            // When the system is shutting down, the limit is not applied, so a spent message
            // requeues instead of being dead-lettered mid-stop.
            if (!shuttingDown && MaxAttempts is int max && failures >= max)
            {
                _log.LogError(failure, $"Failed {failures} time(s), the most allowed; dead-lettering");
                await DeadLetterAsync(channel, args, originalRoutingKey).ConfigureAwait(false);
                return;
            }

            if (!shuttingDown)
            {
                // The delay backs off repeated failures and a broker that is coming back.
                try
                {
                    await Task.Delay(RetryDelayFor(failures, args.Redelivered), _retryCancellation.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancelled mid-wait. Rewinding is still right: the
                    // delivery is unacknowledged and requeues.
                    shuttingDown = true;
                }
            }

            // Cancelled, stopping, or without an attempt limit: requeue the delivery.
            if (shuttingDown || MaxAttempts == null)
            {
                await NackAsync(channel, args.DeliveryTag, requeue: true).ConfigureAwait(false);
                return;
            }

            try
            {
                // The original headers are copied, and the attempt count and first routing key are
                // overwritten, so later retries read both back.
                var headers = new Dictionary<string, object>(args.BasicProperties.Headers
                    ?? new Dictionary<string, object>())
                {
                    ["if-attempt"] = Encoding.UTF8.GetBytes(failures.ToString(CultureInfo.InvariantCulture)),
                    ["if-routing-key"] = Encoding.UTF8.GetBytes(originalRoutingKey)
                };

                var properties = new BasicProperties(args.BasicProperties) { Headers = headers };

                // The default exchange routes by the queue name, so this lands back on
                // this queue.
                await channel.BasicPublishAsync(string.Empty, QueueName, false, properties, args.Body)
                    .ConfigureAwait(false);
                // The ack comes only after the publish, so a failure between the two duplicates
                // the message rather than losing it.
                await channel.BasicAckAsync(args.DeliveryTag, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not republish for retry; requeueing instead");
                await NackAsync(channel, args.DeliveryTag, requeue: true).ConfigureAwait(false);
            }
            }
            finally
            {
                Interlocked.Decrement(ref _inFlight);
            }
        }

        private async Task DeadLetterAsync(IChannel channel, BasicDeliverEventArgs args, string originalRoutingKey)
        {
            // Without an exchange of our own, a nack without requeue leaves the delivery to the
            // queue's dead-letter argument, if it has one.
            if (string.IsNullOrWhiteSpace(DeadLetterExchange))
            {
                await NackAsync(channel, args.DeliveryTag, requeue: false).ConfigureAwait(false);
                return;
            }

            try
            {
                // The original routing key is used, not the queue name, so the dead-letter
                // exchange sees where the message was first sent.
                await channel.BasicPublishAsync(
                    DeadLetterExchange,
                    originalRoutingKey,
                    false,
                    new BasicProperties(args.BasicProperties),
                    args.Body).ConfigureAwait(false);
                await channel.BasicAckAsync(args.DeliveryTag, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not publish to the dead-letter exchange; letting the broker dead-letter it");
                await NackAsync(channel, args.DeliveryTag, requeue: false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// An OperationCanceledException counts as shutdown only if it came after consuming was
        /// cancelled. One a handler raises for its own reasons is retried like any other failure.
        /// </summary>
        private bool ShuttingDown(Exception failure) =>
            _disposing || _retryCancellation.IsCancellationRequested
            || (failure is OperationCanceledException && _consumingCancellation.IsCancellationRequested);

        private TimeSpan RetryDelayFor(int failures, bool redelivered)
        {
            // Zero failures is the no-limit case, where the attempt count is not tracked. A
            // redelivered message then waits the full ceiling, since it has already come back
            // once.
            if (failures <= 0)
                return redelivered ? MaxRetryDelay : RetryDelay;

            // Doubles from the floor, capped at the ceiling. The cap is checked on the
            // floating value before the tick conversion, which would otherwise overflow.
            var backedOff = RetryDelay.Ticks * Math.Pow(2, Math.Min(failures - 1, 30));
            return backedOff >= MaxRetryDelay.Ticks ? MaxRetryDelay : TimeSpan.FromTicks((long)backedOff);
        }

        private async Task NackAsync(IChannel channel, ulong deliveryTag, bool requeue)
        {
            await channel.BasicNackAsync(deliveryTag, false, requeue)
                .ConfigureAwait(false);
        }

        private static int FailuresSoFar(IReadOnlyBasicProperties properties)
        {
            // NumberStyles.None rejects signs and whitespace, so a malformed attempt header counts
            // as no failures yet.
            return int.TryParse(
                HeaderText(properties, "if-attempt"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var failures) ? failures : 0;
        }

        private static string HeaderText(IReadOnlyBasicProperties properties, string name)
        {
            // Only byte-array header values are read, as the broker delivers strings. Any other
            // type reads as absent.
            return properties.Headers != null
                && properties.Headers.TryGetValue(name, out var value)
                && value is byte[] bytes
                    ? Encoding.UTF8.GetString(bytes)
                    : null;
        }

        [ExcludeFromCodeCoverage]
        private Task OnChannelShutdownAsync(object sender, ShutdownEventArgs args)
        {
            // A close this application asked for, or one during dispose, is expected; anything
            // from the broker or library is not.
            var isExpected = _disposing
                || args.Initiator == ShutdownInitiator.Application;

            var diagnostics = BuildShutdownDiagnostics(args, isExpected);

            if (isExpected)
            {
                _log.LogInformation(
                    $"Receiver channel closed (expected).{Environment.NewLine}{diagnostics}");
            }
            else
            {
                _log.LogError(
                    $"An unexpected issue has caused receiver to shutdown: {args.ReplyText} ({args.ReplyCode}).{Environment.NewLine}{diagnostics}");

                // The receiver has no recovery from the closed channel, so it can
                // fail fast to have the host recycled and re-establish it.
                if (ReceiverDiagnostics.FailFastOnUnexpectedShutdown)
                {
                    Environment.FailFast(
                        $"IF.APM receiver '{typeof(T).FullName}' shut down unexpectedly and is being failed-fast to recycle the host.{Environment.NewLine}{diagnostics}");
                }
            }

            return Task.CompletedTask;
        }

        [ExcludeFromCodeCoverage]
        private string BuildShutdownDiagnostics(ShutdownEventArgs args, bool isExpected)
        {
            var sb = new StringBuilder();

            sb.AppendLine("===== IF.APM RECEIVER SHUTDOWN DIAGNOSTICS =====");
            sb.AppendLine($"TimestampUtc    : {DateTime.UtcNow:O}");
            sb.AppendLine($"Expected        : {isExpected}");
            sb.AppendLine($"Disposing       : {_disposing}");
            sb.AppendLine($"ConsumableType  : {typeof(T).FullName}");
            sb.AppendLine($"Exchange        : {ExchangeName}");
            sb.AppendLine($"Queue           : {QueueName}");
            sb.AppendLine($"RoutingKey      : {RoutingKey}");
            sb.AppendLine($"AdditionalKeys  : {string.Join(", ", _additionalRoutingKeys)}");

            sb.AppendLine("--- Shutdown reason (channel) ---");
            sb.AppendLine($"Initiator       : {args.Initiator}");
            sb.AppendLine($"ReplyCode       : {args.ReplyCode}");
            sb.AppendLine($"ReplyText       : {args.ReplyText}");
            sb.AppendLine($"ClassId/MethodId: {args.ClassId}/{args.MethodId}");
            sb.AppendLine($"Cause           : {args.Cause}");

            // Reading the state of a channel or connection that has shut down can throw.
            try
            {
                sb.AppendLine("--- Channel ---");
                sb.AppendLine($"IsOpen          : {Channel?.IsOpen}");
                sb.AppendLine($"ChannelNumber   : {Channel?.ChannelNumber}");
                sb.AppendLine($"CloseReason     : {Channel?.CloseReason}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Channel state unavailable: {ex.Message}");
            }

            try
            {
                sb.AppendLine("--- Connection ---");
                sb.AppendLine($"IsOpen          : {Connection?.IsOpen}");
                sb.AppendLine($"ClientName      : {Connection?.ClientProvidedName}");
                sb.AppendLine($"Endpoint        : {Connection?.Endpoint}");
                sb.AppendLine($"CloseReason     : {Connection?.CloseReason}");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"Connection state unavailable: {ex.Message}");
            }

            sb.Append("================================================");

            return sb.ToString();
        }

        /// <summary>
        /// Decodes a body, turning any failure to decode into a poison message, since it
        /// fails the same way on every attempt. Cancellation propagates untouched.
        /// </summary>
        private T DecodeOrPoison(byte[] bodyBytes)
        {
            T message;
            try
            {
                message = GetMessageFromBody(bodyBytes);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PoisonMessageException(
                    $"Message body could not be deserialized to {typeof(T).Name}.", ex);
            }

            // A JSON body of "null" deserializes without error, so it is caught here and made
            // poison like any other undecodable body.
            if (message == null)
                throw new PoisonMessageException(
                    $"Message body could not be deserialized to {typeof(T).Name}.",
                    new InvalidDataException());

            return message;
        }

        private byte[] DecryptBody(ReadOnlyMemory<byte> body, IReadOnlyBasicProperties properties)
        {
            var bodyArray = body.ToArray();
            if (_encryptionKeys == null || _encryptionKeys.Count == 0)
                return bodyArray;

            string headerVersion = null;
            // The cast assumes the key-version header is a byte array, as the broker delivers
            // strings.
            if (properties.Headers != null && properties.Headers.TryGetValue("ekv", out var ekvValue) && ekvValue != null)
            {
                headerVersion = Encoding.UTF8.GetString((byte[])ekvValue);
            }

            // An unparsable or missing version falls through to trying each key in order.
            if (headerVersion != null && int.TryParse(headerVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out var keyVersion))
            {
                var targetKey = _encryptionKeys.FirstOrDefault(k => k.Version == keyVersion);
                if (targetKey != null)
                {
                    try
                    {
                        return AesGcmProvider.Decrypt(bodyArray, targetKey.Key);
                    }
                    catch (CryptographicException ex)
                    {
                        throw new PoisonMessageException(
                            $"Message body could not be decrypted with key version {keyVersion}; refused.", ex);
                    }
                }

                _log.LogWarning($"No encryption key found for version {keyVersion}, trying all keys");
            }

            foreach (var key in _encryptionKeys)
            {
                try
                {
                    // Trying each key in turn relies on the GCM tag check, which fails for a wrong
                    // key with a CryptographicException.
                    return AesGcmProvider.Decrypt(bodyArray, key.Key);
                }
                catch (CryptographicException)
                {
                    // try next key
                }
            }

            // An undecryptable body fails the same way every time, so it is treated as poison and
            // not retried.
            throw new PoisonMessageException(
                "Message body could not be decrypted with any configured key; refused.");
        }

        protected virtual string GetQueueName()
        {
            // A new GUID on each call, so every start declares a different queue.
            return $"{ExchangeName}:{Guid.NewGuid()}";
        }

        protected virtual string GetRoutingKey(T message = default(T))
        {
            // A null message binds on T itself, so the default key names the declared type, not a
            // subtype.
            var messageType = message != null ? message.GetType() : typeof(T);

            return messageType.FullName + _bindingStrategy.AdditionalRoutingKeyComponents;
        }

        public virtual async Task BindToAdditionalRoutingKeyAsync(
            string routingKey,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            await _syncRoot.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (Channel == null)
                {
                    _log.LogWarning("Cannot bind to an additional routing key unless consuming a queue already");
                    return;
                }

                // The key is recorded only after the broker confirms the bind, so the list shows
                // live bindings only.
                await Channel.QueueBindAsync(QueueName, ExchangeName, routingKey, cancellationToken: cancellationToken).ConfigureAwait(false);

                _additionalRoutingKeys.Enqueue(routingKey);
            }
            finally
            {
                _syncRoot.Release();
            }
        }

        protected T GetMessageFromBody(byte[] body)
        {
            if (typeof(Google.Protobuf.IMessage).IsAssignableFrom(typeof(T)))
            {
                // A parameterless constructor is required; protobuf-generated types have one.
                var protoInstance = Activator.CreateInstance(typeof(T)) as Google.Protobuf.IMessage;
                Google.Protobuf.MessageExtensions.MergeFrom(protoInstance!, body);
                return (T)(object)protoInstance;
            }

            var messageJson = Encoding.UTF8.GetString(body);
            return JsonConvert.DeserializeObject<T>(messageJson, SerializerSettings);
        }

        public virtual void Dispose()
        {
            // Set first so the shutdown handler, which may run during the disposes below, treats
            // the close as expected.
            _disposing = true;

            _log.LogInformation("Destroying message receiver");

            // A hard dispose cancels in-flight handlers, which abandons their
            // unacknowledged deliveries to requeue. Callers that want a clean
            // finish should DrainAsync first.
            if (InFlightCount > 0)
            {
                _log.LogWarning(
                    $"Disposing with {InFlightCount} message(s) still in flight — call DrainAsync before Dispose to avoid losing them");
            }

            // Handlers are cleared before cancelling, so a delivery that arrives now invokes
            // nothing.
            MessageReceived = null;
            MessageReceivedAsync = null;
            _retryCancellation.Cancel();
            _consumingCancellation.Cancel();
            Channel?.Dispose();
            // The connection is disposed too, so it is owned by this receiver from construction.
            Connection?.Dispose();
            _syncRoot.Dispose();
        }
    }
}
