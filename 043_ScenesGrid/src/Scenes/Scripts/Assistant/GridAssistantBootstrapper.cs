/*
 * Sets up the grid scene's assistant. OnEnable resolves the API client, temporary storage and
 * logger components into fields, runs the base setup and then registers chat commands.
 * ConfigureServices builds two shared tool contexts from those fields and registers each grid tool
 * as a singleton ITool. Tools that need the UI thread runner, the diagnostics receiver or the
 * affinity provider are added only when those scene components are found. ConfigureServices reads
 * the fields that OnEnable fills, so they must be set before it runs.
 */
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Context;
using IF.AI.Assistant.Core.Features;
using IF.Unity.Engine.Scripts;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Diagnostics.Scripts.Tools;
using IF.Unity.APM.API.Scripts;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Assistant.Scripts.Checks;
using IF.Unity.Engine.Scripts.Logging;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.Avatar.Scripts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Scripts.Assistant.Tools;
using Scenes.Grid.Scenes.Trace.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource;

namespace Scenes.Grid.Scenes.Scripts.Assistant
{
    /// <summary>
    /// Registers the grid-specific assistant tools.
    /// </summary>
    public class GridAssistantBootstrapper : AssistantBootstrapper
    {
        /// <summary>
        /// Filled in OnEnable and read by ConfigureServices to build the tool contexts. The
        /// default! initialiser only silences nullability warnings until OnEnable has run.
        /// </summary>
        private ApiClientProviderControl _apiClientProvider = default!;
        private TemporaryStorageProviderControl _storageProvider = default!;
        private ILogger _toolLogger = default!;

        /// <inheritdoc />
        protected override void OnEnable()
        {
            // As the named arguments on the next line show, the two flags are autoCreateIfMissing
            // and logErrorWhenMissing, so this component is created if it is absent.
            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>(true, true);
            // Unlike the API client and the logger factory, storage is not auto-created when
            // missing. Its absence is only logged.
            _storageProvider = this.GetSingleInstanceComponent<TemporaryStorageProviderControl>(autoCreateIfMissing: false, logErrorWhenMissing: true);
            var loggerFactory = this.GetSingleInstanceComponent<LoggerFactoryControl>(true, true);
            // Every tool built in ConfigureServices shares this one logger category.
            _toolLogger = loggerFactory.CreateLogger("IF.AI.Assistant.Tools");
            // The base setup is called only after the three fields are set, so any base path that
            // reaches ConfigureServices finds them populated.
            base.OnEnable();

            // The node-identity dump: every node on the grid with its canonical id and every instance, to the
            // chat and to a file in the log folder.
            GetComponent<AssistantController>().RegisterChatCommand(
                "node-ids",
                new NodeIdentityDumpCommand(
                    () => this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false),
                    NodeIdentityDumpCommand.DefaultLogDirectory,
                    () =>
                    {
                        // This lambda is called when the command needs it, not at registration. It
                        // yields null rather than wrapping a missing provider.
                        var provider = this.GetSingleInstanceComponent<ResourceAffinityProviderControl>(false, false);
                        return provider == null ? null : new ResourceAffinityGridAffinity(provider);
                    }).Run,
                "Dump every node on the grid with its canonical id and its instances, to the chat and to a file in the log folder.");

            // The test rig: `tessa-check` has Tessa ask the question set and write a report. Only registered
            // where the check runner is available.
            if (!TessaCheckRunner.IsAvailable(
                    UnityEngine.Application.isEditor, UnityEngine.Debug.isDebugBuild, System.Environment.GetCommandLineArgs()))
                return;

            // The context applicator is looked up through a lambda, so each call searches the
            // scene again instead of holding a reference taken here.
            var tessaChecks = new TessaCheckRunner(
                GetComponent<AssistantController>(),
                () => FindFirstObjectByType<ContextApplicatorControl>(),
                loggerFactory.Factory);
            // This command is registered only when the availability check above passes. Otherwise
            // the method has already returned.
            GetComponent<AssistantController>().RegisterChatCommand(
                "tessa-check", tessaChecks.Run,
                "Ask Tessa her question set and write a report. Stand on a service platform first. Optional: "
                + "check ids or categories to run only those; x1 (or x5) for the runs per check.");
        }

        /// <inheritdoc />
        protected override void ConfigureServices(IServiceCollection services)
        {
            // Base registrations are added first, so the grid tools are added after them.
            base.ConfigureServices(services);

            // Most tools below share this one context. The facility data source looks up the
            // diagnostics manager lazily, without creating it or logging when it is missing.
            var apmToolContext = new ApmToolContext(_apiClientProvider, _toolLogger);
            apmToolContext.SetFacilityDataSource(new LiveFacilityDataSource(
                () => this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false)));

            // Span tools get storage as well as the APM context they wrap.
            var spanToolContext = new SpanToolContext(_storageProvider, apmToolContext);

            // This is the one tool here that needs only the logger and no context.
            services.AddSingleton<ITool>(new GetAvailableChartsTool(_toolLogger));
            services.AddSingleton<ITool>(new GetRangeDataTool(apmToolContext));
            services.AddSingleton<ITool>(new GetDashboardTool(apmToolContext));
            services.AddSingleton<ITool>(new GetTraceFilterFacetsTool(apmToolContext));
            services.AddSingleton<ITool>(new GetLogFilterFacetsTool(apmToolContext));
            services.AddSingleton<ITool>(new GetTracesTool(apmToolContext));
            services.AddSingleton<ITool>(new GetTraceTool(apmToolContext));
            services.AddSingleton<ITool>(new GetTraceSpansTool(apmToolContext));
            services.AddSingleton<ITool>(new GetTraceSpanTagsTool(apmToolContext));
            services.AddSingleton<ITool>(new GetTraceSpanEventsTool(apmToolContext));
            services.AddSingleton<ITool>(new GetTraceErrorsTool(apmToolContext));
            services.AddSingleton<ITool>(new GetTraceLogsTool(apmToolContext));
            services.AddSingleton<ITool>(new GetLogsTool(apmToolContext));
            services.AddSingleton<ITool>(new GetLogTool(apmToolContext));
            services.AddSingleton<ITool>(new GetGridInfoTool(apmToolContext));
            services.AddSingleton<ITool>(new GetSpanDetailsTool(spanToolContext));
            services.AddSingleton<ITool>(new GetTraceStackTracesTool(spanToolContext));
            services.AddSingleton<ITool>(new GetSystemHealthTool(apmToolContext));
            services.AddSingleton<ITool>(new GetDiagnosisTool(apmToolContext));
            services.AddSingleton<ITool>(new GetServiceMapTool(apmToolContext));
            services.AddSingleton<ITool>(new GetPressurePointsTool(apmToolContext));
            services.AddSingleton<ITool>(new GetTrendAnalysisTool(apmToolContext));
            services.AddSingleton<ITool>(new GetAlertSummaryTool(apmToolContext));
            services.AddSingleton<ITool>(new GetIncidentTimelineTool(apmToolContext));
            // This lookup is optional. A null result turns off the detail reader and the four
            // UI-bound tools below.
            var uiThreadRunner = this.GetSingleInstanceComponent<UIThreadRunner>(false, false);
            // When there is no runner, the detail tool receives a null delegate instead of a
            // reader.
            services.AddSingleton<ITool>(new GetServiceDetailTool(apmToolContext,
                uiThreadRunner == null ? null : new System.Func<string, CancellationToken, Task<PlatformView>>((name, _) =>
                {
                    // RunContinuationsAsynchronously keeps the awaiting code from running inline
                    // on the UI thread inside TrySetResult.
                    var readCompletion = new TaskCompletionSource<PlatformView>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The manager lookup and the read are queued to the UI thread, because Unity
                    // objects should be used on the main thread.
                    uiThreadRunner.Execute(() =>
                    {
                        try
                        {
                            var manager = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false);
                            readCompletion.TrySetResult(PlatformViewReader.Read(manager, name));
                        }
                        catch (System.Exception ex)
                        {
                            // An exception is handed to whoever awaits the task rather than being
                            // thrown on the UI thread.
                            readCompletion.TrySetException(ex);
                        }
                    });
                    // The task is returned at once and finishes only when the UI thread runs the
                    // queued action.
                    return readCompletion.Task;
                })));
            services.AddSingleton<ITool>(new GetSlowestEndpointsTool(apmToolContext));
            services.AddSingleton<ITool>(new GetDeploymentCorrelationTool(apmToolContext));
            services.AddSingleton<ITool>(new GetComparisonTool(apmToolContext));
            // These four tools act on scene objects, so they are added only when a runner can
            // marshal their work.
            if (uiThreadRunner != null)
            {
                services.AddSingleton<ITool>(new ClearServiceGraphTool(() => this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false), uiThreadRunner));
                services.AddSingleton<ITool>(new GetServiceInstancesTool(() => this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false), uiThreadRunner));
                services.AddSingleton<ITool>(new GoToServiceTool(() => this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false),
                    () => this.GetSingleInstanceComponent<AvatarManagerControl>(false, false), uiThreadRunner));
                services.AddSingleton<ITool>(new OpenInstanceErrorTool(() => this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false),
                    () => this.GetSingleInstanceComponent<TraceDiagnosticsManagerControl>(false, false),
                    () => this.GetSingleInstanceComponent<AvatarManagerControl>(false, false), uiThreadRunner));
            }
            else
            {
                _toolLogger.LogWarning("UIThreadRunner not found; ClearServiceGraph will not be available.");
            }

            // Replay needs both components, and both are looked up without creation or logging.
            var diagnosticsReceiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>(false, false);
            var affinityProvider = this.GetSingleInstanceComponent<ResourceAffinityProviderControl>(false, false);
            if (diagnosticsReceiver != null && affinityProvider != null)
            {
                // No replay segment planner and no clock are passed; the tool uses its defaults.
                services.AddSingleton<ITool>(new RequestReplayTool(
                    (IDiagnosticsReceiverControl) diagnosticsReceiver,
                    new ResourceAffinityGridAffinity(affinityProvider),
                    _toolLogger,
                    null,
                    null));
            }
            else
            {
                // When the receiver is missing, the message names it even if the provider is
                // missing too. With a receiver but no provider, it names
                // ResourceAffinityProviderControl.
                _toolLogger.LogWarning("{Missing} not found; RequestReplayTool will not be available.",
                    diagnosticsReceiver == null ? nameof(DiagnosticsReceiverControl) : nameof(ResourceAffinityProviderControl));
            }
        }

        /// <inheritdoc />
        protected override void ConfigureAssistantOptions(AssistantServiceOptions options)
        {
            // The base options are applied first, and then the context options are replaced as a
            // whole.
            base.ConfigureAssistantOptions(options);

            // The new options object keeps only MaxTotalLength set to 48,000. Any other context
            // settings from the base are dropped with it.
            options.ContextOptions = new EphemeralContextOptions
            {
                MaxTotalLength = 48_000,
            };
        }
    }
}
