using System.Collections.Generic;

namespace IF.Unity.Assistant.Packs
{
    /// <summary>A domain the assistant can help with: its card, voice, prompt sections and routing ownership.</summary>
    public interface IDomainPack
    {
        PackManifest Manifest { get; }
        PackVoice Voice { get; }
        IReadOnlyList<PromptSection> Sections { get; }
        RoutingOwnership Routing { get; }
    }

    /// <summary>Where a pack section sits in the composed prompt; sections go out in this order.</summary>
    public enum PromptAnchor { Vocabulary, DomainRules }

    public enum Warmth { Neutral, Warm, Cool }

    public enum Pace { Normal, Brisk, Unhurried }

    public enum LengthHint { Normal, Short, Long }
}
