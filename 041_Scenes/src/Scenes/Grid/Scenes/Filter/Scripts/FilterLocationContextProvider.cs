/*
 * Gives the assistant a description of the grid's filter area and three shortcut prompts to offer
 * there. Key, priority, display name and the exclusive-location flag identify and rank this
 * context against other providers.
 */
using System.Collections.Generic;
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class FilterLocationContextProvider : EnvironmentalContextProvider
    {
        public override string Key => "filter:room";

        public override int Priority => 0;

        public override string FriendlyName => "Filter Controls";

        public override bool IsExclusiveLocation => true;

        /// <summary>
        /// Returned as markdown with CRLF line breaks. Besides describing the area, it tells the
        /// assistant how to phrase its answers.
        /// </summary>
        protected override string GetContextContent() =>
            "## Current Location: The Grid (Filter Controls)\r\n\r\n" +
            "When user asks \"where am I\" or \"what is this\": You are on the Grid near the filter controls, " +
            "an area for configuring what telemetry is displayed.\r\n\r\n" +
            "The Filter Controls let you narrow down what you see: filter trace blocks by service, duration, or status (success/error/timeout), filter log blocks by level, source, or content text, and save or load filter presets for quick access to common views.\r\n\r\n" +
            "**Response style:** Answer conversationally in flowing sentences, not bullet lists. Keep explanations concise but natural.";

        /// <summary>
        /// A new array is built on each call. ParentKey groups the shortcuts, two under "help" and
        /// one under "quick"; Utterance is the question sent when the option is chosen.
        /// </summary>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions() => new[]
        {
            new MenuOptionDescriptor
            {
                Label = "What can I filter?",
                Key = "what-can-i-filter",
                Utterance = "What kinds of filters are available here for traces and logs?",
                ParentKey = "help"
            },
            new MenuOptionDescriptor
            {
                Label = "Save my filter",
                Key = "save-my-filter",
                Utterance = "How do I save the current filter as a preset?",
                ParentKey = "help"
            },
            new MenuOptionDescriptor
            {
                Label = "Filter to errors only",
                Key = "filter-to-errors-only",
                Utterance = "Help me set up a filter to show only error traces.",
                ParentKey = "quick"
            }
        };
    }
}
