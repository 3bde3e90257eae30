using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Inference
{
    /// <summary>
    /// The facts one host was found with, read out of the window.
    /// </summary>
    /// <remarks>
    /// Referrers and declared peers are kept distinct, non-blank and in ordinal order.
    /// </remarks>
    public sealed class HostEvidence
    {
        /// <summary>
        /// Creates the host's evidence.
        /// </summary>
        /// <param name="host">The host the observations belong to.</param>
        /// <param name="firstCalled">When the host first called anything, null where it did not.</param>
        /// <param name="lastCalled">When the host last called anything, null where it did not.</param>
        /// <param name="lastAnswered">When the host last answered a call, null where it did not.</param>
        /// <param name="referrers">The services seen calling the host within the window.</param>
        public HostEvidence(string host,
                            DateTimeOffset? firstCalled,
                            DateTimeOffset? lastCalled,
                            DateTimeOffset? lastAnswered,
                            IEnumerable<string> referrers)
            : this(host, firstCalled, lastCalled, lastAnswered, referrers, null)
        {
        }

        /// <summary>
        /// Creates the host's evidence.
        /// </summary>
        /// <param name="host">The host the observations belong to.</param>
        /// <param name="firstCalled">When the host first called anything, null where it did not.</param>
        /// <param name="lastCalled">When the host last called anything, null where it did not.</param>
        /// <param name="lastAnswered">When the host last answered a call, null where it did not.</param>
        /// <param name="referrers">The services seen calling the host within the window.</param>
        /// <param name="declaredPeers">The services drawn calling the host within the window, traced or registered.</param>
        public HostEvidence(string host,
                            DateTimeOffset? firstCalled,
                            DateTimeOffset? lastCalled,
                            DateTimeOffset? lastAnswered,
                            IEnumerable<string> referrers,
                            IEnumerable<string> declaredPeers)
            : this(host, firstCalled, lastCalled, lastAnswered, referrers, declaredPeers, false)
        {
        }

        /// <summary>
        /// Creates the host's evidence.
        /// </summary>
        /// <param name="host">The host the observations belong to.</param>
        /// <param name="firstCalled">When the host first called anything, null where it did not.</param>
        /// <param name="lastCalled">When the host last called anything, null where it did not.</param>
        /// <param name="lastAnswered">When the host last answered a call, null where it did not.</param>
        /// <param name="referrers">The services seen calling the host within the window.</param>
        /// <param name="declaredPeers">The services drawn calling the host within the window, traced or registered.</param>
        /// <param name="nameOnly">The host was known by its name alone, with no declared address behind it.</param>
        public HostEvidence(string host,
                            DateTimeOffset? firstCalled,
                            DateTimeOffset? lastCalled,
                            DateTimeOffset? lastAnswered,
                            IEnumerable<string> referrers,
                            IEnumerable<string> declaredPeers,
                            bool nameOnly)
            : this(host, firstCalled, lastCalled, lastAnswered, referrers, declaredPeers, nameOnly, null)
        {
        }

        /// <summary>
        /// Creates the host's evidence.
        /// </summary>
        /// <param name="host">The host the observations belong to.</param>
        /// <param name="firstCalled">When the host first called anything, null where it did not.</param>
        /// <param name="lastCalled">When the host last called anything, null where it did not.</param>
        /// <param name="lastAnswered">When the host last answered a call, null where it did not.</param>
        /// <param name="referrers">The services seen calling the host within the window.</param>
        /// <param name="declaredPeers">The services drawn calling the host within the window, traced or registered.</param>
        /// <param name="nameOnly">The host was known by its name alone, with no declared address behind it.</param>
        /// <param name="firstReceived">When the host was first seen running anything within the retained horizon;
        /// null where nothing in the window reports it.</param>
        public HostEvidence(string host,
                            DateTimeOffset? firstCalled,
                            DateTimeOffset? lastCalled,
                            DateTimeOffset? lastAnswered,
                            IEnumerable<string> referrers,
                            IEnumerable<string> declaredPeers,
                            bool nameOnly,
                            DateTimeOffset? firstReceived)
        {
            // Nothing ties FirstReceived to the other instants; it may precede or follow them, or
            // be absent.
            FirstReceived = firstReceived;

            // Validated after FirstReceived is assigned, but the throw still aborts construction,
            // so the order has no visible effect.
            Host = string.IsNullOrWhiteSpace(host)
                       ? throw new ArgumentException("A host is required.", nameof(host))
                       : host;

            NameOnly = nameOnly;

            // These three are stored unchecked; FirstCalled may even follow LastCalled if the
            // caller supplies that.
            FirstCalled = firstCalled;
            LastCalled = lastCalled;
            LastAnswered = lastAnswered;
            // Null lists become empty. Blanks are removed and duplicates collapsed, so callers can
            // compare lists element by element.
            Referrers = Ordered(referrers);
            DeclaredPeers = Ordered(declaredPeers);
        }

        /// <summary>
        /// When the host was first seen running anything within the retained horizon, where reported.
        /// </summary>
        public DateTimeOffset? FirstReceived { get; }

        /// <summary>
        /// The host the observations described.
        /// </summary>
        public string Host { get; }

        /// <summary>
        /// When the host first called anything, where one is reported.
        /// </summary>
        public DateTimeOffset? FirstCalled { get; }

        /// <summary>
        /// When the host last called anything, where one is reported.
        /// </summary>
        public DateTimeOffset? LastCalled { get; }

        /// <summary>
        /// When the host last answered a call, where one is reported.
        /// </summary>
        public DateTimeOffset? LastAnswered { get; }

        /// <summary>
        /// The services seen calling the host within the window.
        /// </summary>
        public IReadOnlyList<string> Referrers { get; }

        /// <summary>
        /// The services drawn calling the host within the window, traced or registered.
        /// </summary>
        public IReadOnlyList<string> DeclaredPeers { get; }

        /// <summary>
        /// Whether the host was known by its name alone, with no declared address behind it.
        /// </summary>
        public bool NameOnly { get; }

        /// <summary>
        /// Ordinal comparison makes distinctness and order case-sensitive and culture-independent,
        /// e.g. "B" sorts before "a".
        /// </summary>
        private static string[] Ordered(IEnumerable<string> values)
            => (values ?? Enumerable.Empty<string>())
               .Where(v => !string.IsNullOrWhiteSpace(v))
               .Distinct(StringComparer.Ordinal)
               .OrderBy(v => v, StringComparer.Ordinal)
               .ToArray();
    }
}
