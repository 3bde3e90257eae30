using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IF.APM.Client.Abstractions
{
    /// <summary>
    /// Publishes diagnostic messages to the bus, routed by the message type plus any extra components.
    /// </summary>
    public interface IDiagnosticClient : IDisposable
    {
        Task SendAsync<T>(T message, IMessageHeaders headers = null, IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default);
    }
}
