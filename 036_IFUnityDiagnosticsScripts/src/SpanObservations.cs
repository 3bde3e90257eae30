/*
 * Turns a wire span DTO into a SpanObservation, the one place where span kind and status integers
 * become enums and timestamps become UTC offsets. From is the entry point: it rejects a span that
 * cannot be identified, then calls KindOf, StatusOf, Utc and EventNamesOf to fill the observation.
 * It substitutes empty values for a missing parent id or attribute map. Every helper that takes a
 * span also accepts null.
 */
using System;
using System.Collections.Generic;
using IF.APM.Dto.Adx.Data;
using IF.APM.Identity;

namespace IF.Unity.Diagnostics.Scripts
{
    // Shared between the readers of spans that must agree on what a span's resource is, so that
    // a rule changed here changes all of them.
    public static class SpanObservations
    {
        public static SpanObservation From(Span span)
        {
            // Without both a trace id and a span id the span cannot be placed in a trace, so
            // callers get null and must skip it.
            if (span == null || string.IsNullOrEmpty(span.TraceId) || string.IsNullOrEmpty(span.SpanId))
            {
                return null;
            }

            // A root span with a null ParentSpanId gets an empty string, so readers never see a
            // null parent.
            return new SpanObservation(
                span.TraceId,
                span.SpanId,
                span.ParentSpanId ?? string.Empty,
                KindOf(span),
                Utc(span.StartTime),
                Utc(span.EndTime),
                (IDictionary<string, object>)span.ResourceAttributes ?? Empty,
                (IDictionary<string, object>)span.Attributes ?? Empty,
                StatusOf(span),
                EventNamesOf(span));
        }

        public static IEnumerable<string> EventNamesOf(Span span)
        {
            var events = span?.Events;
            if (events == null || events.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Events with a null or empty name are dropped, and the rest keep their wire order.
            var names = new List<string>(events.Count);
            for (int i = 0; i < events.Count; i++)
            {
                string name = events[i]?.Name;
                if (!string.IsNullOrEmpty(name))
                {
                    names.Add(name);
                }
            }

            return names;
        }

        #region Map from the span's wire kind and status code.
        // Both are wire integers on the DTO, turned into enums here and only here. `default`
        // covers both null and any value the mapping does not name.
        public static ObservedSpanKind KindOf(Span span)
        {
            if (span == null) { return ObservedSpanKind.Unspecified; }
            // Only the four listed values get a kind. For example, a SpanKind of 1 or null falls
            // to Unspecified.
            switch (span.SpanKind)
            {
                case 3: return ObservedSpanKind.Client;
                case 2: return ObservedSpanKind.Server;
                case 4: return ObservedSpanKind.Producer;
                case 5: return ObservedSpanKind.Consumer;
                default: return ObservedSpanKind.Unspecified;
            }
        }

        public static ObservedSpanStatus StatusOf(Span span)
        {
            if (span == null) { return ObservedSpanStatus.Unset; }
            switch (span.StatusCode)
            {
                case 1: return ObservedSpanStatus.Ok;
                case 2: return ObservedSpanStatus.Error;
                default: return ObservedSpanStatus.Unset;
            }
        }
        #endregion

        /// <summary>
        /// A DateTime of Unspecified kind is taken as already UTC and gets no shift, so an
        /// Unspecified 10:00 becomes 10:00+00:00.
        /// </summary>
        public static DateTimeOffset Utc(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc:
                    return new DateTimeOffset(value, TimeSpan.Zero);
                case DateTimeKind.Local:
                    return new DateTimeOffset(value).ToUniversalTime();
                default:
                    return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc), TimeSpan.Zero);
            }
        }

        /// <summary>
        /// A single shared instance stands in for every absent attribute map.
        /// </summary>
        private static readonly IDictionary<string, object> Empty = new Dictionary<string, object>(0);
    }
}
