/*
 * Two layout messaging types, each bound to one grid. The receiver consumes layout deliveries with
 * a capped message size, binds extra routing keys on request, and keeps base grid attribution only
 * for record and state deliveries. The request client publishes layout requests to that grid's
 * request key, stamped with the grid in an if-gsid header. Neither Dispose touches the connection
 * passed in.
 */
#nullable enable

using System;
using IF.APM.Client.Abstractions;
using IF.APM.Client.Direct;
using IF.APM.Client.Direct.Receiver;
using IF.APM.Layout.Messages;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// Grid rejection uses <see cref="TransientDiagnosticReceiver{T}.GridCheck"/>;
    /// bounded message size here.
    /// </summary>
    public sealed class LayoutQueueReceiver : TransientDiagnosticReceiver<JObject>, ILayoutQueueBinder
    {
        private readonly Guid _grid;

        public LayoutQueueReceiver(ILogger? log, IConnection connection, string exchangeName, Guid grid)
            : base(log, connection, exchangeName, null, LayoutClientOptions.Prefetch, null)
        {
            _grid = grid;
            // Default-key binding is off, so the keys this receiver listens on come from BindAsync
            // calls.
            BindToDefaultRoutingKey = false;
            GridCheck = GridRoutingCheck.Gsid;
            // The cap is 4,194,304, the same figure as LayoutClientOptions.MaxBodyChars.
            MaxMessageBytes = MaxMessageBytesCap;
        }

        public const int MaxMessageBytesCap = 4_194_304;

        public System.Threading.Tasks.Task BindAsync(string routingKey,
            System.Threading.CancellationToken cancellationToken)
        {
            return BindToAdditionalRoutingKeyAsync(routingKey, cancellationToken);
        }

        protected override string DeliveredForGrid(string routingKey)
        {
            // Record and state deliveries keep the base grid attribution; anything
            // else is attributed to the bound grid.
            switch (LayoutInbound.Classify(routingKey, null))
            {
                case LayoutInboundKind.Record:
                case LayoutInboundKind.State:
                    return base.DeliveredForGrid(routingKey);

                default:
                    // The "N" format is 32 hex digits without hyphens, the same form HeadersFor
                    // writes into if-gsid.
                    return _grid.ToString("N");
            }
        }

        public override void Dispose()
        {
            // Detaches the message handler and disposes only the channel; the connection stays
            // open for its owner.
            MessageReceivedAsync = null;
            Channel?.Dispose();
        }
    }

    /// <summary>
    /// Outbound requests; no inbound consumer. Distinct from the receiver.
    /// </summary>
    public sealed class LayoutRequestClient : SparseDiagnosticClient, IDisposable
    {
        private readonly Guid _grid;

        public LayoutRequestClient(ILogger? log, IConnection connection, string exchangeName, Guid grid)
            : base(log, connection, exchangeName)
        {
            _grid = grid;
        }

        public static IMessageHeaders HeadersFor(Guid grid)
        {
            return new MessageHeaders { ["if-gsid"] = grid.ToString("N") };
        }

        public System.Threading.Tasks.Task SendAsync(LayoutRequestMessage request,
            System.Threading.CancellationToken cancellationToken)
        {
            // No extra routing keys are given; GetRoutingKey below supplies the grid's request
            // key.
            return SendAsync(request, HeadersFor(_grid),
                Array.Empty<string>(), cancellationToken);
        }

        protected override string GetRoutingKey<T>(T message)
        {
            // Every message, whatever its type, routes to this grid's single request key.
            return LayoutNames.RequestKey(_grid);
        }

        public override void Dispose()
        {
            // Connection owned by the transport shutdown path.
        }
    }
}
