/*
 * Assistant tool named GetHallHistory that takes no parameters and always completes at once with
 * the same fixed success text, ignoring its arguments and cancellation token.
 */
namespace Scenes.HallOfSupporters.Scripts.Assistant.Tools
{
    using System.Threading;
    using System.Threading.Tasks;
    using IF.AI.Assistant.Abstractions;

    public sealed class GetHallHistoryTool : ITool
    {
        public string Name => "GetHallHistory";

        public string Description => "Returns a brief history of the Hall of Supporters.";

        public System.Type ParameterType => null;

        public Task<ToolResult> ExecuteAsync(object parameters, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(ToolResult.Success("History repeats itself"));
        }
    }
}
