/*
 * Gives the assistant fixed context for when the user stands at the grid's log feed. It sets an
 * identifying key, a priority of 0, a display name, and an exclusive-location flag. It supplies a
 * markdown prompt describing the place and how to reply, plus three canned menu options.
 */
using System.Collections.Generic;
using IF.Unity.Assistant.Scripts;
using Scenes.Grid.Scenes.Filter.Scripts;

namespace Scenes.Grid.Scenes.Log.Scripts
{
    public class LogLocationContextProvider : EnvironmentalContextProvider
    {
        public override string Key => "log:room";
        public override int Priority => 0;
        public override string FriendlyName => "Log Feed";
        public override bool IsExclusiveLocation => true;

        /// <summary>
        /// A verbatim string, so each doubled quote stands for one literal quote in the prompt.
        /// </summary>
        protected override string GetContextContent() => @"## Current Location: The Grid (Log Feed)

When user asks ""where am I"" or ""what is this"": You are on the Grid near the Log Feed, where log blocks land representing application logs.

Log blocks are organized by severity level and color-coded: gray for Debug, blue for Info, amber for Warning, and red for Error and Critical. They flow in real-time from connected services. You can walk among them to browse entries, click any log block to see its full content, use filters to show or hide specific levels, and search for specific messages.

**Response style:** Answer conversationally in flowing sentences, not bullet lists. Keep explanations concise but natural.";

        /// <summary>
        /// A new array is built on each call. The two help entries explain log blocks and
        /// filtering, and the quick entry asks for recent error or critical entries. The ParentKey
        /// values "help" and "quick" group them.
        /// </summary>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions() => new[]
        {
            new MenuOptionDescriptor { Label = "What's a log block?", Key = "what-is-a-log-block", Utterance = "What are these log blocks? Tell me about the severity colors.", ParentKey = "help" },
            new MenuOptionDescriptor { Label = "How do I filter?", Key = "how-do-i-filter", Utterance = "How do I filter logs by level or search for a specific message?", ParentKey = "help" },
            new MenuOptionDescriptor { Label = "Show recent errors", Key = "show-recent-errors", Utterance = "Show me recent error or critical log entries.", ParentKey = "quick" }
        };
    }
}
