/*
 * Provides the assistant with context for the Trace Feed location on the Grid: a key, priority 0,
 * a display name, the exclusive-location flag, a fixed prompt describing the trace blocks and a
 * reply style, and three menu options.
 */
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    public class TraceLocationContextProvider : EnvironmentalContextProvider
    {
        /// <summary>
        /// Identifier of this context; the topic provider uses the separate key "trace:purpose".
        /// </summary>
        public override string Key => "trace:room";
        public override int Priority => 0;
        public override string FriendlyName => "Trace Feed";
        public override bool IsExclusiveLocation => true;

        /// <summary>
        /// Verbatim string, so embedded double quotes are written doubled; the colors described
        /// here match the text in TraceTopicContextProvider and should change together with it.
        /// </summary>
        protected override string GetContextContent() => @"## Current Location: The Grid (Trace Feed)

When user asks ""where am I"" or ""what is this"": You are on the Grid near the Trace Feed, where trace blocks land representing distributed traces.

Each trace block represents a complete request journey across services, flowing in real-time from connected services. Blocks are colored by status: green for success, red for errors, and yellow for slow requests. You can walk among them to browse transactions, click any trace block to enter the Diagnostics room for detailed investigation, and filter by service, duration, or error status.

**Response style:** Answer conversationally in flowing sentences, not bullet lists. Keep explanations concise but natural.";

        /// <summary>
        /// Each call builds a new array; two options carry ParentKey "help" and one carries
        /// "quick".
        /// </summary>
        public override System.Collections.Generic.IReadOnlyList<MenuOptionDescriptor> GetMenuOptions() => new[]
        {
            new MenuOptionDescriptor { Label = "What are these blocks?", Key = "what-are-these-blocks", Utterance = "What are these trace blocks I'm looking at? Briefly describe the colors and shapes.", ParentKey = "help" },
            new MenuOptionDescriptor { Label = "How do I dig in?", Key = "how-do-i-dig-in", Utterance = "How do I investigate a specific trace? Walk me through clicking a block.", ParentKey = "help" },
            new MenuOptionDescriptor { Label = "Show me errors", Key = "show-me-errors", Utterance = "Are there any error traces I should look at right now?", ParentKey = "quick" },
        };
    }
}
