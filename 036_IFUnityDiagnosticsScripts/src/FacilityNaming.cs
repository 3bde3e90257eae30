/*
 * Turns a node id into display strings. PartsFor parses the id and builds an ordered list by node
 * kind: the first entry is the name and the rest qualify it. NameFor takes that first entry.
 * Service nodes use the identity parsed from the id, while destination and dependency nodes use
 * the attributes passed in. Where those yield nothing, the parsed raw key becomes the single part.
 */
using System.Collections.Generic;
using IF.APM.Identity;
using IF.APM.Identity.Keys;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// Turns the internal keys identity sorts by into the names a user reads.
    ///
    /// <para>
    /// A node's name is made of the attributes it carried, and where none is, its raw key is used.
    /// </para>
    /// </summary>
    public static class FacilityNaming
    {
        /// <summary>
        /// The attributes a node is named by, in order: its name, then what qualifies it.
        /// </summary>
        public static string[] PartsFor(string nodeId, IDictionary<string, object> attributes)
        {
            // A null or empty id yields no parts, and NameFor then falls back to the id itself.
            if (string.IsNullOrEmpty(nodeId))
            {
                return new string[0];
            }

            // An id that does not parse becomes its own single part, so it still gets a name.
            if (!NodeIds.TryParse(nodeId, out var kind, out var raw, out var service))
            {
                return new[] { nodeId };
            }

            switch (kind)
            {
                case NodeKind.Service:
                    return ServiceParts(service, raw);
                case NodeKind.Destination:
                    return DestinationParts(attributes, raw);
                // Any kind other than Service or Destination is named as a dependency.
                default:
                    return DependencyParts(attributes, raw);
            }
        }

        /// <summary>The name a node is drawn and captioned by.</summary>
        public static string NameFor(string nodeId, IDictionary<string, object> attributes)
        {
            var parts = PartsFor(nodeId, attributes);
            // Only the empty-id case gives zero parts; every other path returns at least one
            // entry.
            return parts.Length == 0 ? nodeId : parts[0];
        }

        private static string[] ServiceParts(ServiceIdentity identity, string raw)
        {
            if (identity == null)
            {
                return new[] { raw };
            }

            // The instance qualifies the service only when present: service "checkout" with
            // instance "a1" gives ["checkout", "a1"], and without an instance it gives
            // ["checkout"].
            return string.IsNullOrEmpty(identity.Instance)
                ? new[] { identity.Service }
                : new[] { identity.Service, identity.Instance };
        }

        private static string[] DestinationParts(
            IDictionary<string, object> attributes,
            string raw)
        {
            string system = First(attributes, "messaging.system");
            string destination = First(attributes, DependencyKeyResolver.DestinationAttributes);

            // The destination goes first so it becomes the name, with the messaging system as its
            // qualifier.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(destination))
            {
                parts.Add(destination);
            }

            if (!string.IsNullOrEmpty(system))
            {
                parts.Add(system);
            }

            return parts.Count == 0 ? new[] { raw } : parts.ToArray();
        }

        private static string[] DependencyParts(
            IDictionary<string, object> attributes,
            string raw)
        {
            var parts = new List<string>();

            // The order of these checks sets the name: host, then database system, namespace and
            // port, and the first one found becomes parts[0].
            string host = DependencyKeyResolver.HostKey(attributes);
            if (!string.IsNullOrEmpty(host))
            {
                parts.Add(host);
            }

            string system = First(attributes, DependencyKeyResolver.DbSystemAttributes);
            if (!string.IsNullOrEmpty(system))
            {
                parts.Add(system);
            }

            string query = First(attributes, DependencyKeyResolver.DbNamespaceAttributes);
            if (!string.IsNullOrEmpty(query))
            {
                parts.Add(query);
            }

            string port = First(attributes, DependencyKeyResolver.PortAttributes);
            if (!string.IsNullOrEmpty(port))
            {
                parts.Add(port);
            }

            return parts.Count == 0 ? new[] { raw } : parts.ToArray();
        }

        /// <summary>
        /// Returns the first listed attribute whose value has non-blank text, so earlier names win;
        /// null attributes or no match give null.
        /// </summary>
        private static string First(IDictionary<string, object> attributes, params string[] names)
        {
            if (attributes is null)
            {
                return null;
            }

            foreach (string name in names)
            {
                if (!attributes.TryGetValue(name, out object value) || value == null)
                {
                    continue;
                }

                // Values are stored as objects, so each value is rendered through ToString before
                // the blank check.
                string text = value.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }

            return null;
        }
    }
}
