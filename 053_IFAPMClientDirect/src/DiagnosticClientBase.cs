using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using IF.APM.Client.Abstractions;
using IF.Encryption;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RabbitMQ.Client;

#nullable disable

namespace IF.APM.Client.Direct
{
    /// <summary>
    /// Shared publishing plumbing: exchange declaration, headers, expiration, serialization,
    /// encryption and the size cap.
    /// </summary>
    public abstract class DiagnosticClientBase : IDiagnosticClient
    {
        private readonly ILogger _log;
        /// <summary>
        /// Volatile so the unlocked fast check in EnsureTopicExistsAsync sees a declaration made on
        /// another thread.
        /// </summary>
        private volatile bool _topicDeclared;
        private readonly SemaphoreSlim _topicSemaphore = new SemaphoreSlim(1, 1);
        private readonly IReadOnlyList<EncryptionKeyInfo> _encryptionKeys;
        private readonly string _messageVersion;
        private int? _maxMessageBytes;

        public abstract Task SendAsync<T>(T message, IMessageHeaders headers = null, IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// How long a message may wait in a queue before the broker discards it. Set on every publish as the AMQP
        /// per-message <c>expiration</c>, because an <c>x-message-ttl</c> only expires messages at the head of a queue.
        /// </summary>
        /// <remarks>Default: 5 minutes.</remarks>
        public TimeSpan DefaultMessageExpiration { get; set; } = TimeSpan.FromMinutes(5);

        public JsonSerializerSettings SerializerSettings { get; set; } = new JsonSerializerSettings();
        protected string Exchange { get; }

        protected IConnection Connection { get; }

        protected DiagnosticClientBase(ILogger log, IConnection connection, string exchangeName, IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null, string messageVersion = null)
        {
            _log = log;
            Connection = connection;
            Exchange = exchangeName;
            _encryptionKeys = encryptionKeys;
            _messageVersion = messageVersion;
        }

        /// <summary>
        /// Declares the durable topic exchange at most once per client; concurrent callers wait on
        /// the semaphore rather than declaring twice.
        /// </summary>
        protected async Task EnsureTopicExistsAsync(IChannel channel, CancellationToken cancellationToken = default)
        {
            // Fast check outside lock
            if (_topicDeclared)
            {
                return;
            }

            await _topicSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Double-check inside lock
                if (_topicDeclared)
                {
                    return;
                }

                await channel.ExchangeDeclareAsync(Exchange, "topic", durable: true, autoDelete: false, arguments: null, passive: false, noWait: false, cancellationToken: cancellationToken).ConfigureAwait(false);
                // Set only after the declare succeeds, so a failed declare is retried on the next
                // call.
                _topicDeclared = true;
            }
            finally
            {
                _topicSemaphore.Release();
            }
        }

        /// <summary>
        /// The message argument is not used; every message gets the same expiration.
        /// </summary>
        protected void ApplyExpirationToProperties<T>(T message, BasicProperties properties)
        {
            // There is a TTL on the queue but that only prevents messages at the top of the
            // queue from being processed. The weirdness is this is x-message-ttl only expires
            // messages while at top of queue, which is less than helpful. So we need to manually
            // set per message TTL.
            properties.Expiration =
                DefaultMessageExpiration.TotalMilliseconds.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Header values are sent as UTF-8 bytes; a null header set adds nothing.
        /// </summary>
        protected void ApplyHeadersToProperties(IMessageHeaders headers, BasicProperties properties)
        {
            if (headers != null)
            {
                properties.Headers ??= new Dictionary<string, object>();
                foreach (var header in headers)
                {
                    // Dictionary.Add throws on a key already present.
                    properties.Headers.Add(header.Key, Encoding.UTF8.GetBytes(header.Value));
                }
            }
        }

        /// <summary>
        /// Adds the message version and encryption key version headers, after <see cref="ApplyHeadersToProperties"/>.
        /// </summary>
        protected void ApplyProtocolHeaders(BasicProperties properties)
        {
            // The header table is created only if a protocol header will be written.
            if ((_messageVersion != null || (_encryptionKeys != null && _encryptionKeys.Count > 0)) && properties.Headers == null)
            {
                properties.Headers = new Dictionary<string, object>();
            }

            if (_messageVersion != null)
            {
                // Add throws if the caller already supplied an "mv" header, so the message is not
                // built.
                properties.Headers.Add("mv", Encoding.UTF8.GetBytes(_messageVersion));
            }

            if (_encryptionKeys != null && _encryptionKeys.Count > 0)
            {
                // Only the first key is used, both for this version header and for encrypting the
                // body.
                properties.Headers.Add("ekv", Encoding.UTF8.GetBytes(_encryptionKeys[0].Version.ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// The largest serialized body this client will send, in bytes. A larger body throws
        /// <see cref="MessageTooLargeException"/> instead of being sent.
        /// </summary>
        public int? MaxMessageBytes
        {
            get => _maxMessageBytes;
            set
            {
                // Null means no cap; zero or negative values are rejected.
                if (value.HasValue && value.Value <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(MaxMessageBytes), value, "A cap is at least one byte.");
                }

                _maxMessageBytes = value;
            }
        }

        /// <summary>
        /// Protobuf messages go out as their binary form, everything else as UTF-8 JSON.
        /// </summary>
        protected byte[] GetMessageBody<T>(T message)
        {
            byte[] body;
            if (message is IMessage proto)
            {
                body = proto.ToByteArray();
            }
            else
            {
                var json = JsonConvert.SerializeObject(message, SerializerSettings);
                body = Encoding.UTF8.GetBytes(json);
            }

            if (_encryptionKeys != null && _encryptionKeys.Count > 0)
            {
                // Encryption happens before the size check, so the cap applies to the encrypted
                // bytes sent.
                body = AesGcmProvider.Encrypt(body, _encryptionKeys[0].Key);
            }

            if (_maxMessageBytes is int limit && body.Length > limit)
            {
                throw new MessageTooLargeException(body.Length, limit);
            }

            return body;
        }

        public virtual void Dispose()
        {
            _topicSemaphore.Dispose();
            Connection?.Dispose();
        }

        protected virtual string GetRoutingKey<T>(T message)
        {
            // The routing key defaults to the runtime type's full name, falling back to the short
            // name.
            return message.GetType().FullName ?? message.GetType().Name;
        }

        [Obsolete("Use SendAsync")]
        public virtual async Task SendTraceAsync<T>(T message, IMessageHeaders headers = null, IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default)
        {
            await SendAsync(message, headers, additionalRoutingKeyComponents, cancellationToken).ConfigureAwait(false);
        }

        [Obsolete("Use SendAsync")]
        public virtual async Task SendLogAsync<T>(T message, IMessageHeaders headers = null, IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default)
        {
            await SendAsync(message, headers, additionalRoutingKeyComponents, cancellationToken).ConfigureAwait(false);
        }
    }
}
