using System;
using System.Collections.Generic;
using IF.AI.Assistant.Abstractions.Personality;

namespace IF.Unity.Assistant.Packs
{
    // ============================================================================
    /// <summary>
    /// What a pack declares about itself, for the model and for every other pack.
    /// Nothing here affects routing or serialization.
    /// </summary>
    public sealed class PackManifest
    {
        /// <summary>Stable, lower case, hyphenated. The workspace pack's is <c>workspace</c>.</summary>
        public string Id { get; set; } = "";

        /// <summary>Shown in the Rooms list and the switcher.</summary>
        public string DisplayName { get; set; } = "";

        /// <summary>What the model and other packs read about this one. Never "You are ...".</summary>
        public PackCard Card { get; set; } = new PackCard();
    }

    /// <summary>
    /// A pack's self-description, rendered into every prompt as the Rooms list.
    /// </summary>
    /// <remarks>
    /// The model knows only the packs it is told about. Packs that say what they know make it
    /// pick the right room and the right tools.
    /// </remarks>
    public sealed class PackCard
    {
        /// <summary>One short clause: "telemetry, services, traces, incidents".</summary>
        public string UseWhen { get; set; } = "";

        /// <summary>Where the wrong pack's business lives. Empty when there is nothing to say.</summary>
        public string NotWhen { get; set; } = "";

        /// <summary>Thing nouns and room words, used by the deterministic attributor. Never a tool name.</summary>
        public IReadOnlyList<string> Keywords { get; set; } = Array.Empty<string>();
    }

    // ============================================================================
    /// <summary>
    /// One named point in a pack's prompt: a rule, a set of behaviours, a reference table.
    /// </summary>
    /// <remarks>
    /// <see cref="Anchor"/> places the point in the composed prompt; <see cref="Order"/>
    /// distinguishes sections sharing one anchor, and the pack's registration order breaks
    /// any remaining tie.
    /// </remarks>
    public sealed class PromptSection
    {
        /// <summary>Stable within the pack: "workspace.routing", "workspace.grounding".</summary>
        public string Key { get; set; } = "";

        /// <summary>
        /// Primary sort key of the composed body: the numeric value of the anchor decides position
        /// before Order does.
        /// </summary>
        public PromptAnchor Anchor { get; set; }

        /// <summary>
        /// Tie-breaker within an anchor.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// What the model is told: this point, the tools that serve it and how to use them.
        /// </summary>
        public string Text { get; set; } = "";
    }

    // ============================================================================
    /// <summary>
    /// How a pack colours Tessa's answers without changing what she refuses to say.
    /// </summary>
    public sealed class PackVoice
    {
        public Warmth Warmth { get; set; }
        public Pace Pace { get; set; }
        /// <summary>
        /// Normal unless the pack sets otherwise; Warmth and Pace take their enums' default values.
        /// </summary>
        public LengthHint Length { get; set; } = LengthHint.Normal;

        /// <summary>
        /// One honest sentence: what this place is for and what Tessa should do there. The words only.
        /// "You are ..." is refused by the composer: Tessa is one.
        /// </summary>
        public string Register { get; set; } = "";
    }
}
