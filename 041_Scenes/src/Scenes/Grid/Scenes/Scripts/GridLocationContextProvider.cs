/*
 * Describes the Grid core to the assistant as a location context. It supplies a fixed key,
 * priority 0, a display name, exclusive location status, a static markdown description and three
 * preset menu prompts.
 */
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Scripts
{
    /// <summary>
    /// Location context for the Grid scene — the main 3D distributed-system visualization
    /// with falling trace and log blocks, the service map, and a core area with portals
    /// to specialized rooms.
    /// </summary>
    public class GridLocationContextProvider : EnvironmentalContextProvider
    {
        public override string Key => "grid:room";
        /// <summary>
        /// This is the lower of the two location priorities here; PortalHubLocationContextProvider
        /// uses 10.
        /// </summary>
        public override int Priority => 0;
        public override string FriendlyName => "The Grid";

        public override bool IsExclusiveLocation => true;

        protected override string GetContextContent()
        {
            return
@"## Current Location: The Grid (Core)

When user asks ""where am I"" or ""what is this"": You are in the Grid, the main 3D environment for observing distributed system telemetry.

The Grid shows trace blocks falling from above (representing distributed traces), log blocks (representing application logs), service facilities in the Service Map below, and a core area with portals to specialized rooms like Research, Security, and Zen. Users can click on any trace block to enter the Diagnostics room for detailed investigation.

**Response style:** Answer conversationally in flowing sentences, not bullet lists. Keep explanations concise but natural.";
        }

        /// <summary>
        /// Builds a new three-item array on each call, with the first two options under the help
        /// parent key and the third under quick.
        /// </summary>
        public override System.Collections.Generic.IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            return new[]
            {
                new MenuOptionDescriptor
                {
                    // Key values are distinct within this list, and ParentKey places each option
                    // in its group.
                    Label = "What is this place?",
                    Key = "what-is-this-place",
                    Utterance = "What is the Grid? Briefly describe what I'm looking at.",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "What can I do here?",
                    Key = "what-can-i-do",
                    Utterance = "What can I do in the Grid? Tell me about the main interactions and areas.",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Show me an example trace",
                    Key = "example-trace",
                    Utterance = "Show me an example of a recent trace I should look at.",
                    ParentKey = "quick"
                }
            };
        }
    }
}
