using System;
using IF.APM.Identity.Keys;

namespace IF.APM.Inference
{
    /// <summary>
    /// Makes subject identifiers.
    /// </summary>
    public static class SubjectIds
    {
        /// <summary>
        /// The prefix carried by a subject naming a host.
        /// </summary>
        public const string HostPrefix = "host:";

        /// <summary>
        /// Makes the subject identifier for a missing consumer.
        /// </summary>
        /// <param name="messagingKey">The messaging key.</param>
        /// <returns>The subject identifier.</returns>
        public static string ForMissingConsumer(string messagingKey)
        {
            // The resolver's null result, for a key it cannot use, becomes an argument error here.
            return DependencyKeyResolver.ForMissingConsumer(messagingKey)
                ?? throw new ArgumentException("A messaging key is required.", nameof(messagingKey));
        }

        /// <summary>
        /// Makes the subject identifier for a host.
        /// </summary>
        /// <param name="hostKey">The resolved host key.</param>
        /// <returns>The subject identifier.</returns>
        public static string ForHost(string hostKey)
        {
            if (string.IsNullOrWhiteSpace(hostKey))
            {
                throw new ArgumentException("A host key is required.", nameof(hostKey));
            }

            return HostPrefix + hostKey;
        }

        /// <summary>
        /// Indicates whether a subject concerns a missing consumer.
        /// </summary>
        /// <param name="subjectId">The subject identifier.</param>
        /// <returns>The result of the check.</returns>
        public static bool IsMissingConsumer(string subjectId)
        {
            // This prefix is written out here rather than held in a constant, so it has to stay in
            // step with the identifiers the resolver makes.
            return subjectId != null && subjectId.StartsWith("phantom:consumer:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Indicates whether a subject concerns a host.
        /// </summary>
        /// <param name="subjectId">The subject identifier.</param>
        /// <returns>The result of the check.</returns>
        public static bool IsHost(string subjectId)
        {
            return subjectId != null && subjectId.StartsWith(HostPrefix, StringComparison.Ordinal);
        }
    }
}
