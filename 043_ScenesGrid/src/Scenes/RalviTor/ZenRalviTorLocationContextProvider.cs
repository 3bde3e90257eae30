/*
 * Describes the Zen room to the assistant with a short fixed brief and two help prompts; both
 * members return constants.
 */
using IF.Unity.Assistant.Scripts;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.RalviTor
{
    /// <summary>
    /// Provides context about the Zen Room location.
    /// </summary>
    public class ZenRalviTorLocationContextProvider : EnvironmentalContextProvider
    {
        /// <summary>
        /// Same Priority and exclusive-location settings as the other room providers.
        /// </summary>
        public override string Key => "zen-ralvitor";
        public override int Priority => 0;
        public override string FriendlyName => "Zen Room";
        public override bool IsExclusiveLocation => true;

        protected override string GetContextContent()
        {
            // The brief says there is no telemetry here and points the user back to the Grid
            // through the portal, which the "take-me-back" prompt relies on.
            return @"## Current Location: Zen Room

When user asks ""where am I"" or ""what is this"": You are in the Zen room, a peaceful space designed for relaxation away from the complexity of system monitoring.

This room offers a calm environment where you can take a break from investigation. There's no telemetry data here by design. When you're ready to return to work, head back through the portal to the Grid.

**Response style:** Answer conversationally in flowing sentences, not bullet lists. Keep explanations concise but natural.";
        }

        /// <summary>
        /// Only two entries, both under "help"; this room has no "quick" or "deep" prompts.
        /// </summary>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            return new[]
            {
                new MenuOptionDescriptor
                {
                    Label = "Why am I here?",
                    Key = "why-am-i-here",
                    Utterance = "What is the Zen room for?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Take me back",
                    Key = "take-me-back",
                    Utterance = "How do I get back to the Grid?",
                    ParentKey = "help"
                }
            };
        }
    }
}
