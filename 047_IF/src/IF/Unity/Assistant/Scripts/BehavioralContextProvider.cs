using System;
using System.Collections.Generic;
using IF.AI.Assistant.Abstractions.Context;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Base class for context providers that supply behavioral instructions to the AI.
    /// Unlike information providers, these don't gather external context -
    /// they provide instructions about HOW the AI should communicate.
    /// </summary>
    public abstract class BehavioralContextProvider : ContextProviderBase
    {
        /// <summary>
        /// Not used for behavioral providers - they don't gather external context.
        /// This property returns a default category.
        /// </summary>
        public sealed override ContextCategory Category => ContextCategory.Other;

        /// <summary>
        /// Instruction-only providers offer no menu entries; an empty array is returned instead of
        /// null so callers can iterate without checks.
        /// </summary>
        public override IReadOnlyList<MenuOptionDescriptor> GetMenuOptions() => Array.Empty<MenuOptionDescriptor>();
    }
}
