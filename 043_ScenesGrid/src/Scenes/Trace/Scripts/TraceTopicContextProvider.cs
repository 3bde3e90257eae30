using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    /// <summary>AI context provider for Trace topic and conceptual knowledge.</summary>
    public class TraceTopicContextProvider : SituationalContextProvider
    {
        /// <summary>Unique identifier for this context provider.</summary>
        public override string Key => "trace:purpose";

        /// <summary>Display priority for this context (10 = medium on the Grid).</summary>
        public override int Priority => 10;

        /// <summary>Generates context content explaining distributed traces and their components.</summary>
        /// <returns>Formatted context content for AI understanding.</returns>
        protected override string GetContextContent()
        {
            // Keep the color meanings here in line with the Trace Feed location text, since both
            // may be given to the assistant together.
            return @"## Understanding Distributed Traces

A trace represents a single request's journey through a distributed system. Each trace contains spans, which are individual operations like HTTP calls or database queries. The TraceId links all spans together, and ParentSpanId connects child spans to their parents, forming a tree structure.

Traces have properties like duration (total time from start to finish), span count, service count, and status (in flight, processed, failed, or lost). The trace block colors indicate status: light blue for traces still in flight, green for processed traces, red for errors (one or more spans failed), and amber for traces lost before they finished.

When users ask 'what am I seeing', explain that each trace block represents a request and clicking it enters the Diagnostics room to reveal the full span tree.";
        }
    }
}
