using System.Collections.Generic;
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    /// <summary>AI context provider for the Trace Feed location in the Grid.</summary>
    public class TraceLocationContextProvider : EnvironmentalContextProvider
    {
        /// <summary>Unique identifier for this context provider.</summary>
        public override string Key => "trace:room";

        /// <summary>Display priority for this context (0 = lowest priority).</summary>
        public override int Priority => 0;

        /// <summary>Human-readable name for this context.</summary>
        public override string FriendlyName => "Trace Feed";

        /// <summary>Indicates this context represents an exclusive physical location.</summary>
        public override bool IsExclusiveLocation => true;

        /// <summary>Generates context content describing the Trace Feed location and its purpose.</summary>
        /// <returns>Formatted context content for AI understanding.</returns>
        protected override string GetContextContent()
        {
            // This text is handed to the assistant as-is. It describes colors and filter options
            // in words only, so any change to how blocks look or how filtering works needs
            // matching edits here.
            return @"## Current Location: The Grid (Trace Feed)

When user asks ""where am I"" or ""what is this"": You are on the Grid near the Trace Feed, where trace blocks land representing distributed traces.

Each trace block represents a complete request journey across services, flowing in real-time from connected services. Blocks are colored by status: light blue while the request is still in flight, green once it is processed, red when a span failed, and amber when it was lost before it finished. You can walk among them to browse transactions, click any trace block to enter the Diagnostics room for detailed investigation, and filter by service, duration, or error status.

**Response style:** Answer conversationally in flowing sentences, not bullet lists. Keep explanations concise but natural.";
        }

        /// <summary>
        /// Returns Trace Feed-specific menu options for the Help and Quick Actions menus.
        /// </summary>
        /// <returns>Read-only list of menu option descriptors.</returns>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            // Each Key must be unique. ParentKey chooses the menu, either "help" or "quick", where
            // the entry appears.
            return new[]
            {
                new MenuOptionDescriptor
                {
                    Label = "What are these blocks?",
                    Key = "what-are-these-blocks",
                    Utterance = "What are these trace blocks I'm looking at? Briefly describe the colors and shapes.",
                    ParentKey = "help",
                },
                new MenuOptionDescriptor
                {
                    Label = "How do I dig in?",
                    Key = "how-do-i-dig-in",
                    Utterance = "How do I investigate a specific trace? Walk me through clicking a block.",
                    ParentKey = "help",
                },
                new MenuOptionDescriptor
                {
                    Label = "Show me errors",
                    Key = "show-me-errors",
                    Utterance = "Are there any error traces I should look at right now?",
                    ParentKey = "quick",
                },
            };
        }
    }
}
