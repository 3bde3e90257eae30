/*
 * Publishes one message to a RabbitMQ exchange on a new channel for each send. Base-class helpers
 * build the properties, body and routing key. Publisher confirmations can be turned on for that
 * channel, and any routing key components the caller adds go after the base key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Client.Abstractions;
using IF.Encryption;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;

namespace IF.APM.Client.Direct
{
    public class SparseDiagnosticClient : DiagnosticClientBase
    {
        public SparseDiagnosticClient(ILogger log,
                                      IConnection connection,
                                      string exchangeName,
                                      IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null,
                                      string messageVersion = null)
            : base(log, connection, exchangeName, encryptionKeys, messageVersion)
        {

        }

        public bool PublisherConfirms
        {
            get;
            set;
        }

        public override async Task SendAsync<T>(T message,
            IMessageHeaders headers = null,
            IEnumerable<string> additionalRoutingKeyComponents = null,
            CancellationToken cancellationToken = default)
        {
            // When PublisherConfirms is false, null options are passed, so the channel uses the
            // client's defaults; when true, confirmations and their tracking are enabled with a
            // dispatch concurrency of one.
            var channelOptions = PublisherConfirms
                ? new CreateChannelOptions(
                    publisherConfirmationsEnabled: true,
                    publisherConfirmationTrackingEnabled: true,
                    outstandingPublisherConfirmationsRateLimiter: null,
                    consumerDispatchConcurrency: 1)
                : null;
            // The channel lives only for this call and is disposed after the publish completes or
            // throws.
            using (var channel = await Connection.CreateChannelAsync(channelOptions, cancellationToken).ConfigureAwait(false))
            {
                await EnsureTopicExistsAsync(channel, cancellationToken).ConfigureAwait(false);

                var properties = new BasicProperties();

                ApplyHeadersToProperties(headers, properties);
                ApplyExpirationToProperties(message, properties);
                ApplyProtocolHeaders(properties);

                var body = GetMessageBody(message);
                var routingKey = GetRoutingKey(message);

                // this won't do anything if additionalRoutingKeyComponents is null or contains no items
                var extraRoutingKeyComponents = (additionalRoutingKeyComponents ?? Array.Empty<string>()).ToArray();
                if (extraRoutingKeyComponents.Any())
                {
                    // For example, base key "prefix.Model" with components ["a","b"] becomes
                    // "prefix.Model.a.b"; an empty sequence leaves the key unchanged.
                    routingKey = $"{routingKey}.{string.Join(".", extraRoutingKeyComponents)}";
                }

                // The false argument is the mandatory flag, so the broker does not return
                // unroutable messages to the publisher.
                await channel.BasicPublishAsync(Exchange, routingKey, false, properties, body, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
