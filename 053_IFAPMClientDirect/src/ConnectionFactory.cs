/*
 * Builds a RabbitMQ connection from a DirectConnectionInformation. It copies the address,
 * credentials and virtual host into a library factory, turns on automatic recovery, and applies
 * the optional dispatch concurrency, socket factory and TLS settings before opening the connection
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;

#nullable disable

namespace IF.APM.Client.Direct
{
    public static class ConnectionFactory
    {
        public static async Task<IConnection> GetConnectionAsync(DirectConnectionInformation connectionInformation, CancellationToken cancellationToken = default)
        {
            // The connection name shown by the broker joins the prefix, Category and Name:
            // Category "Client" and Name "Api" give "IF.APM:Client:Api", and a blank Name gives
            // "IF.APM:Client". A null VirtualHost falls back to "/".
            var factory = new RabbitMQ.Client.ConnectionFactory
            {
                Uri = connectionInformation.Uri,
                UserName = connectionInformation.UserName,
                Password = connectionInformation.Password,
                VirtualHost = connectionInformation.VirtualHost ?? "/",
                AutomaticRecoveryEnabled = true,
                ClientProvidedName = !string.IsNullOrWhiteSpace(connectionInformation.Name) ? $"IF.APM:{connectionInformation.Category}:{connectionInformation.Name}" : $"IF.APM:{connectionInformation.Category}"
            };
            if (connectionInformation.ConsumerDispatchConcurrency.HasValue)
                factory.ConsumerDispatchConcurrency = connectionInformation.ConsumerDispatchConcurrency.Value;
            if (connectionInformation.SocketFactory != null)
                factory.SocketFactory = connectionInformation.SocketFactory;
            if (connectionInformation.Tls)
            {
                // The TLS server name is taken from the Uri host, so Uri must be set when Tls is
                // on.
                factory.Ssl = new SslOption
                {
                    Enabled = true,
                    ServerName = connectionInformation.Uri.Host,
                    Version = System.Security.Authentication.SslProtocols.Tls12
                };

                if (connectionInformation.IgnoreTlsErrors)
                {
                    factory.Ssl.AcceptablePolicyErrors = System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors | System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch;
                }
            }

            try
            {
                return await factory.CreateConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception err)
            {
                // Any failure, cancellation included, surfaces as a plain Exception, with the
                // original kept as InnerException.
                throw new System.Exception("Failed to create connection", err);
            }
        }
    }
}
