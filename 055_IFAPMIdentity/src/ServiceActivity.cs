using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Identity
{
    /// <summary>
    /// One service within one grid, as observed over one or several publishes.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Deliberately free of any DTO, JSON or observations type.  The host reasons
    /// from spans to a value of this type through
    /// <see cref="ServiceActivityBuilder"/>; everything downstream reasons from
    /// the value alone.
    /// </para>
    /// <para>
    /// One value per (grid, service), never one per publish.
    /// </para>
    /// </remarks>
    public sealed class ServiceActivity
    {
        public ServiceActivity(ServiceIdentity service,
            DateTimeOffset firstSeen,
            DateTimeOffset lastSeen,
            IEnumerable<string> callers = null,
            IEnumerable<string> dependencies = null,
            IEnumerable<string> addresses = null,
            string rhythm = null,
            TimeSpan longestGap = default,
            IReadOnlyDictionary<string, DateTimeOffset> peersLastSeen = null)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            // Activity is kept per service, so an instance-level identity is refused here and
            // instances appear only in Addresses.
            if (service.Level != IdentityLevel.Service)
                throw new ArgumentException("Activity is per service; an instance-level identity is refused.", nameof(service));
            // Equal times are accepted, for a service seen at a single instant.
            if (lastSeen < firstSeen)
                throw new ArgumentException("A service cannot be last seen before it is first seen.", nameof(lastSeen));

            Service = service;
            FirstSeen = firstSeen;
            LastSeen = lastSeen;
            // Blank entries are dropped, and entries are made distinct and sorted ordinally. The
            // same peers therefore give equal lists whatever order they arrived in.
            Callers = Sorted(callers);
            Dependencies = Sorted(dependencies);
            Addresses = Sorted(addresses);
            // A blank rhythm is stored as null, so a caller only ever sees either text or null.
            Rhythm = Text.IsBlank(rhythm) ? null : rhythm;
            LongestGap = longestGap;
            // When no map is given, an empty ordinal map is used, so the property is never null.
            PeersLastSeen = peersLastSeen
                ?? new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        }

        /// <summary>The service; an instance-level identity is refused.</summary>
        public ServiceIdentity Service { get; }

        /// <summary>When this service was first seen.</summary>
        public DateTimeOffset FirstSeen { get; }

        /// <summary>When this service was last seen.</summary>
        public DateTimeOffset LastSeen { get; }

        /// <summary>Who calls this service, as observed peers, sorted and distinct.</summary>
        public IReadOnlyList<string> Callers { get; }

        /// <summary>Who this service calls, as observed peers, sorted and distinct.</summary>
        public IReadOnlyList<string> Dependencies { get; }

        /// <summary>Grid-local instances observed for this name, sorted and distinct.</summary>
        public IReadOnlyList<string> Addresses { get; }

        /// <summary>
        /// A short textual picture of how often the service is seen, such as
        /// <c>"every 30s"</c>. <c>null</c> when blank.
        /// </summary>
        public string Rhythm { get; }

        /// <summary>
        /// The longest gap between two consecutive calls this service has made or
        /// received. <c>default</c> when there is nothing to compare.
        /// </summary>
        public TimeSpan LongestGap { get; }

        /// <summary>Per peer, when it was last seen.</summary>
        public IReadOnlyDictionary<string, DateTimeOffset> PeersLastSeen { get; }

        /// <summary>Returns a record with the given addresses added and rhythm applied.</summary>
        public ServiceActivity With(IEnumerable<string> addresses = null, string rhythm = null)
            => new ServiceActivity(Service, FirstSeen, LastSeen, Callers, Dependencies,
                addresses == null ? (IEnumerable<string>)Addresses : Addresses.Concat(addresses),
                rhythm ?? Rhythm,
                LongestGap, PeersLastSeen);

        /// <summary>
        /// The per-service activity one resolver yields over the given spans, for
        /// the grid and window they carry.
        /// </summary>
        /// <remarks>
        /// <para>
        /// One <see cref="ServiceActivity"/> per grid-local service, never one
        /// per publish. See <see cref="ServiceActivityBuilder"/> for the
        /// envelope's semantics.
        /// </para>
        /// <para>
        /// Spans are replayed in start-time order, so the result does not depend
        /// on the order the walk produced them in; the window closes at the latest
        /// end time among the spans the builder takes.
        /// </para>
        /// </remarks>
        public static IReadOnlyList<ServiceActivity> From(IEnumerable<SpanObservation> spans,
            IdentityResolver resolver, GridId grid)
        {
            if (spans == null) throw new ArgumentNullException(nameof(spans));

            // Every link is kept, so the builder filters only through its own Add result.
            var builder = new ServiceActivityBuilder(resolver, grid, ServiceActivityBuilder.KeepEveryLink);
            DateTimeOffset? closing = null;

            // The input is read once into an array, so a lazy sequence is enumerated only once,
            // and null spans are rejected before any span is added.
            var ordered = spans.ToArray();
            if (ordered.Any(s => s == null)) throw new ArgumentException("Spans cannot contain null.", nameof(spans));

            // Ties on start time are broken by span id and then trace id, so the replay order and
            // the result stay the same for any input order.
            foreach (var span in ordered
                .OrderBy(s => s.StartTime)
                .ThenBy(s => s.SpanId, StringComparer.Ordinal)
                .ThenBy(s => s.TraceId, StringComparer.Ordinal))
            {
                // Spans the builder declines do not move the closing time.
                if (!builder.Add(span)) continue;
                // The closing time only ever moves later. It is the latest end among the accepted
                // spans, not the end of the last span. With ends 10, 25, 20 it is 25.
                if (closing.HasValue && span.EndTime <= closing.Value) continue;
                closing = span.EndTime;
            }

            // With no spans, or none accepted, nothing is built and the result is empty.
            return closing.HasValue
                ? builder.Build(closing.Value)
                : Array.Empty<ServiceActivity>();
        }

        private static string[] Sorted(IEnumerable<string> values)
            => values == null
                ? Array.Empty<string>()
                : values.Where(v => !string.IsNullOrWhiteSpace(v))
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(v => v, StringComparer.Ordinal)
                        .ToArray();
    }
}
