/*
 * Supplies situational context for supporter artifacts under the key hall:artifact with priority
 * 10; the returned markdown lists the artifact types and points the assistant to the two hall
 * tools.
 */
namespace Scenes.HallOfSupporters.Scripts
{
    using IF.Unity.Assistant.Scripts;

    /// <summary>
    /// Provides context about supporter artifacts in the Hall.
    /// </summary>
    public class SupporterArtifactTopicContextProvider : SituationalContextProvider
    {
        /// <inheritdoc />
        public override string Key => "hall:artifact";

        /// <inheritdoc />
        public override int Priority => 10;

        /// <inheritdoc />
        protected override string GetContextContent()
        {
            // The tool names in this text are the same strings that the two hall tools return from
            // Name.
            return @"## Supporter Artifacts

Each artifact in the Hall represents a project supporter:

**Available Tools:**
- **GetHallSummary** - Get an overview of all supporters
- **GetHallHistory** - Get the history and timeline of support

**Artifact Types:**
- Pedestals with supporter names
- Custom artifacts for special tier backers
- Commemorative items for early supporters

When users ask about supporters, use the appropriate tools to provide accurate information.";
        }
    }
}
