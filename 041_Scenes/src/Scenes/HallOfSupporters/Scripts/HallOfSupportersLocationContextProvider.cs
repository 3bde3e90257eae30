namespace Scenes.HallOfSupporters.Scripts
{
    using System.Collections.Generic;
    using IF.Unity.Assistant.Scripts;

    /// <summary>
    /// Provides environmental context that grounds the assistant with its current location in the Hall of Supporters.
    /// This provider is always included to assist with navigation and contextual awareness.
    /// </summary>
    public class HallOfSupportersLocationContextProvider : EnvironmentalContextProvider
    {
        /// <inheritdoc />
        public override string Key => "hall:room";

        /// <inheritdoc />
        public override int Priority => 0; // Runs first - always primary

        /// <inheritdoc />
        public override string FriendlyName => "Hall of Supporters";

        /// <inheritdoc />
        public override bool IsExclusiveLocation => true; // Only this location provider should be included for the Hall scene

        /// <inheritdoc />
        protected override string GetContextContent()
        {
            // The tool names in this text must match the Name values of the registered tools, or
            // the assistant is told to call tools that do not exist.
            return @"## Current Location: Hall of Supporters

When user asks ""where am I"" or ""what is this"": You are in the Hall of Supporters - a tribute space honoring project backers and contributors.

The Hall displays:
- Supporter artifacts and tributes on pedestals
- Names of backers who supported the project
- Special recognition for early supporters

Users can:
- Walk around and view supporter artifacts
- Interact with pedestals to learn about supporters
- Use GetHallSummary or GetHallHistory tools for supporter information";
        }

        /// <inheritdoc />
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            // ParentKey places each option under an existing menu group; Key is expected to be
            // unique among options.
            return new[]
            {
                new MenuOptionDescriptor
                {
                    // Label is what the user sees, while Utterance is the text sent to the
                    // assistant when the option is picked.
                    Label = "What is this hall?",
                    Key = "what-is-this-hall",
                    Utterance = "What is the Hall of Supporters? Tell me about its purpose.",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Show me supporters",
                    Key = "show-me-supporters",
                    Utterance = "Who are the supporters featured here? Use the hall summary.",
                    ParentKey = "quick"
                },
                new MenuOptionDescriptor
                {
                    Label = "Hall history",
                    Key = "hall-history",
                    Utterance = "What's the history of this hall? Use the hall history tool.",
                    ParentKey = "quick"
                }
            };
        }
    }
}
