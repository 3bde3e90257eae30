using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace IF.APM.Identity.Keys
{
    /// <summary>
    /// The keys a span's attributes name its dependency by, after the OpenTelemetry conventions (new
    /// names first, then the older ones). A host key is the normalised host alone, the same on the
    /// calling and the answering side; a dependency key adds the port when there is one.
    /// </summary>
    public static class DependencyKeyResolver
    {
        private static readonly string[] HostAttributes = { "server.address", "net.peer.name" };
        private static readonly string[] ServerHostAttributes = { "server.address", "net.host.name" };
        public static readonly string[] PortAttributes = { "server.port", "net.peer.port" };
        public static readonly string[] DestinationAttributes = { "messaging.destination.name", "messaging.destination", "message.destination" };
        public static readonly string[] DbSystemAttributes = { "db.system.name", "db.system" };
        public static readonly string[] DbNamespaceAttributes = { "db.namespace", "db.name" };
        private static readonly string[] AddressAttributes = { "network.peer.address", "net.sock.peer.addr", "net.peer.ip" };
        private static readonly string[] HttpStatusAttributes = { "http.response.status_code", "http.status_code" };
        private static readonly string[] RpcStatusAttributes = { "rpc.grpc.status_code", "rpc.response.status_code" };
        private const string MissingConsumerPrefix = "phantom:consumer:";

        private static readonly string[] GrpcStatusNames =
        {
            "OK", "CANCELLED", "UNKNOWN", "INVALID_ARGUMENT", "DEADLINE_EXCEEDED", "NOT_FOUND", "ALREADY_EXISTS",
            "PERMISSION_DENIED", "RESOURCE_EXHAUSTED", "FAILED_PRECONDITION", "ABORTED", "OUT_OF_RANGE",
            "UNIMPLEMENTED", "INTERNAL", "UNAVAILABLE", "DATA_LOSS", "UNAUTHENTICATED",
        };

        /// <summary>Lower case, trimmed, without brackets, trailing dot or a URL around it; null when blank.</summary>
        public static string? NormalizeHost(string? host)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            var text = host.Trim();
            if (text.Contains("://") && Uri.TryCreate(text, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)) text = uri.Host;
            text = text.TrimStart('[').TrimEnd(']').TrimEnd('.').ToLowerInvariant();
            return text.Length == 0 ? null : text;
        }

        /// <summary>The host a client span dialled.</summary>
        public static string? HostKey(IDictionary<string, object>? attributes) => NormalizeHost(First(attributes, HostAttributes));

        /// <summary>The host a server span was addressed at.</summary>
        public static string? ServerHostKey(IDictionary<string, object>? attributes) => NormalizeHost(First(attributes, ServerHostAttributes));

        /// <summary>The messaging destination a span sent to or read from.</summary>
        public static string? ForMessaging(IDictionary<string, object>? attributes) => First(attributes, DestinationAttributes)?.Trim();

        /// <summary>
        /// What a span depends on: its messaging destination, else its host (with the port), else
        /// its database system (with the namespace), else its declared peer service; null for none.
        /// </summary>
        public static string? ForDependency(IDictionary<string, object>? attributes)
        {
            if (ForMessaging(attributes) is { } destination) return destination;
            if (HostKey(attributes) is { } host)
            {
                var port = First(attributes, PortAttributes);
                return port == null ? host : host + ":" + port.Trim();
            }
            if (First(attributes, DbSystemAttributes) is { } system)
            {
                var ns = First(attributes, DbNamespaceAttributes);
                return ns == null ? system.Trim() : system.Trim() + "/" + ns.Trim();
            }
            return DeclaredPeerService(attributes);
        }

        public static string? DeclaredPeerService(IDictionary<string, object>? attributes) => Get(attributes, "peer.service")?.Trim();

        public static bool IsDatastore(IDictionary<string, object>? attributes) => First(attributes, DbSystemAttributes) != null;

        public static bool IsRpc(IDictionary<string, object>? attributes) => Get(attributes, "rpc.system") != null;

        /// <summary>The gRPC status by name ("OK", "UNAVAILABLE"), from its number or its name.</summary>
        public static string? RpcStatus(IDictionary<string, object>? attributes)
        {
            var status = First(attributes, RpcStatusAttributes)?.Trim();
            if (status == null) return null;
            if (int.TryParse(status, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
                return code >= 0 && code < GrpcStatusNames.Length ? GrpcStatusNames[code] : null;
            return status.ToUpperInvariant();
        }

        public static int? HttpStatus(IDictionary<string, object>? attributes)
            => int.TryParse(First(attributes, HttpStatusAttributes), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) ? code : null;

        /// <summary>Whether the call names a network address, not only a host name.</summary>
        public static bool HasAddress(IDictionary<string, object>? attributes)
            => First(attributes, AddressAttributes) != null || IPAddress.TryParse(HostKey(attributes) ?? "", out _);

        /// <summary>The subject standing for the consumer a destination lacks.</summary>
        public static string? ForMissingConsumer(string? messagingKey)
            => string.IsNullOrWhiteSpace(messagingKey) ? null : MissingConsumerPrefix + messagingKey;

        /// <summary>The display name of the consumer a destination lacks.</summary>
        public static string? MissingConsumerName(string? destination)
            => string.IsNullOrWhiteSpace(destination) ? null : "consumer of " + destination.Trim();

        private static string? First(IDictionary<string, object>? attributes, string[] names)
            => names.Select(name => Get(attributes, name)).FirstOrDefault(value => value != null);

        private static string? Get(IDictionary<string, object>? attributes, string key)
        {
            if (attributes == null || !attributes.TryGetValue(key, out var value) || value == null) return null;
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }
}
