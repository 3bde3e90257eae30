/*
 * Describes the Security room to the assistant. GetContextContent returns a fixed Markdown brief
 * split into codebase security work and runtime security telemetry, and tells the assistant to
 * ground its analysis in the user's workspace code and docs. GetMenuOptions returns eight fixed
 * prompts that ask for the codebase tasks. Both members return constants, so the provider keeps no
 * state.
 */
using IF.Unity.Assistant.Scripts;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.RalviTor
{
    /// <summary>
    /// Provides context about the Security Room location.
    /// Security analysis of the user's codebase and (in the future) runtime telemetry.
    /// </summary>
    public class SecurityRalviTorLocationContextProvider : EnvironmentalContextProvider
    {
        /// <summary>
        /// Unique key for this provider, following the same "-ralvitor" naming as the other rooms.
        /// </summary>
        public override string Key => "security-ralvitor";
        /// <summary>
        /// Same Priority and exclusive-location values as the other room providers.
        /// </summary>
        public override int Priority => 0;
        public override string FriendlyName => "Security Room";
        public override bool IsExclusiveLocation => true;

        /// <summary>
        /// The brief's two headed sections matter to the menu. The "code-vs-runtime" utterance
        /// quotes that split back to the assistant, so rewording the sections can leave that prompt
        /// pointing at text that no longer exists.
        /// </summary>
        protected override string GetContextContent()
        {
            // Each codebase bullet is matched by a menu entry: security debt, dependencies, threat
            // modelling with the red-team skill, and auth review.
            return @"## Current Location: Security Room

When user asks ""where am I"" or ""what is this"": You are in the Security room, focused on security analysis of code and (when available) runtime telemetry.

In this room I can help you with two kinds of security work:

**Codebase security (available now via workspace):**
- Threat-model specific endpoints, surfaces, or flows in your committed code
- Find security debt — TODO comments about security, hardcoded secrets, missing auth checks
- Audit dependencies for known vulnerabilities and outdated versions
- Review authentication and authorization logic for gaps
- Use the red-team skill methodology against your application's threat surface

**Runtime security telemetry (planned):**
- Authentication events, authorization failures, suspicious access patterns
- Anomaly detection across user behavior

The runtime feed is not wired yet — for now, the analysis is grounded in the user's workspace code and docs.

**Response style:** Answer conversationally. Cite specific files and lines when reviewing code.";
        }

        /// <summary>
        /// Builds a new array on each call with eight entries: three under "help", two under
        /// "quick" and three under "deep". The "what-is-this-room" and "show-me-how-to-start" keys
        /// repeat those of the Research provider, though the utterances differ.
        /// </summary>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            return new[]
            {
                new MenuOptionDescriptor
                {
                    // "plan-a-security-review" is the only entry here that asks for findings to be
                    // persisted. It names an agent, eng-team eng-security, that the brief itself
                    // does not mention.
                    Label = "What is this room?",
                    Key = "what-is-this-room",
                    Utterance = "What is the Security room and what kinds of security work can I do here with my workspace?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Code vs runtime?",
                    Key = "code-vs-runtime",
                    Utterance = "You said this room does codebase security now and runtime telemetry later. What's the difference and which should I focus on?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Show me how to start",
                    Key = "show-me-how-to-start",
                    Utterance = "Walk me through starting a security review. What do I do first?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Find security debt",
                    Key = "find-security-debt",
                    Utterance = "Scan my workspace for security debt — TODO comments about security, hardcoded secrets, missing auth checks. List what you find with file:line citations.",
                    ParentKey = "quick"
                },
                new MenuOptionDescriptor
                {
                    Label = "Check dependencies",
                    Key = "check-dependencies",
                    Utterance = "Check my workspace's dependencies for known vulnerabilities and outdated versions.",
                    ParentKey = "quick"
                },
                new MenuOptionDescriptor
                {
                    Label = "Threat-model my code",
                    Key = "threat-model-my-code",
                    Utterance = "Help me threat-model a specific endpoint or surface from my workspace. Use the red-team skill methodology. Ask me which surface to start with.",
                    ParentKey = "deep"
                },
                new MenuOptionDescriptor
                {
                    Label = "Audit my auth",
                    Key = "audit-my-auth",
                    Utterance = "Audit the authentication and authorization logic in my workspace. Look for gaps, missing checks, and inconsistencies. Cite file:line for each finding.",
                    ParentKey = "deep"
                },
                new MenuOptionDescriptor
                {
                    Label = "Plan a security review",
                    Key = "plan-a-security-review",
                    Utterance = "Plan a structured security review of my workspace using the eng-team eng-security agent. Persist the findings as an artifact and tell me where to find it.",
                    ParentKey = "deep"
                }
            };
        }
    }
}
