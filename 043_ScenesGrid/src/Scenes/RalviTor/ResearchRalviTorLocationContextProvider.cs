/*
 * Describes the Research room to the assistant. GetContextContent returns a fixed Markdown brief
 * listing the workspace tasks the room supports and the agents of the problem-solving skill.
 * GetMenuOptions returns eight fixed prompts that ask for those same tasks. Both members return
 * constants, so there is no state and no call order to respect.
 */
using IF.Unity.Assistant.Scripts;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.RalviTor
{
    /// <summary>
    /// Provides context about the Research Room location.
    /// </summary>
    public class ResearchRalviTorLocationContextProvider : EnvironmentalContextProvider
    {
        /// <summary>
        /// Unique key for this provider; the other rooms use the same "-ralvitor" suffix pattern.
        /// </summary>
        public override string Key => "research-ralvitor";
        /// <summary>
        /// Same Priority and exclusivity as the other room providers; only Key, FriendlyName and
        /// the strings differ.
        /// </summary>
        public override int Priority => 0;
        public override string FriendlyName => "Research Room";
        public override bool IsExclusiveLocation => true;

        /// <summary>
        /// The brief asks for conversational answers with file:line citations. Several menu
        /// utterances repeat the citation request, so a change of style has to be made in both
        /// places.
        /// </summary>
        protected override string GetContextContent()
        {
            // Each capability bullet here has a matching "deep" menu entry: draft, compare,
            // research, find ADRs and audit. Adding or dropping a capability means editing the
            // menu too.
            return @"## Current Location: Research Room

When user asks ""where am I"" or ""what is this"": You are in the Research room, a collaborative space for design work, topic research, and creating Architecture Decision Records (ADRs).

This room is where we explore ideas together. With the user's workspace I can:
- Help draft ADRs grounded in actual codebase context, with file:line citations
- Compare approaches by surveying how similar patterns are used in the workspace today
- Research topics across the workspace's docs and code
- Find and summarize related ADRs the workspace already has, so we don't reinvent decisions
- Audit how a pattern is used across the workspace before changing it

For deeper investigations I can use the problem-solving skill (researcher, analyst, architect, synthesizer agents).

**Response style:** Answer conversationally in flowing sentences, not bullet lists. Cite file:line when referencing the workspace.";
        }

        /// <summary>
        /// Returns a new array on each call with eight entries, three under "help" and five under
        /// "deep". Unlike Diagnostics and Security, there is no "quick" group.
        /// </summary>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            return new[]
            {
                new MenuOptionDescriptor
                {
                    // Keys are short kebab-case ids and do not always follow the full Label, as
                    // "no-workspace" shows. The keys "what-is-this-room" and
                    // "show-me-how-to-start" are also used by the Security provider.
                    Label = "What is this room?",
                    Key = "what-is-this-room",
                    Utterance = "What is the Research room and what can I do here with my workspace?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Show me how to start",
                    Key = "show-me-how-to-start",
                    Utterance = "Walk me through starting a research session. What do I do first?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "What if I don't have a workspace?",
                    Key = "no-workspace",
                    Utterance = "What can I do in this room if I haven't set up a workspace yet?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "Help me draft an ADR",
                    Key = "draft-an-adr",
                    Utterance = "Help me start drafting an ADR for my current workspace. Gather context from the codebase first, then ask me what decision I'm making. Use the problem-solving skill's architect agent.",
                    ParentKey = "deep"
                },
                new MenuOptionDescriptor
                {
                    Label = "Compare approaches",
                    Key = "compare-approaches",
                    Utterance = "I want to compare two approaches for a problem in my workspace. Help me structure the trade-off analysis with citations from the code. Use the problem-solving skill's analyst agent.",
                    ParentKey = "deep"
                },
                new MenuOptionDescriptor
                {
                    Label = "Research a topic",
                    Key = "research-a-topic",
                    Utterance = "Help me research a topic. You can pull from my workspace's docs and code, plus external sources if needed. Use the problem-solving skill's researcher agent.",
                    ParentKey = "deep"
                },
                new MenuOptionDescriptor
                {
                    Label = "Find related ADRs",
                    Key = "find-related-adrs",
                    Utterance = "Search my workspace for any existing ADRs related to what I'm thinking about. Surface what they decided and why. Ask me what I'm thinking about if I haven't told you.",
                    ParentKey = "deep"
                },
                new MenuOptionDescriptor
                {
                    Label = "Audit a pattern",
                    Key = "audit-a-pattern",
                    Utterance = "I want to audit how a pattern is used across my workspace. Pick a target with me and survey the usages with file:line citations.",
                    ParentKey = "deep"
                }
            };
        }
    }
}
