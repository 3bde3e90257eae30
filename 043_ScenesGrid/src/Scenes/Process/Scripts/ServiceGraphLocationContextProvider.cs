/*
 * Describes the Service Map location through fixed values: a key, a display name, a priority and
 * an exclusive-location flag. It also supplies a Markdown text that explains the map and sets the
 * reply style, plus three preset questions. None of the members reads any state, so every call
 * gives the same content. GetMenuOptions builds a new array each time.
 */
using System.Collections.Generic;
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ServiceGraphLocationContextProvider : EnvironmentalContextProvider
    {
        /// <summary>
        /// The key is a constant string, so every instance of this provider reports the same key.
        /// </summary>
        public override string Key => "process:room";

        public override int Priority => 0;

        public override string FriendlyName => "Service Map";

        public override bool IsExclusiveLocation => true;

        /// <summary>
        /// The text is a heading, three paragraphs about facilities, lines and navigation, and a
        /// style instruction. Lines are joined with CRLF breaks, and blank lines separate the
        /// parts.
        /// </summary>
        protected override string GetContextContent() =>
            "## Current Location: Service Map\r\n" +
            "\r\n" +
            "When user asks \"where am I\" or \"what is this\": You are in the Service Map, the service topology visualization located below the Core. It shows how distributed services communicate. You'll see three types of facilities: process facilities (your application services like APIs and workers), dependency facilities (external dependencies like databases, queues, and third-party APIs), and publishers/consumers (message-based communication endpoints).\r\n" +
            "\r\n" +
            "The connecting lines tell a story: arrows show call direction from caller to callee, line thickness indicates call volume, and color reflects health (green means healthy, red indicates errors). Animated photons flowing between facilities represent live requests. Upstream services call downstream ones, and any service can be both a caller and callee. Circular dependencies appear as loops in the graph.\r\n" +
            "\r\n" +
            "Users can navigate between service facilities, click on any facility to see its details, follow photon flows to understand request paths, and identify bottlenecks or failing services by watching for congestion or red indicators.\r\n" +
            "\r\n" +
            "**Response style:** Answer conversationally in flowing sentences, not bullet lists. Keep explanations concise but natural.";


        /// <summary>
        /// Two options hang under the "help" parent key and one under "quick". Each key is
        /// distinct, so the options can be told apart by key.
        /// </summary>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions() =>
            new[]
            {
                new MenuOptionDescriptor
                {
                    // Label is the short text for the option, and Utterance is the fuller question
                    // that goes with it.
                    Label = "Read the map for me",
                    Key = "read-the-map",
                    Utterance = "Walk me through what I'm seeing. What's a process facility vs a dependency?",
                    ParentKey = "help",
                },
                new MenuOptionDescriptor
                {
                    Label = "Trace a request",
                    Key = "trace-a-request",
                    Utterance = "How do I follow a photon flow to understand a specific request path?",
                    ParentKey = "help",
                },
                new MenuOptionDescriptor
                {
                    Label = "Who's struggling?",
                    Key = "whos-struggling",
                    Utterance = "Are any services showing health problems or unusual call volume?",
                    ParentKey = "quick",
                },
            };
    }
}
