using System;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;

namespace IF.APM.Client.Abstractions
{
    /// <summary>
    /// Consumes messages of one type from a queue bound to the exchange.
    /// </summary>
    public interface IDiagnosticReceiver<T> : IDisposable
    {
        event EventHandler<MessageContext<T>> MessageReceived;

        IChannel Channel { get; }

        string ExchangeName { get; }

        /// <summary>Where a delivery goes once its attempts are spent; none leaves it to the queue's own dead-letter setting.</summary>
        string DeadLetterExchange { get; set; }

        /// <summary>The largest body accepted, in bytes; a larger one is refused as poison. Null for no cap.</summary>
        int? MaxMessageBytes { get; set; }

        /// <summary>When set, a delivery must carry this grid header naming the grid it was delivered for.</summary>
        GridRoutingCheck GridCheck { get; set; }

        long OversizedRefused { get; }

        long GridMismatchesRefused { get; }

        /// <summary>The first retry's delay; later retries double it up to <see cref="MaxRetryDelay"/>.</summary>
        TimeSpan RetryDelay { get; set; }

        TimeSpan MaxRetryDelay { get; set; }

        /// <summary>Attempts before a failing delivery is dead-lettered; null retries without limit.</summary>
        int? MaxAttempts { get; set; }

        QueueDeclaration QueueDeclaration { get; set; }

        Task StartAsync(CancellationToken cancellationToken = default);

        Task BindToAdditionalRoutingKeyAsync(string routingKey, CancellationToken cancellationToken = default);

        /// <summary>Stops consuming and waits up to the timeout for handlers in flight to finish.</summary>
        Task DrainAsync(TimeSpan drainTimeout, CancellationToken cancellationToken = default);
    }
}
