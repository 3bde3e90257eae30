using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Client.Abstractions;
using IF.Encryption;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;

#nullable disable

namespace IF.APM.Client.Direct
{
    /// <summary>
    /// Queues messages and publishes them from one long-running loop; SendAsync returns before the
    /// message is sent unless PublisherConfirms is on.
    /// </summary>
    public class HighSpeedDiagnosticClient : DiagnosticClientBase
    {
        private readonly ILogger _log;
        private readonly BlockingCollection<MessageEnvelope> _queue = new BlockingCollection<MessageEnvelope>();
        /// <summary>
        /// In-flight publishes keyed by channel sequence number; each entry holds one confirm slot
        /// until removed.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, MessageEnvelope> _unconfirmed = new ConcurrentDictionary<ulong, MessageEnvelope>();
        private readonly object _confirmGate = new object();
        private SemaphoreSlim _confirmSlots;
        private volatile ChannelState _current;
        private volatile bool _disposed;

        /// <summary>
        /// How many publishes may be <strong>in flight</strong> — sent to the broker but not yet confirmed — when
        /// <see cref="PublisherConfirms"/> is on. Publishes are pipelined up to this cap rather than each waiting
        /// for its own confirm.
        /// </summary>
        public int MaxOutstandingConfirms { get; set; } = 1000;

        /// <summary>How long Dispose waits for queued messages to be confirmed before it gives up on them.</summary>
        public TimeSpan DisposeTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>When set, each SendAsync task completes only once the broker has confirmed the message.</summary>
        public bool PublisherConfirms { get; set; }

        public HighSpeedDiagnosticClient(ILogger log, IConnection connection, string exchangeName, IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null, string messageVersion = null) : base(log, connection, exchangeName, encryptionKeys, messageVersion)
        {
            _log = log;
            // The loop runs for the life of the client; its task is not kept.
            Task.Factory.StartNew(async () => await ProcessQueueAsync().ConfigureAwait(false), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public override Task SendAsync<T>(T message, IMessageHeaders headers = null, IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default)
        {
            // RunContinuationsAsynchronously keeps caller continuations off the broker's event
            // thread that settles the task.
            var completion = PublisherConfirms ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously) : null;
            _queue.Add(new MessageEnvelope(GetRoutingKey(message), message)
            {
                Headers = headers,
                AdditionalRoutingKeyComponents = additionalRoutingKeyComponents,
                Completion = completion
            }, cancellationToken);
            // Without confirms the returned task is already complete when the message is only
            // queued.
            return completion?.Task ?? Task.FromResult(true);
        }
        private async Task ProcessQueueAsync()
        {
            MessageEnvelope pending = null;
            // A held message keeps the loop going after adding is completed, so it is still
            // published or failed.
            while (!_disposed && (pending != null || !_queue.IsCompleted))
            {
                ChannelState state = null;
                try
                {
                    const int waitForever = -1;
                    try
                    {
                        // The setting is read once per channel, because confirm mode is fixed when
                        // the channel opens.
                        var confirms = PublisherConfirms;
                        state = await OpenChannelAsync(confirms).ConfigureAwait(false);
                        await EnsureTopicExistsAsync(state.Channel).ConfigureAwait(false);
                        while (true)
                        {
                            // -1 blocks until an item arrives or adding is completed.
                            if (pending == null && !(_queue.TryTake(out pending, waitForever)))
                            {
                                // Adding is done and the queue is empty; everything published has been confirmed,
                                // or has already been failed by the channel that carried it.
                                await WaitForConfirmsAsync().ConfigureAwait(false);
                                return;
                            }

                            if (PublisherConfirms != confirms || state.Dead)
                            {
                                // Going around again with a held message reopens the channel with the current
                                // setting. Held, so it cannot be lost between rounds — and not failed, because the
                                // change of setting is something the caller asked for, not a rejection.
                                await WaitForConfirmsAsync().ConfigureAwait(false);
                                break;
                            }

                            var next = pending;
                            pending = null;
                            await PublishAsync(state, next, confirms).ConfigureAwait(false);
                        }
                    }
                    catch (Exception err) when (!_disposed)
                    {
                        // The channel failed to open or to publish; the client reopens and carries on rather than
                        // dying on a transient blip.
                        _log.LogError(err, "Failed to start highspeed client");
                        // Publishes on the failed channel cannot be confirmed any more, so their
                        // callers fail now.
                        FailUnconfirmed(err);
                        await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Disposed under us. The loop ends, and whatever is held is failed with Disposed().
                        break;
                    }
                }
                finally
                {
                    // Every round disposes its channel, whether it ended by break, return or
                    // error.
                    Close(state);
                }
            }

            // A message held when the loop ends was never published.
            pending?.Completion?.TrySetException(Disposed());
        }

        private async Task WaitForConfirmsAsync()
        {
            // The channel is disposed on the way out either way, so give the broker until the timeout to confirm
            // what is still in flight.
            var deadline = DateTime.UtcNow + DisposeTimeout;
            // Polls every 10 ms; ends early once nothing is in flight.
            while (!_unconfirmed.IsEmpty && DateTime.UtcNow < deadline)
            {
                await Task.Delay(10).ConfigureAwait(false);
            }
        }

        // --- Publisher confirms --------------------------------------------------------------------

        private async Task<ChannelState> OpenChannelAsync(bool confirms)
        {
            // A replaced channel takes its unconfirmed publishes with it: failing them here, when the replacement
            // starts, rather than when the dead channel is eventually closed.
            FailUnconfirmed(new PublisherConfirmException("The channel was replaced before the broker confirmed the message."));

            if (!confirms)
            {
                var plain = new ChannelState(await Connection.CreateChannelAsync().ConfigureAwait(false));
                _current = plain;
                return plain;
            }

            lock (_confirmGate)
            {
                // Created once, with the cap at first confirm channel open; later changes to
                // MaxOutstandingConfirms have no effect, and a cap below 1 becomes 1.
                _confirmSlots ??= new SemaphoreSlim(Math.Max(1, MaxOutstandingConfirms));
            }

            var channel = await Connection.CreateChannelAsync(new CreateChannelOptions(publisherConfirmationsEnabled: true, publisherConfirmationTrackingEnabled: false, outstandingPublisherConfirmationsRateLimiter: null, consumerDispatchConcurrency: 1)).ConfigureAwait(false);
            var state = new ChannelState(channel);
            // Handlers capture this state, so late events from an older channel are ignored in
            // Settle.
            channel.BasicAcksAsync += (_, args) => Settle(state, args.DeliveryTag, args.Multiple, null);
            channel.BasicNacksAsync += (_, args) => Settle(state, args.DeliveryTag, args.Multiple, new PublisherConfirmException("The broker refused the message (basic.nack)."));
            channel.ChannelShutdownAsync += (_, args) =>
            {
                state.Dead = true;
                // Only the current channel fails the shared map; a replaced channel's entries were
                // already failed on replacement.
                if (ReferenceEquals(state, _current))
                {
                    FailUnconfirmed(new PublisherConfirmException(
                        $"The channel closed before the broker confirmed the message: {args.ReplyText} ({args.ReplyCode})."));
                }
                return Task.CompletedTask;
            };
            _current = state;
            return state;
        }

        private async Task PublishAsync(ChannelState state, MessageEnvelope wrapper, bool confirms)
        {
            BasicProperties properties;
            byte[] body;
            string routingKey;
            try
            {
                var message = wrapper.Message;
                properties = new BasicProperties();
                ApplyHeadersToProperties(wrapper.Headers, properties);
                ApplyExpirationToProperties(message, properties);
                ApplyProtocolHeaders(properties);
                body = GetMessageBody(message);
                routingKey = wrapper.RoutingKey;
                var additional = (wrapper.AdditionalRoutingKeyComponents ?? Array.Empty<string>()).ToArray();
                if (additional.Any())
                {
                    routingKey += "." + string.Join(".", additional);
                }
            }
            catch (Exception building)
            {
                // Nothing was sent: the caller's task fails with the reason.
                _log.LogError(building, "Could not build the message; it is not sent");
                wrapper.Completion?.TrySetException(building);
                return;
            }

            // A message queued while confirms were off has no completion, so it is sent without
            // tracking.
            if (!confirms || wrapper.Completion == null)
            {
                try
                {
                    await state.Channel.BasicPublishAsync(Exchange, routingKey, false, properties, body).ConfigureAwait(false);
                }
                catch (Exception publishing)
                {
                    wrapper.Completion?.TrySetException(publishing);
                    // Rethrown so the loop replaces the channel.
                    throw;
                }
                wrapper.Completion?.TrySetResult(true);
                return;
            }

            // Blocks the loop when MaxOutstandingConfirms publishes await confirms, limiting what
            // is in flight.
            await _confirmSlots.WaitAsync().ConfigureAwait(false);
            ulong sequence;
            try
            {
                sequence = await state.Channel.GetNextPublishSequenceNumberAsync().ConfigureAwait(false);
            }
            catch (Exception registering)
            {
                _confirmSlots.Release();
                wrapper.Completion.TrySetException(registering);
                throw;
            }

            // The entry is registered before publishing so an acknowledgement arriving quickly
            // finds it.
            if (!_unconfirmed.TryAdd(sequence, wrapper))
            {
                // A live publish already holds this sequence number: the confirm would settle two messages at once,
                // so the older is failed and the newer takes the slot.
                if (_unconfirmed.TryRemove(sequence, out var displaced))
                {
                    _confirmSlots.Release();
                    displaced.Completion?.TrySetException(new PublisherConfirmException(
                        "A newer message took this message's sequence number before it was confirmed."));
                }
                _unconfirmed[sequence] = wrapper;
            }

            try
            {
                await state.Channel.BasicPublishAsync(Exchange, routingKey, false, properties, body).ConfigureAwait(false);
            }
            catch (Exception publishing)
            {
                // If a confirm or failure already removed it, the slot was released there and must
                // not be released twice.
                if (_unconfirmed.TryRemove(sequence, out _))
                {
                    _confirmSlots.Release();
                    wrapper.Completion.TrySetException(publishing);
                }
                // Rethrown so the loop replaces the channel.
                throw;
            }
            // The completion is resolved by the acknowledgement, not here.
        }

        private sealed class ChannelState
        {
            public ChannelState(IChannel channel) => Channel = channel;
            public IChannel Channel { get; }
            public volatile bool Dead;
        }

        private class MessageEnvelope
        {
            public MessageEnvelope(string routingKey, object message)
            {
                RoutingKey = routingKey;
                Message = message;
            }
            public string RoutingKey { get; set; }

            public object Message { get; set; }

            public IMessageHeaders Headers { get; set; }

            public IEnumerable<string> AdditionalRoutingKeyComponents { get; set; }

            // Resolved by the broker's publisher confirm: a nack or a closed channel fails it with
            // PublisherConfirmException. Null when the client was not built with PublisherConfirms.
            public TaskCompletionSource<bool> Completion { get; set; }
        }

        private Task Settle(ChannelState state, ulong sequence, bool multiple, Exception refusal)
        {
            if (!ReferenceEquals(state, _current))
            {
                return Task.CompletedTask;
            }

            // A multiple ack settles every tracked sequence up to and including the given one.
            var settled = multiple
                ? _unconfirmed.Keys.Where(k => k <= sequence).ToArray()
                : new[] { sequence };
            foreach (var one in settled)
            {
                if (!_unconfirmed.TryRemove(one, out var wrapper))
                {
                    continue;
                }
                // Null-conditional because entries exist only once the semaphore was created.
                _confirmSlots?.Release();
                if (refusal == null)
                {
                    wrapper.Completion?.TrySetResult(true);
                }
                else
                {
                    wrapper.Completion?.TrySetException(refusal);
                }
            }
            return Task.CompletedTask;
        }

        private void FailUnconfirmed(Exception reason)
        {
            // Snapshot of keys; TryRemove ensures each entry is settled and its slot released
            // once, even against a concurrent Settle.
            foreach (var sequence in _unconfirmed.Keys.ToArray())
            {
                if (!_unconfirmed.TryRemove(sequence, out var wrapper))
                {
                    continue;
                }
                _confirmSlots?.Release();
                wrapper.Completion?.TrySetException(reason);
            }
        }

        private void Close(ChannelState state)
        {
            if (state == null)
            {
                return;
            }
            try
            {
                state.Channel.Dispose();
            }
            catch (Exception unexpected)
            {
                _log.LogWarning(unexpected, "Could not close the publishing channel");
            }
        }

        private static ObjectDisposedException Disposed() => new ObjectDisposedException(nameof(HighSpeedDiagnosticClient), "The client was disposed before the broker confirmed the message.");

        public override void Dispose()
        {
            _queue.CompleteAdding();
            if (PublisherConfirms)
            {
                // Let whatever was published get its confirm before the channel goes away; the loop resolves and
                // fails everything it still holds when it sees disposal. A client opened without confirms has no
                // behaviour to change for this.
                var deadline = DateTime.UtcNow + DisposeTimeout;
                // Waits for both queued and in-flight messages, at most DisposeTimeout; this
                // blocks the calling thread.
                while ((_queue.Count > 0 || !_unconfirmed.IsEmpty) && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(10);
                }
            }
            _disposed = true;
            FailUnconfirmed(Disposed());
            // Messages the loop never took fail with ObjectDisposedException.
            while (_queue.TryTake(out var abandoned))
            {
                abandoned.Completion?.TrySetException(Disposed());
            }
            base.Dispose();
        }
    }
}
