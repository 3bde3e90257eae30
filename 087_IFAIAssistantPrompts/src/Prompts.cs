/*
 * Defines how prompt texts are looked up by key for one language, with a fixed English table as
 * the one implementation.
 */
using System.Collections.Generic;

namespace IF.AI.Assistant.Prompts
{
    /// <summary>Texts the library shows the model, by key, in one language.</summary>
    public interface IPromptProvider
    {
        string Language { get; }
        string Get(string key);
    }
}

namespace IF.AI.Assistant.Prompts.en
{
    public sealed class EnglishPromptProvider : IPromptProvider
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            ["tools.header"] = "Tools you can call:",
            ["tool.denied"] = "The user did not allow this tool to run.",
        };

        public string Language => "en";
        /// <summary>
        /// An unknown key comes back unchanged, so a missing text shows up as its key instead of
        /// failing.
        /// </summary>
        public string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
    }
}
