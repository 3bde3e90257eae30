/*
 * Describes the Grid core's portal room to the assistant. It supplies a fixed key, display name
 * and exclusive location status, a static markdown list of the three portal destinations with a
 * note on how the Diagnostics room is reached, and five preset help prompts.
 */
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Scripts
{
    /// <summary>
    /// Location context for when the user is in the Portal Hub room.
    /// This is the Grid core area with portals to specialized rooms.
    /// </summary>
    public class PortalHubLocationContextProvider : EnvironmentalContextProvider
    {
        /// <summary>
        /// Shares the grid: key prefix with the other Grid providers but names its own room.
        /// </summary>
        public override string Key => "grid:portal-room";
        public override int Priority => 10; // Higher than GridLocationContextProvider — takes over the Grid context when in this room
        public override string FriendlyName => "Portal Room";

        public override bool IsExclusiveLocation => true;

        protected override string GetContextContent()
        {
            // The verbatim string keeps its line breaks, so the portal list reaches the assistant
            // as markdown bullets, and the doubled quotes become single quote characters.
            return
@"## Current Location: Portal Room (Grid Core)

When user asks ""where am I"" or ""what is this"": You are near the Portal Room in the Grid core.

Available portals:
- **Research room** - Experimental exploration, sandbox mode for trying new features
- **Security room** - Security-focused telemetry, threat detection and analysis
- **Zen room** - Relaxation mode, minimal distractions, calm environment

The Diagnostics room is accessed by clicking on trace blocks in the Grid.";
        }

        /// <summary>
        /// Returns a new five-item array on each call, all grouped under the help parent key with
        /// distinct Key values.
        /// </summary>
        public override System.Collections.Generic.IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            return new[]
            {
                new MenuOptionDescriptor
                {
                    // One option per portal room plus a where-can-I-go overview; the Diagnostics
                    // option's utterance asks for directions because the content above gives no
                    // portal for that room.
                    Label = "Where can I go?",
                    Key = "where-can-i-go",
                    Utterance = "What rooms can I access from here and what's each one for?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Tell me about Research",
                    Key = "tell-me-about-research",
                    Utterance = "Tell me about the Research room. What do people do there?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Tell me about Security",
                    Key = "tell-me-about-security",
                    Utterance = "Tell me about the Security room.",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Tell me about Zen",
                    Key = "tell-me-about-zen",
                    Utterance = "Tell me about the Zen room.",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Tell me about Diagnostics",
                    Key = "tell-me-about-diagnostics",
                    Utterance = "Tell me about the Diagnostics room. There's no portal to it from here — explain how I get there. If I'm currently looking at a specific trace, explain what I'd see when I dive in.",
                    ParentKey = "help"
                }
            };
        }
    }
}
