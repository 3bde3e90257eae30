/*
 * Assistant tool named GetHallSummary whose description tells the model the hall may be called
 * 'whole' or just 'the Hall'; it takes no parameters and completes at once with a fixed success
 * text.
 */
namespace Scenes.HallOfSupporters.Scripts.Assistant.Tools
{
    using System.Threading;
    using System.Threading.Tasks;
    using IF.AI.Assistant.Abstractions;

    public sealed class GetHallSummaryTool : ITool
    {
        public string Name => "GetHallSummary";

        public string Description => "Returns a brief summary of the Hall of Supporters. Sometimes misunderstood as 'whole'. It can sometimes be referred to as just the Hall.";

        public System.Type ParameterType => null;

        public Task<ToolResult> ExecuteAsync(object parameters, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(ToolResult.Success("Brutalist coming soon."));
        }
    }
}
