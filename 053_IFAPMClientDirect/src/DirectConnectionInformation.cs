using System;
using System.Collections.Generic;
using System.Net.Sockets;
using IF.Encryption;
using RabbitMQ.Client;

#nullable disable

namespace IF.APM.Client.Direct
{
    /// <summary>
    /// Settings read by ConnectionFactory; Tls defaults on and VirtualHost defaults to "/".
    /// </summary>
    public class DirectConnectionInformation
    {
        public string Category { get; set; } = "Client";

        public string Name { get; set; }

        public Uri Uri { get; set; }

        public bool Tls { get; set; } = true;

        /// <summary>
        /// When set with Tls, certificate chain and name mismatch errors are accepted.
        /// </summary>
        public bool IgnoreTlsErrors { get; set; } = false;

        public string UserName { get; set; }

        public string Password { get; set; }

        public string VirtualHost { get; set; } = "/";

        public string Exchange { get; set; }

        public Func<AddressFamily, ITcpClient> SocketFactory { get; set; }

        /// <summary>When set, message bodies are encrypted.</summary>
        public IReadOnlyList<EncryptionKeyInfo> EncryptionKeys { get; set; }

        /// <summary>The message version this client sends in a header. Optional.</summary>
        public string MessageVersion { get; set; }

        /// <summary>
        /// How many messages the library hands to its consumer at once. Leave it unset to take the library default.
        /// </summary>
        public ushort? ConsumerDispatchConcurrency { get; set; }
    }
}
