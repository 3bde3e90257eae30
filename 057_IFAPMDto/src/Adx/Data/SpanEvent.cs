/*
 * Plain settable rows for the timed events and the links to other spans that a span row nests.
 */
using System;
using System.Collections.Generic;

namespace IF.APM.Dto.Adx.Data
{
    public class SpanEvent
    {
        public string Name { get; set; }
        public DateTime Timestamp { get; set; }
        public Dictionary<string, object> Attributes { get; set; }
    }

    public class SpanLink
    {
        public string TraceId { get; set; }
        public string SpanId { get; set; }
        public string TraceState { get; set; }
        public Dictionary<string, object> Attributes { get; set; }
    }
}
