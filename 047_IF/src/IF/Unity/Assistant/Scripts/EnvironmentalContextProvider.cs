using IF.AI.Assistant.Abstractions.Context;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Abstract base for context providers in the environmental category.
    /// Concrete subclasses supply the provider key and the context read.
    /// </summary>
    public abstract class EnvironmentalContextProvider : ContextProviderBase
    {
        /// <summary>
        /// Sealed so no subclass can report a category other than Environmental.
        /// </summary>
        public sealed override ContextCategory Category => ContextCategory.Environmental;
    }
}
