/*
 * Turns OTLP trace and log export requests into flat DTO rows, one per span or log record. Each
 * method walks resource → scope → item and reads the service name, version and resource attributes
 * once per resource and the scope name and version once per scope. It then copies them onto every
 * row under them. Both methods use `yield`, so nothing is converted until the caller enumerates,
 * and enumerating again builds fresh DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.APM.OpenTelemetry.Proto;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Logs.V1;
using OpenTelemetry.Proto.Resource.V1;
using OpenTelemetry.Proto.Trace.V1;
using OtlpSpan = OpenTelemetry.Proto.Trace.V1.Span;
using OtlpSpanEvent = OpenTelemetry.Proto.Trace.V1.Span.Types.Event;
using OtlpSpanLink = OpenTelemetry.Proto.Trace.V1.Span.Types.Link;
using ScDtoSpan = IF.APM.Dto.Adx.Data.Span;
using ScDtoSpanEvent = IF.APM.Dto.Adx.Data.SpanEvent;
using ScDtoSpanLink = IF.APM.Dto.Adx.Data.SpanLink;
using ScLog = IF.APM.Dto.Adx.Data.Log;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// Converts raw OTLP span and log messages into the ADX DTO model.
    /// </summary>
    public static class OtelFlattener
    {
        /// <summary>Yield one flat <see cref="Span"/> per OTLP span in the request.</summary>
        public static IEnumerable<ScDtoSpan> FlattenSpans(ExportTraceServiceRequest request)
        {
            foreach (var rs in request.ResourceSpans)
            {
                // A missing `Resource` makes the service name, version and resource attributes all
                // null for every span under this resource.
                var serviceName = rs.Resource?.Attributes.GetStringAttribute("service.name");
                var serviceVersion = rs.Resource?.Attributes.GetStringAttribute("service.version");
                // Built once per resource, so every span of this resource holds the same
                // dictionary instance. Mutating it through one span shows up on the others.
                var resourceAttrs = rs.Resource?.Attributes.ToAttributeDictionary();

                foreach (var ss in rs.ScopeSpans)
                {
                    var scopeName = ss.Scope?.Name;
                    // A missing `Scope` leaves the scope name and version null for all spans under
                    // it.
                    var scopeVersion = ss.Scope?.Version;

                    foreach (var span in ss.Spans)
                    {
                        // Clamped to zero when end is before start, because unsigned subtraction
                        // would otherwise wrap to a huge value. Example: start 5_000_000, end
                        // 3_000_000 gives 0.
                        var durationNs = span.EndTimeUnixNano >= span.StartTimeUnixNano
                            ? span.EndTimeUnixNano - span.StartTimeUnixNano
                            : 0UL;

                        // Example: start 1_000_000_000 and end 1_250_400_000 give 250_400_000 ns,
                        // which integer division turns into 250 ms. Any duration under 1_000_000
                        // ns becomes 0 ms.
                        var dtoSpan = new ScDtoSpan
                        {
                            ServiceName = serviceName,
                            ServiceVersion = serviceVersion,
                            ResourceAttributes = resourceAttrs,
                            ScopeName = scopeName,
                            ScopeVersion = scopeVersion,
                            TraceId = span.TraceId.ToHexString(),
                            SpanId = span.SpanId.ToHexString(),
                            ParentSpanId = span.ParentSpanId.ToHexString(),
                            SpanName = span.Name,
                            SpanKind = (int)span.Kind,
                            StartTime = span.StartTimeUnixNano.FromUnixNanos(),
                            EndTime = span.EndTimeUnixNano.FromUnixNanos(),
                            DurationMs = (long)(durationNs / 1_000_000UL),
                            StatusCode = span.Status != null ? (int)span.Status.Code : 0,
                            StatusMessage = span.Status?.Message,
                            Attributes = span.Attributes.ToAttributeDictionary(),
                            Events = span.Events.Select(e => new ScDtoSpanEvent
                            {
                                Name = e.Name,
                                Timestamp = e.TimeUnixNano.FromUnixNanos(),
                                Attributes = e.Attributes.ToAttributeDictionary(),
                            }).ToList(),
                            Links = span.Links.Select(l => new ScDtoSpanLink
                            {
                                TraceId = l.TraceId.ToHexString(),
                                SpanId = l.SpanId.ToHexString(),
                                TraceState = l.TraceState,
                                Attributes = l.Attributes.ToAttributeDictionary(),
                            }).ToList(),
                        };
                        // `Stage` is set only after the initializer, so `GetStage` sees the fully
                        // populated span rather than a partly built one.
                        dtoSpan.Stage = dtoSpan.GetStage();
                        // Each span is yielded as soon as it is built, so a caller that stops
                        // early never converts the remaining spans.
                        yield return dtoSpan;
                    }
                }
            }
        }

        /// <summary>Yield one flat <see cref="Log"/> per OTLP log record in the request.</summary>
        public static IEnumerable<ScLog> FlattenLogs(ExportLogsServiceRequest request)
        {
            foreach (var rl in request.ResourceLogs)
            {
                var serviceName = rl.Resource?.Attributes.GetStringAttribute("service.name");
                var serviceVersion = rl.Resource?.Attributes.GetStringAttribute("service.version");
                // As with spans, this one dictionary is shared by every log record of this
                // resource.
                var resourceAttrs = rl.Resource?.Attributes.ToAttributeDictionary();

                foreach (var sl in rl.ScopeLogs)
                {
                    var scopeName = sl.Scope?.Name;
                    var scopeVersion = sl.Scope?.Version;

                    foreach (var lr in sl.LogRecords)
                    {
                        // Only the string form of the body is copied, and a null `Body` gives a
                        // null `Body` here. Severity is stored as its numeric enum value beside
                        // the free-text `SeverityText`.
                        yield return new ScLog
                        {
                            ServiceName = serviceName,
                            ServiceVersion = serviceVersion,
                            ResourceAttributes = resourceAttrs,
                            ScopeName = scopeName,
                            ScopeVersion = scopeVersion,
                            TraceId = lr.TraceId.ToHexString(),
                            SpanId = lr.SpanId.ToHexString(),
                            Timestamp = lr.TimeUnixNano.FromUnixNanos(),
                            ObservedTimestamp = lr.ObservedTimeUnixNano.FromUnixNanos(),
                            SeverityNumber = (int)lr.SeverityNumber,
                            SeverityText = lr.SeverityText,
                            Body = lr.Body?.StringValue,
                            Attributes = lr.Attributes.ToAttributeDictionary(),
                        };
                    }
                }
            }
        }
    }
}
