/*
 * Builds the assistant's tool set for the Grid scene. OnEnable resolves the scene's API client
 * provider, temporary storage provider and a logger into fields. ConfigureServices then wraps them
 * in one shared ApmToolContext, attaches a live facility data source when a diagnostics manager is
 * present, and layers a SpanToolContext on top. It registers each tool instance as a singleton
 * ITool. ConfigureAssistantOptions swaps in a larger ephemeral context budget.
 */
using IF.Unity.APM.API.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using IF.Unity.IO.Scripts;
using IF.Unity.Assistant.Scripts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Scripts.Assistant.Tools;

namespace Scenes.Grid.Scenes.Scripts.Assistant
{
    /// <summary>
    /// Registers APM tools for Grid scene.
    /// </summary>
    public class GridAssistantBootstrapper : AssistantBootstrapper
    {
        /// <summary>
        /// Captured in OnEnable and read in ConfigureServices; ApmToolContext throws
        /// ArgumentNullException if this is still null when the services are configured.
        /// </summary>
        private ApiClientProviderControl _apiClientProvider;
        private TemporaryStorageProviderControl _storageProvider;
        private global::Microsoft.Extensions.Logging.ILogger _toolLogger;

        protected override void OnEnable()
        {
            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();
            _storageProvider = this.GetSingleInstanceComponent<TemporaryStorageProviderControl>(false);
            var loggerFactory = this.GetSingleInstanceComponent<LoggerFactoryControl>();
            // This one logger goes both to GetAvailableChartsTool and to the shared
            // ApmToolContext.
            _toolLogger = loggerFactory.CreateLogger("IF.Assistant.Tools");
            // ConfigureServices reads the three fields set above, so they are assigned before
            // control passes to the base OnEnable.
            base.OnEnable();
        }

        protected override void ConfigureServices(IServiceCollection services)
        {
            // The base registrations come first, and the tool singletons below are added to the
            // same collection after them.
            base.ConfigureServices(services);

            // This single context instance goes to every tool except GetAvailableChartsTool and
            // the two storage tools, so a data source set on it is seen by all of them, including
            // through spanContext.
            var apmContext = new ApmToolContext(_apiClientProvider, _toolLogger);
            var dataSourceManager = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false);
            // The manager lookup can come back null; the facility data source is then never set,
            // and ApmToolContext.FacilityDataSource stays null for any tool that reads it.
            if (dataSourceManager != null)
            {
                apmContext.SetFacilityDataSource(new Process.Scripts.FacilityDataSource.LiveFacilityDataSource(dataSourceManager));
            }
            // The storage tools get this wrapper, which carries both the temporary storage
            // provider and the shared APM context.
            var spanContext = new SpanToolContext(_storageProvider, apmContext);

            // Discovery
            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetAvailableChartsTool(_toolLogger));

            // Re-renderable (need time range for data)
            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetRangeDataTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetDashboardTool(apmContext));

            // ADX
            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTraceFilterFacetsTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetLogFilterFacetsTool(apmContext));

            // Each registration passes a pre-built instance, so the container hands out that same
            // object on every resolution instead of constructing a new one.
            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTracesTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTraceTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTraceSpansTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTraceSpanTagsTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTraceSpanEventsTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTraceErrorsTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTraceLogsTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetLogsTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetLogTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetGridInfoTool(apmContext));

            // Storage
            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetSpanDetailsTool(spanContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTraceStackTracesTool(spanContext));

            // Diagnostics (composite tools)
            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetSystemHealthTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetDiagnosisTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetServiceMapTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetPressurePointsTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetTrendAnalysisTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetAlertSummaryTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetIncidentTimelineTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetServiceDetailTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetSlowestEndpointsTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetDeploymentCorrelationTool(apmContext));

            services.AddSingleton<global::IF.Assistant.Abstractions.ITool>(
                new GetComparisonTool(apmContext));
        }

        /// <summary>
        /// Configures Grid-specific assistant options.
        /// </summary>
        protected override void ConfigureAssistantOptions(IF.Assistant.Core.Features.AssistantServiceOptions options)
        {
            // Whatever ContextOptions the base sets is replaced outright by this new object, so
            // only MaxTotalLength is carried over and every other context option falls back to its
            // default.
            base.ConfigureAssistantOptions(options);
            // Grid scene has more tools, needs larger budget
            options.ContextOptions = new IF.Assistant.Abstractions.Context.EphemeralContextOptions
            {
                MaxTotalLength = 48000
            };
        }
    }
}
