/*
 * Supplies the assistant with context for the service map. It gives a fixed key, priority 0, an
 * exclusive-location flag and a display name. It also returns a markdown briefing on what the map
 * shows and how to answer, and three ready-made menu prompts.
 */
using IF.Unity.Assistant.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ServiceGraphLocationContextProvider : EnvironmentalContextProvider
    {
        /// <inheritdoc />
        public override string Key => "process:room";

        /// <inheritdoc />
        public override int Priority => 0;

        /// <inheritdoc />
        public override string FriendlyName => "Service Map";

        /// <inheritdoc />
        public override bool IsExclusiveLocation => true;

        /// <inheritdoc />
        protected override string GetContextContent()
        {
            // A verbatim string, so doubled quotes become literal quotes and the line breaks are
            // kept. The same text comes back on every call.
            return @"## Current Location: Service Map

When user asks ""where am I"" or ""what is this"": You are in the Service Map, the service topology visualization located below the Core. It shows how distributed services communicate. You'll see three types of facilities: process facilities (your application services like APIs and workers), dependency facilities (external dependencies like databases, queues, and third-party APIs), and publishers/consumers (message-based communication endpoints).

The connecting lines tell a story: arrows show call direction from caller to callee, line thickness indicates call volume, and color reflects health (green means healthy, red indicates errors). Animated photons flowing between facilities represent live requests. Upstream services call downstream ones, and any service can be both a caller and callee. Circular dependencies appear as loops in the graph.

Users can navigate between service facilities, click on any facility to see its details, follow photon flows to understand request paths, and identify bottlenecks or failing services by watching for congestion or red indicators.

**Response style:** Answer conversationally in flowing sentences, not bullet lists. Keep explanations concise but natural.";
        }

        /// <inheritdoc />
        public override System.Collections.Generic.IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            // A new array is built on each call, so changes to one result never reach later calls.
            return new[]
            {
                new MenuOptionDescriptor
                {
                    // ParentKey puts the first two options under "help" and the last one under
                    // "quick". Each Key is distinct within this list.
                    Label = "Read the map for me",
                    Key = "read-the-map",
                    Utterance = "Walk me through what I'm seeing. What's a process facility vs a dependency?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Trace a request",
                    Key = "trace-a-request",
                    Utterance = "How do I follow a photon flow to understand a specific request path?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Who's struggling?",
                    Key = "whos-struggling",
                    Utterance = "Are any services showing health problems or unusual call volume?",
                    ParentKey = "quick"
                }
            };
        }
    }
}
