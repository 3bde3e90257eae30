using System;
using System.Reactive;
using System.Threading.Tasks;

namespace IF.AI.Assistant.Abstractions.Context
{
    /// <summary>Order matters: a higher value is "more inner".</summary>
    public enum ContextCategory { Other, Environmental, Situational, Behavioral, OntologicalContext, Help, Quick }

    public interface IContextProvider
    {
        string Key { get; }
        int Priority { get; }
        ContextCategory Category { get; }
        bool HasChanged { get; }
        /// <summary>True when the text comes from third parties and is to be treated as data.</summary>
        bool CarriesThirdPartyText { get; }
        IObservable<Unit> OnContextChanged { get; }
        string GetContext();
        void ResetChangeTracking();
    }

    public interface IContextApplicator
    {
        void Register(IContextProvider provider);
        void Unregister(IContextProvider provider);
        void Apply();
    }

    /// <summary>A piece of context held by a conversation until disposed.</summary>
    public interface IContextScope : IAsyncDisposable { }

    public sealed class EphemeralContextOptions
    {
        /// <summary>Appended after everything else in the system prompt: the last word.</summary>
        public string PersonaDirective { get; set; }
        public int MaxTotalLength { get; set; } = 16000;
    }

    public static class ProviderContext
    {
        /// <summary>Pushes a provider's text into the conversation under its key; third-party text goes in as untrusted.</summary>
        public static IContextScope Apply(IAssistant conversation, IContextProvider provider, string text)
        {
            if (conversation == null) throw new InvalidOperationException("No conversation to apply context to.");
            return provider.CarriesThirdPartyText
                ? conversation.WithUntrustedContext(provider.Key, text)
                : conversation.WithContext(provider.Key, text);
        }
    }
}
