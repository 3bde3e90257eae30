using IF.AI.Assistant.Abstractions.Context;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Abstract base for context providers in the situational category (what the user is looking at now).
    /// Concrete subclasses supply the provider key and the context read.
    /// </summary>
    public abstract class SituationalContextProvider : ContextProviderBase
    {
        public sealed override ContextCategory Category => ContextCategory.Situational;
    }
}
