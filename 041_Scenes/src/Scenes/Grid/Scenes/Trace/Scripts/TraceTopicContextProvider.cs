/*
 * Provides a fixed situational text explaining traces, spans, their properties and the trace block
 * colors, under the key "trace:purpose" with priority 10.
 */
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    public class TraceTopicContextProvider : SituationalContextProvider
    {
        public override string Key => "trace:purpose";
        public override int Priority => 10;

        /// <summary>
        /// Verbatim string; its color scheme repeats the one in TraceLocationContextProvider, so
        /// the two texts must be kept in step.
        /// </summary>
        protected override string GetContextContent() => @"## Understanding Distributed Traces

A trace represents a single request's journey through a distributed system. Each trace contains spans, which are individual operations like HTTP calls or database queries. The TraceId links all spans together, and ParentSpanId connects child spans to their parents, forming a tree structure.

Traces have properties like duration (total time from start to finish), span count, service count, and status (success, error, or timeout). The trace block colors indicate status: green for successful traces, red for errors (one or more spans failed), and yellow for slow traces that exceeded the duration threshold.

When users ask 'what am I seeing', explain that each trace block represents a request and clicking it enters the Diagnostics room to reveal the full span tree.";
    }
}
