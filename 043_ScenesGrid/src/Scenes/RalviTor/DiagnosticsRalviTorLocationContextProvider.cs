/*
 * Describes the Diagnostics room to the assistant through a fixed Markdown brief and a fixed menu
 * of ten prompts. GetContextContent returns the brief, which names the room's waterfall, logs and
 * GenAI cost screen, and steers stack-trace and cost questions to specific tools and payload
 * sections. GetMenuOptions returns the prompts, each filed under a "help", "quick" or "deep"
 * ParentKey. Both members return constants, so the provider holds no state and the order of calls
 * does not matter.
 */
using IF.Unity.Assistant.Scripts;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.RalviTor
{
    /// <summary>
    /// Provides context about the Diagnostics Room location.
    /// </summary>
    public class DiagnosticsRalviTorLocationContextProvider : EnvironmentalContextProvider
    {
        /// <summary>
        /// Unique key, following the same "-ralvitor" naming as the other rooms.
        /// </summary>
        public override string Key => "diagnostics-ralvitor";
        /// <summary>
        /// Priority 0 and IsExclusiveLocation true match the Research, Security and Zen providers,
        /// so changing either value here makes this room the only one that differs.
        /// </summary>
        public override int Priority => 0;
        /// <summary>
        /// Unlike the other rooms, this friendly name has no " Room" suffix.
        /// </summary>
        public override string FriendlyName => "Diagnostics";
        public override bool IsExclusiveLocation => true;

        /// <summary>
        /// The brief is returned exactly as written. In this @-string each doubled quote prints as
        /// a single quote mark, so the assistant sees "where am I".
        /// </summary>
        protected override string GetContextContent()
        {
            // The tool names and the "GenAI Cost section" are plain text here and again in the
            // llm-cost utterance, so the compiler will not catch a rename. Keep both strings in
            // step.
            return @"## Current Location: Diagnostics Room

When user asks ""where am I"" or ""what is this"": You are inside the Diagnostics room - an immersive 3D environment for trace investigation.

This room displays:
- Spans in a waterfall layout showing service interactions over time
- Logs stacked chronologically
- A GenAI Cost summary screen showing total LLM spend for the current trace, broken down by model

Keep responses brief. If user asks for stack traces, use GetSpanDetails or GetTraceStackTraces tools. If user asks about LLM cost, use the GenAI Cost section in the trace context payload.";
        }

        /// <summary>
        /// A fresh array is built on every call and returned as IReadOnlyList. The ten entries
        /// split into three under "help", four under "quick" and three under "deep", and every Key
        /// is distinct within the list.
        /// </summary>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
        {
            return new[]
            {
                new MenuOptionDescriptor
                {
                    // Label is the short caption, Key a kebab-case form of it, and Utterance the
                    // full request. The Utterance can carry instructions the Label leaves out,
                    // such as which skill or agent to use or where to persist a report.
                    Label = "What am I looking at?",
                    Key = "what-am-i-looking-at",
                    Utterance = "What is the Diagnostics room? Briefly describe the waterfall, the spans, the logs, and the cost screen.",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "How do I read this?",
                    Key = "how-do-i-read-this",
                    Utterance = "How do I read this waterfall? What do the colors and shapes of the spans mean?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "How do I get out?",
                    Key = "how-do-i-get-out",
                    Utterance = "How do I leave the Diagnostics room?",
                    ParentKey = "help"
                },
                new MenuOptionDescriptor
                {
                    Label = "What's happening here?",
                    Key = "whats-happening-here",
                    Utterance = "What happened in this trace? Give me the headline cause in one or two sentences.",
                    ParentKey = "quick"
                },
                new MenuOptionDescriptor
                {
                    Label = "Find the slow span",
                    Key = "find-the-slow-span",
                    Utterance = "Which span in this trace took the longest, and why?",
                    ParentKey = "quick"
                },
                new MenuOptionDescriptor
                {
                    Label = "Show errors here",
                    Key = "show-errors-here",
                    Utterance = "Are there any errors or failures in this trace? Show stack traces if any.",
                    ParentKey = "quick"
                },
                new MenuOptionDescriptor
                {
                    Label = "LLM cost",
                    Key = "llm-cost",
                    Utterance = "What's the LLM cost for this trace? Use the GenAI Cost section in the context payload.",
                    ParentKey = "quick"
                },
                new MenuOptionDescriptor
                {
                    Label = "Investigate with me",
                    Key = "investigate-with-me",
                    Utterance = "Let's investigate this trace together. Propose a root cause hypothesis, then I'll challenge it. Use the problem-solving skill's investigator agent. Stay in conversation — don't persist anything yet.",
                    ParentKey = "deep"
                },
                new MenuOptionDescriptor
                {
                    Label = "Run full RCA report",
                    Key = "run-full-rca-report",
                    Utterance = "Run a full RCA on this trace and stress-test the conclusion with the adversary skill. Persist the report under .context/current/investigations/ and tell me where to find it.",
                    ParentKey = "deep"
                },
                new MenuOptionDescriptor
                {
                    Label = "Audit my LLM spend",
                    Key = "audit-my-llm-spend",
                    Utterance = "Audit the LLM spend across recent traces. Identify waste patterns — unnecessarily expensive models for simple tasks, redundant calls, prompts that could be cached. Use the problem-solving skill's analyst agent. Recommend specific fixes.",
                    ParentKey = "deep"
                }
            };
        }
    }
}
