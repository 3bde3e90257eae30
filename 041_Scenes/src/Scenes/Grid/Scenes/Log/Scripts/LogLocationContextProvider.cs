/*
 * Describes the Log Feed location to the assistant. It provides a fixed markdown prompt saying
 * where the user is and how to answer. It also provides three menu entries, each pairing a label
 * and key with an utterance and a parent key.
 */
using System.Collections.Generic;
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Log.Scripts
{
    public class LogLocationContextProvider : EnvironmentalContextProvider
    {
        public override string Key => "log:room";
        public override int Priority => 0;
        public override string FriendlyName => "Log Feed";
        public override bool IsExclusiveLocation => true;

        protected override string GetContextContent()
        {
            // In this verbatim literal, doubled quotes produce one quote character, and the line
            // breaks and blank lines are returned exactly as written.
            return @"## Current Location: The Grid (Log Feed)

When user asks ""where am I"" or ""what is this"": You are on the Grid near the Log Feed, where log blocks land representing application logs.

Log blocks are organized by severity level and color-coded: gray for Debug, blue for Info, yellow for Warning, red for Error, and purple for Critical. They flow in real-time from connected services. You can walk among them to browse entries, click any log block to see its full content, use filters to show or hide specific levels, and search for specific messages.

**Response style:** Answer conversationally in flowing sentences, not bullet lists. Keep explanations concise but natural.";
        }

        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            // A new array is built on each call, so callers get fresh descriptor objects every
            // time.
            return new[]
            {
                new MenuOptionDescriptor
                {
                    // ParentKey puts the first two entries under "help" and the last under
                    // "quick".
                    Label = "What's a log block?",
                    Key = "what-is-a-log-block",
                    Utterance = "What are these log blocks? Tell me about the severity colors.",
                    ParentKey = "help",
                },
                new MenuOptionDescriptor
                {
                    Label = "How do I filter?",
                    Key = "how-do-i-filter",
                    Utterance = "How do I filter logs by level or search for a specific message?",
                    ParentKey = "help",
                },
                new MenuOptionDescriptor
                {
                    Label = "Show recent errors",
                    Key = "show-recent-errors",
                    Utterance = "Show me recent error or critical log entries.",
                    ParentKey = "quick",
                },
            };
        }
    }
}
