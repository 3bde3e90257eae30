using System.Collections.Generic;
using IF.Encryption;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;

namespace IF.APM.Client.Direct.Receiver
{
    /// <summary>
    /// A receiver on its own exclusive, auto-deleted queue that lives only as long as this consumer.
    /// </summary>
    public class TransientDiagnosticReceiver<T> : DiagnosticReceiverBase<T>
    {
        public TransientDiagnosticReceiver(
            ILogger log,
            IConnection connection,
            string exchangeName,
            BindingStrategy? bindingStrategy,
            ushort prefetchCount = 10,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null)
            : base(log, connection, exchangeName, bindingStrategy, prefetchCount, encryptionKeys)
        {
        }
    }
}
