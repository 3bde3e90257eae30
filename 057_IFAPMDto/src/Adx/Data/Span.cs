/*
 * A flat row for one span with no logic of its own; its events and links are nested lists of
 * SpanEvent and SpanLink rows, and all values are set by whoever builds it.
 */
using System;
using System.Collections.Generic;
using IF.APM.Dto.Abstractions;

namespace IF.APM.Dto.Adx.Data
{
    /// <summary>One span flattened into a row; kind and status carry the OTLP numbering.</summary>
    public class Span
    {
        public string ServiceName { get; set; }
        public string ServiceVersion { get; set; }
        public Dictionary<string, object> ResourceAttributes { get; set; }
        public string ScopeName { get; set; }
        public string ScopeVersion { get; set; }
        public string TraceId { get; set; }
        public string SpanId { get; set; }
        public string ParentSpanId { get; set; }
        public string SpanName { get; set; }
        public int SpanKind { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// DurationMs is stored beside StartTime and EndTime, not computed from them, so a writer
        /// keeps the three consistent itself.
        /// </summary>
        public long DurationMs { get; set; }
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public Dictionary<string, object> Attributes { get; set; }
        public List<SpanEvent> Events { get; set; }
        public List<SpanLink> Links { get; set; }
        /// <summary>
        /// Several OperationStage names share one value, so only the value is kept, not which alias
        /// a writer used.
        /// </summary>
        public OperationStage Stage { get; set; }
        public string PartitionKey { get; set; }
    }
}
