/*
 * A plain row with settable properties and no behaviour; until a writer fills it, text and
 * dictionaries are null, numbers zero and times DateTime's default.
 */
using System;
using System.Collections.Generic;

namespace IF.APM.Dto.Adx.Data
{
    /// <summary>One log record flattened into a row; severity carries the OTLP numbering.</summary>
    public class Log
    {
        public string ServiceName { get; set; }
        public string ServiceVersion { get; set; }
        /// <summary>
        /// Describes the resource that produced the record, kept apart from the record's own
        /// Attributes below.
        /// </summary>
        public Dictionary<string, object> ResourceAttributes { get; set; }
        public string ScopeName { get; set; }
        public string ScopeVersion { get; set; }
        public string TraceId { get; set; }
        public string SpanId { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime ObservedTimestamp { get; set; }
        /// <summary>
        /// SeverityNumber and SeverityText are set independently; nothing here derives one from the
        /// other.
        /// </summary>
        public int SeverityNumber { get; set; }
        public string SeverityText { get; set; }
        public string Body { get; set; }
        public Dictionary<string, object> Attributes { get; set; }
    }
}
