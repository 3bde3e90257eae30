/*
 * Turns OTLP trace and log export requests into flat Span and Log rows by walking the resource,
 * scope and record nesting. Service name, service version and the resource attribute dictionary
 * are computed once per resource and copied onto every row under it; scope name and version are
 * handled the same way per scope. Both methods use yield return, so nothing is read until the
 * caller enumerates, and enumerating again walks the request again. Each span's Stage is derived
 * from its other fields through SpanExtensions.GetStage.
 */
using IF.APM.Dto.Adx.Data;
using IF.APM.OpenTelemetry.Proto;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using System.Collections.Generic;
using System.Linq;
using OtlpStatusCode = OpenTelemetry.Proto.Trace.V1.Status.Types.StatusCode;

namespace IF.Unity.APM.App
{
    /// <summary>
    /// Flattens OTel proto export requests into flat rows for ADX.
    /// Extracts service.name and service.version from resource attributes onto each row.
    /// </summary>
    public static class OtelFlattener
    {
        public static IEnumerable<Span> FlattenSpans(ExportTraceServiceRequest request)
        {
            foreach (var rs in request.ResourceSpans)
            {
                // A missing Resource makes the whole null-conditional chain null, so rows from
                // that resource carry null service name, version and resource attributes.
                var serviceName = rs.Resource?.Attributes.GetStringAttribute("service.name");
                var serviceVersion = rs.Resource?.Attributes.GetStringAttribute("service.version");
                var resourceAttributes = rs.Resource?.Attributes.ToAttributeDictionary();

                foreach (var ss in rs.ScopeSpans)
                {
                    // A missing Scope leaves ScopeName and ScopeVersion null on every row in this
                    // scope.
                    var scopeName = ss.Scope?.Name;
                    var scopeVersion = ss.Scope?.Version;

                    foreach (var s in ss.Spans)
                    {
                        // DurationMs uses integer division of the nanosecond difference, so
                        // sub-millisecond parts are dropped: a start of 1_000_000_000 and an end
                        // of 1_250_900_000 give 250_900_000 ns, which becomes 250 ms. StatusCode
                        // falls back to Unset when the span has no Status.
                        var span = new Span
                        {
                            ServiceName = serviceName,
                            ServiceVersion = serviceVersion,
                            ResourceAttributes = resourceAttributes,
                            ScopeName = scopeName,
                            ScopeVersion = scopeVersion,
                            TraceId = s.TraceId.ToHexString(),
                            SpanId = s.SpanId.ToHexString(),
                            ParentSpanId = s.ParentSpanId.ToHexString(),
                            SpanName = s.Name,
                            SpanKind = (int)s.Kind,
                            StartTime = s.StartTimeUnixNano.FromUnixNanos(),
                            EndTime = s.EndTimeUnixNano.FromUnixNanos(),
                            DurationMs = (long)(s.EndTimeUnixNano - s.StartTimeUnixNano) / 1_000_000,
                            StatusCode = (int)(s.Status?.Code ?? OtlpStatusCode.Unset),
                            StatusMessage = s.Status?.Message,
                            Attributes = s.Attributes.ToAttributeDictionary(),
                            Events = s.Events.Select(e => new SpanEvent
                            {
                                Name = e.Name,
                                Timestamp = e.TimeUnixNano.FromUnixNanos(),
                                Attributes = e.Attributes.ToAttributeDictionary(),
                            }).ToList(),
                            Links = s.Links.Select(l => new SpanLink
                            {
                                TraceId = l.TraceId.ToHexString(),
                                SpanId = l.SpanId.ToHexString(),
                                TraceState = l.TraceState,
                                Attributes = l.Attributes.ToAttributeDictionary(),
                            }).ToList(),
                        };
                        // Stage must be set after the initializer because GetStage reads the
                        // SpanKind and StatusCode already stored on the row.
                        span.Stage = span.GetStage();
                        yield return span;
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same resource, scope and record walk as FlattenSpans, but yields log rows
        /// and derives no stage.
        /// </summary>
        public static IEnumerable<Log> FlattenLogs(ExportLogsServiceRequest request)
        {
            foreach (var rl in request.ResourceLogs)
            {
                // As with spans, a null Resource yields null service fields and null resource
                // attributes on each log row.
                var serviceName = rl.Resource?.Attributes.GetStringAttribute("service.name");
                var serviceVersion = rl.Resource?.Attributes.GetStringAttribute("service.version");
                var resourceAttributes = rl.Resource?.Attributes.ToAttributeDictionary();

                foreach (var sl in rl.ScopeLogs)
                {
                    var scopeName = sl.Scope?.Name;
                    var scopeVersion = sl.Scope?.Version;

                    foreach (var l in sl.LogRecords)
                    {
                        // Body keeps only the AnyValue string field, so structured bodies are not
                        // carried into the row.
                        yield return new Log
                        {
                            ServiceName = serviceName,
                            ServiceVersion = serviceVersion,
                            ResourceAttributes = resourceAttributes,
                            ScopeName = scopeName,
                            ScopeVersion = scopeVersion,
                            TraceId = l.TraceId.ToHexString(),
                            SpanId = l.SpanId.ToHexString(),
                            Timestamp = l.TimeUnixNano.FromUnixNanos(),
                            ObservedTimestamp = l.ObservedTimeUnixNano.FromUnixNanos(),
                            SeverityNumber = (int)l.SeverityNumber,
                            SeverityText = l.SeverityText,
                            Body = l.Body?.StringValue,
                            Attributes = l.Attributes.ToAttributeDictionary(),
                        };
                    }
                }
            }
        }
    }
}
