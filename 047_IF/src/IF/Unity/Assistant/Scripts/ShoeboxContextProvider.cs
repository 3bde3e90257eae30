using IF.AI.Assistant.Abstractions.Context;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// The SHOEBOX section of the conversation's context: how the model drives Shoebox through its three tools.
    /// Added by <see cref="AssistantBootstrapper"/> when the scene has none.
    /// </summary>
    public class ShoeboxContextProvider : ContextProviderBase
    {
        public override string Key => "shoebox";

        public override string FriendlyName => "Shoebox";

        public override int Priority => 0;

        public override ContextCategory Category => ContextCategory.Help;

        protected override string GetContextContent()
            => "SHOEBOX\n" +
               "- Make one: write the Mermaid diagram (services as nodes, calls as arrows) from what the user said and call MakeShoebox with it.\n" +
               "- Run it: RunShoebox fires the diagram already loaded, optionally several times with a delay; its telemetry shows up in the grid named after it.\n" +
               "- Share it: ShareShoebox only when the user asks for a link; it runs nothing.";
    }
}
