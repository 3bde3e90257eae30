namespace Scenes.HallOfSupporters.Scripts.Assistant
{
    using IF.AI.Assistant.Abstractions;
    using IF.Unity.Assistant.Scripts;
    using Microsoft.Extensions.DependencyInjection;
    using Scenes.HallOfSupporters.Scripts.Assistant.Tools;

    /// <summary>
    /// Custom bootstrapper that registers Hall of Supporters specific assistant tools.
    /// </summary>
    public class HallOfSupportersAssistantBootstrapper : AssistantBootstrapper
    {
        /// <inheritdoc />
        protected override void ConfigureServices(IServiceCollection services)
        {
            // Call base to register core services and their dependencies
            base.ConfigureServices(services);

            // Register Hall of Supporters specific ITool implementations
            services.AddSingleton<ITool>(new GetHallSummaryTool());
            // Each tool is added as a separate ITool singleton, so consumers resolving all ITool
            // services see both alongside the base tools.
            services.AddSingleton<ITool>(new GetHallHistoryTool());
        }
    }
}
