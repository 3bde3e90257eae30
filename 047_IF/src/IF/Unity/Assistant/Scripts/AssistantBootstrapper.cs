using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Activity;
using IF.AI.Assistant.Abstractions.Consent;
using IF.AI.Assistant.Abstractions.Context;
using IF.AI.Assistant.Abstractions.Directives;
using IF.AI.Assistant.Abstractions.Features;
using IF.AI.Assistant.Abstractions.FileSystem;
using IF.AI.Assistant.Abstractions.Memory;
using IF.AI.Assistant.Abstractions.Personality;
using IF.AI.Assistant.Abstractions.Session;
using IF.AI.Assistant.Abstractions.Speech;
using IF.AI.Assistant.Backend.SemanticKernel;
using IF.AI.Assistant.Client.Unity;
using IF.AI.Assistant.Core.Agents;
using IF.AI.Assistant.Core.Features;
using IF.AI.Assistant.Core.Localization;
using IF.AI.Assistant.Core.Prompts;
using IF.AI.Assistant.Core.Speech;
using IF.AI.Assistant.Core.Tools;
using IF.AI.Assistant.Integration.ThirdParty;
using IF.AI.Assistant.Memory.Local;
using IF.AI.Assistant.Prompts.en;
using IF.AI.Assistant.Skills.Core;
using IF.AI.Assistant.Skills.Core.Skills.Adversary;
using IF.AI.Assistant.Skills.Core.Skills.EngTeam;
using IF.AI.Assistant.Skills.Core.Skills.NasaSe;
using IF.AI.Assistant.Skills.Core.Skills.PromptEngineering;
using IF.AI.Assistant.Skills.Core.Skills.ProblemSolving;
using IF.AI.Assistant.Skills.Core.Skills.RedTeam;
using IF.AI.Assistant.Tool.Git;
using IF.AI.Assistant.Workspace;
using IF.Shoebox;

using IF.Unity.APM.API.Scripts;
using IF.Unity.Assistant.Packs;
using IF.Unity.Assistant.Scripts.Proxy;
using IF.Unity.Assistant.Tools;
using IF.Unity.Chat.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Sound.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Growl.Scripts;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;

using ILogger = Microsoft.Extensions.Logging.ILogger;
using PreferencesManagerControl = IF.Unity.Preferences.Scripts.PreferencesManagerControl;

namespace IF.Unity.Assistant.Scripts
{
	/// <summary>
	/// Base MonoBehaviour for IF.AI.Assistant initialization.
	/// Auto-configures from the instance context fetched from the server.
	///
	/// Configuration is required - no hardcoded fallbacks.
	/// Assign a ConfigurationProviderControl to get config from server.
	///
	/// INHERITANCE PATTERN:
	/// - Base class handles common initialization (LLM + Unity tools)
	/// - Override ConfigureServices() to add app-specific services
	/// - Override ConfigureAssistantOptions() to customize the assistant options
	///
	/// Inherit from this to create app-specific initialization.
	/// </summary>
	[RequireComponent(typeof(AssistantController))]
	public abstract class AssistantBootstrapper : StrictMonoBehaviour
	{
		[Header("Configuration")]
		[Tooltip("Assign a DesktopConfigurationProviderControl to get config from server (required).")]
		public DesktopConfigurationProviderControl ConfigurationProvider;

		[Tooltip("The Shoebox service the shoebox tools post to; also the one host web posts may reach.")]
		public string ShoeboxBaseUrl = "https://bin-host.example";

		private UnityShell _shell;
		private ServiceProvider _serviceProvider;
		private bool _waitingForConfig;
		private ApiClientProviderControl _apiClientProvider;
		private ILogger _logger;
		private UnifiedWorkspace _defaultWorkspace;
		private AssistantController _controller;
		private IAssistant _pendingIdentityTrain;
		private StreamingSpeechSynthesizer _streamingSpeech;
		private ILoggerFactory _loggerFactory;
		private ContextApplicatorControl _contextApplicator;
		private string _focusedTrainId;
		private ChatMessage _lastMessageAtEntry;

		private const string SwitchNoteKey = "workspace-switch";
		private IContextScope _switchNote;
		private IContextScope _userNameNote;
		private IContextScope _userNameValue;

		private IReadOnlyList<IDomainPack> _packs;
		private PackAttributor _packAttributor;

		/// <summary>Extra directive for the place layer: the user talks and listens.</summary>
		public const string SpokenChannelRule = "The user is speaking, not typing, and hears your answer. Replace & with 'and'. Use US English.";

		private IAssistant _shellAssistant;

		private readonly DomainGlossary _glossary = new DomainGlossary();

		/// <summary>The domain packs this bootstrapper supports. Override in a derived class
		/// to offer a different set.
		/// </summary>
		protected virtual IReadOnlyList<IDomainPack> CreatePacks()
			=> new IDomainPack[]
			{
				new ApmPack(_glossary.BuildApmSection()),
				new WorkspacePack(),
			};

		/// <summary>
		/// The pack a conversation opens in if its first message gives no signal.
		/// </summary>
		protected virtual string HomePackId => "apm";

		/// <summary>
		/// Get the initialized assistant shell.
		/// </summary>
		public UnityShell Shell => _shell;

		/// <summary>
		/// Bare <see cref="IAssistant"/> for the active conversation. <see langword="null"/> until
		/// initialization publishes it and after teardown.
		/// </summary>
		public IAssistant ShellAssistant => _shellAssistant;

		/// <summary>
		/// The service provider built during initialization. <see langword="null"/> until
		/// initialisation completes and after teardown. For app-specific code that needs to
		/// fetch services from the live DI graph.
		/// </summary>
		protected IServiceProvider Services => _serviceProvider;

		protected override void Awake()
		{
			base.Awake();
			_logger = this.GetLogger<AssistantBootstrapper>();
			EnsureShoeboxContext();
		}

		/// <summary>
		/// Auto-creates ShoeboxContextProvider if not present in scene.
		/// </summary>
		private void EnsureShoeboxContext()
		{
			// Check if ShoeboxContextProvider already exists
			if (FindFirstObjectByType<ShoeboxContextProvider>() != null) return;

			gameObject.AddComponent<ShoeboxContextProvider>();
		}


		protected override void OnEnable()
		{
			base.OnEnable();

			// Get API client provider — used to obtain typed IAssistantClient for chat
			_apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>(createInResourcesIfMissing: true,
				createAsChildIfMissing: true);

			// Check for configuration provider - REQUIRED
			if (ConfigurationProvider == null)
			{
				// No listeners are added on this path, so the assistant stays off for the life of
				// this enable.
				_logger.LogError("No ConfigurationProvider assigned. Assistant requires server configuration.");
				return;
			}

			// Check if already have valid config
			if (ConfigurationProvider.HasAssistant)
			{
				// The config is already present, so there is no subscription and no waiting.
				InitializeWithInstanceConfig(ConfigurationProvider.Value);
				return;
			}

			// Subscribe to config events and wait
			if (!ConfigurationProvider.IsConfigured)
			{
				// Set before the listeners are added, so a load event raised during AddListener
				// still passes the guard in the handlers.
				_waitingForConfig = true;
				ConfigurationProvider.OnLoaded.AddListener(OnConfigLoaded);
				ConfigurationProvider.OnFailed.AddListener(OnConfigFailed);
				_logger.LogInformation("Waiting for instance context...");
				return;
			}

			// Config loaded but no assistant
			_logger.LogWarning("Instance context has no assistant tiers. Assistant will not be available.");
		}

		private void OnConfigLoaded(IF.APM.App.Http.Api.Client.EnterInstanceViewModel config)
		{
			// OnLoaded and OnFailed stay subscribed until OnDisable. This flag makes sure only the
			// first of them acts, and only while OnEnable was actually waiting.
			if (_waitingForConfig == false) return;
			_waitingForConfig = false;

			// The tier is resolved again inside InitializeWithInstanceConfig. Here it only decides
			// whether to start at all and what to log.
			var tier = ResolveBestTier(config);
			if (tier != null)
			{
				_logger.LogDebug("Instance context loaded, initializing with tier '{DeploymentName}'...", tier.DeploymentName);
				InitializeWithInstanceConfig(config);
			}
			else
			{
				_logger.LogWarning("Instance context has no available tiers. Assistant will not be available.");
			}
		}

		private void OnConfigFailed(string error)
		{
			// The same one-shot guard as OnConfigLoaded. Once either event has fired, a later one
			// is ignored.
			if (_waitingForConfig == false) return;
			_waitingForConfig = false;
			_logger.LogError("Instance config failed ({Error}). Assistant will not be available.", error);
		}

		private void InitializeWithInstanceConfig(IF.APM.App.Http.Api.Client.EnterInstanceViewModel instanceConfig)
		{
			// Resolve best tier from instance config (Heavy → Medium → Light)
			var tier = ResolveBestTier(instanceConfig);
			if (tier == null)
			{
				_logger.LogWarning("No assistant tiers available. Assistant will not be available.");
				return;
			}

			// Get instance secondary ID for session/energy endpoints
			var instanceSecondaryId = instanceConfig.Instance?.Id;
			// Guid.Empty counts as missing, the same as a null instance. The session and energy
			// calls need a real id.
			if (instanceSecondaryId == null || instanceSecondaryId == Guid.Empty)
			{
				_logger.LogWarning("No instance ID available. Assistant will not be available.");
				return;
			}

			var deploymentName = tier.DeploymentName;
			_logger.LogDebug(
				"Initializing assistant via SDK: deployment={DeploymentName}, instance={InstanceId}",
				deploymentName, instanceSecondaryId.Value);

			InitializeWithProxyConfig(deploymentName, instanceSecondaryId.Value);
		}

		/// <summary>
		/// Select the best available tier: Heavy first, then Medium, then Light.
		/// </summary>
		private static IF.APM.App.Http.Api.Client.ModelTierInfoViewModel ResolveBestTier(
			IF.APM.App.Http.Api.Client.EnterInstanceViewModel config)
		{
			var tiers = config?.Assistant?.Tiers;
			if (tiers == null) return null;
			// Heavy beats Medium beats Light. The result is null when the config, the assistant or
			// every tier is absent.
			return tiers.Heavy ?? tiers.Medium ?? tiers.Light;
		}

		private void InitializeWithProxyConfig(string deploymentName, Guid instanceSecondaryId)
		{
			// EnergyStateControl lives on the same GameObject — wire it before service build
			var energyControl = GetComponent<EnergyStateControl>();

			// The trailing slash is trimmed so later path joins don't produce a double slash.
			var cloudUrl = _apiClientProvider.TokenManagerControl.CloudDetails.ApiUrl.TrimEnd('/');

			// "proxy-managed": the proxy holds the real credentials
			InitializeWithConfig(deploymentName, cloudUrl, "proxy-managed",
				postConfigure: services =>
				{
					// This is a factory registration. The chat service, its event wiring and the
					// kernel are built only when IAssistantBackend is first resolved from the
					// built provider, not here.
					services.AddSingleton<IAssistantBackend>(sp =>
					{
						// Resolve ILoggerFactory from the service provider for typed chat service logger
						var loggerFactory = sp.GetService<ILoggerFactory>();
						var chatLogger = loggerFactory?.CreateLogger<IF.Unity.Assistant.Scripts.Proxy.ChatCompletionService>();

						// The client is fetched through a delegate on every use rather than
						// captured once. A client replaced by the provider is therefore picked up.
						var chatService = new IF.Unity.Assistant.Scripts.Proxy.ChatCompletionService(
							() => _apiClientProvider.GetAssistantClient(),
							instanceSecondaryId,
							deploymentName,
							chatLogger);

						// Wire energy state from response headers
						if (energyControl != null)
						{
							// The energy wiring is skipped when there is no EnergyStateControl on
							// this GameObject. Energy headers are then ignored.
							chatService.EnergyStateReceived += (state, level) => energyControl.UpdateFromHeaders(state, level);
							chatService.EnergyReplenishingAt += resetsAt => energyControl.UpdateResetsAt(resetsAt);
						}

						// Wire retry/tool observability into the controller
						var controller = GetComponent<AssistantController>();
						// GetComponent may return null, so each handler uses null-conditional
						// calls on the controller.
						chatService.BackendStarting += (attempt, delay) =>
							controller?.OnBackendRetrying(attempt, delay);
						chatService.ToolInvoking += (toolName, args) =>
						{
							// The tool name and arguments come from the model. They pass through
							// UntrustedText.ForRichText before reaching the rich-text console.
							Debug.Log($"<color=#888888>[ToolArgs]</color> {UntrustedText.ForRichText(toolName)} -> {UntrustedText.ForRichText(args)}");
							controller?.RaiseToolCallStarted(toolName, args);
							controller?.OnToolInvoking(toolName);
						};
						chatService.ToolCompleted += (toolName, result) =>
							controller?.OnToolCompleted(toolName, result);

						// The kernel gets its own tiny provider that holds only the chat service.
						// It is separate from the app's DI graph.
						var appServices = new ServiceCollection();
						appServices.AddSingleton<IChatCompletionService>(chatService);
						var kernel = new Microsoft.SemanticKernel.Kernel(appServices.BuildServiceProvider());

						// Resolve ILoggerFactory from the service provider for typed backend logger
						var backendLoggerFactory = sp.GetService<ILoggerFactory>();
						var backendLogger = backendLoggerFactory?.CreateLogger<SemanticKernelBackend>();
						return new SemanticKernelBackend(kernel, backendLogger);
					});
				});
		}

		/// <summary>
		/// Builds the service graph for the given deployment and starts feature initialization.
		/// </summary>
		private void InitializeWithConfig(string deploymentName, string endpoint, string apiKey,
			string? modelVersion = null, Action<IServiceCollection>? postConfigure = null)
		{
			// A null controller is allowed here. Every later use of it inside this method is
			// guarded.
			var controller = GetComponent<AssistantController>();

			// Create typed configuration
			// Backend selection via LLM:Provider; endpoint/apiKey from server
			// NO hardcoded model, endpoint, or API version values
			var configData = new Dictionary<string, string>
			{
				["LLM:Provider"] = "Proxy",
				["LLM:DeploymentName"] = deploymentName,
				["LLM:Endpoint"] = endpoint,
				["LLM:ApiKey"] = apiKey,
				["LLM:MaxHistory"] = "20",
				["LLM:Persona"] = "Tessa",
				// Enable thinking channel display
				["LLM:ThinkingChannelEnabled"] = "true",
				// The shoebox host is the allowed POST host.
				["WebTools:AllowedPostHosts:0"] = new Uri(ShoeboxBaseUrl).Host
			};

			// The server-supplied deployment and endpoint go only into this in-memory
			// configuration. The LLM and WebTools sections are read from it below.
			var configuration = new ConfigurationBuilder()
				.AddInMemoryCollection(configData)
				.Build();

			// Build service collection
			var services = new ServiceCollection();
			services.AddSingleton<IConfiguration>(configuration);

			// CRITICAL: Register ILoggerFactory FIRST - Common services require it
			var loggerFactoryControl = this.GetSingleInstanceComponent<LoggerFactoryControl>(createInResourcesIfMissing: true, createAsChildIfMissing: true);
			// The logger factory is registered before any feature registration. Services added
			// next resolve ILoggerFactory when they are constructed.
			services.AddSingleton(loggerFactoryControl.Factory);

			// CRITICAL: Register generic ILogger<T> for session services that depend on it
			services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));

			services.AddWorkspace();

			services.AddGit();

			// Persistent user memory
			services.AddLocalUserMemory(options => options.ConsentTtl = MemoryConsentText.GrantLasts);

			// Third-party guidance files
			services.AddThirdPartyInstructions();

			// Localization/consent services, stored under the user profile.
			var consentRoot = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".ifa", "consent");
			// Consent data lives under the user profile, outside the project, so it persists
			// across runs and builds.
			services.AddWorkspaceLocalization(consentRoot);

			services.AddSingleton<IConsentBroker, PersonaConsentBroker>();

			// Tool approval: policy map, broker and manager
			services.AddSingleton<ToolApprovalPolicyMap>();
			services.AddSingleton<ToolApprovalBroker>();
			// The manager is built from a factory so the policy map's overrides are taken from the
			// resolved singleton map.
			services.AddSingleton<ToolApprovalManager>(sp =>
				new ToolApprovalManager(
					sp.GetRequiredService<ToolApprovalBroker>(),
					sp.GetRequiredService<ToolApprovalPolicyMap>().ToOverrides()));

			services.AddCoreTools();
			services.AddRoles();
			services.AddWebTools(configuration.GetSection("WebTools"));

			// Register POST tools (shoebox)
			var shoeboxHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
			// The response body is returned whatever the status code. The caller has to judge the
			// content.
			async Task<string?> shoeboxPost(string url, string json, CancellationToken ct)
			{
				using var content = new StringContent(json, Encoding.UTF8, "application/json");
				var resp = await shoeboxHttp.PostAsync(url, content, ct).ConfigureAwait(false);
				return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
			}
			var shoeboxBaseUrl = ShoeboxBaseUrl;
			// All three shoebox tools share one context and session, so state from MakeShoebox is
			// visible to Run and Share.
			var shoeboxContext = new ShoeboxToolContext(new ShoeboxSession(), new ShoeboxPost(shoeboxPost), shoeboxBaseUrl);
			services.AddSingleton<ITool>(new MakeShoeboxTool(shoeboxContext));
			services.AddSingleton<ITool>(new RunShoeboxTool(shoeboxContext));
			services.AddSingleton<ITool>(new ShareShoeboxTool(shoeboxContext));

			// When the controller's Reset runs, also clear the shoebox session.
			if (controller != null)
				controller.SessionCleared += shoeboxContext.Session.Clear;

			// ================================================================
			// PREFERENCE TOOL REGISTRATION
			// Register GetPreferences/SetPreference if a UIThreadRunner is available
			// ================================================================
			var uiThreadRunner = this.GetSingleInstanceComponent<UIThreadRunner>(createInResourcesIfMissing: false, createAsChildIfMissing: false);
			// The preference tools need the UI thread runner to touch the manager. Without it they
			// are not registered at all.
			if (uiThreadRunner != null)
			{
				var preferenceGateway = new PreferenceToolGateway(null, null);
				// The manager is looked up on every call, so one created after startup is still
				// found.
				Func<PreferencesManagerControl?> managerResolver = () =>
					this.GetSingleInstanceComponent<PreferencesManagerControl>(createInResourcesIfMissing: false, createAsChildIfMissing: false);
				services.AddSingleton<ITool>(new GetPreferencesTool(managerResolver, uiThreadRunner, preferenceGateway));
				services.AddSingleton<ITool>(new SetPreferenceTool(managerResolver, uiThreadRunner, preferenceGateway));
			}
			else
			{
				Debug.LogWarning("[AssistantBootstrapper] UIThreadRunner not found; GetPreferences and SetPreference will not be available.");
			}

			// Diagnostic: log configured WebPost allowlist at startup
			var configuredAllowlist = configuration.GetSection("WebTools:AllowedPostHosts")
				.GetChildren().Select(c => c.Value ?? string.Empty).Where(v => !string.IsNullOrEmpty(v)).ToArray();
			// This logs the allowlist exactly as the configuration section holds it. Empty entries
			// are dropped before the count.
			Debug.Log(configuredAllowlist.Length > 0
				? $"<color=#888888>[WebPost]</color> allowlist: {string.Join(", ", configuredAllowlist)}"
				: "<color=#888888>[WebPost]</color> allowlist: unrestricted — any host may be posted to");

			// Domain packs and the attributor that tracks which pack is active.
			_packs = CreatePacks();
			// The attributor has to exist before the pack routing and the composer, which both
			// capture it.
			_packAttributor = new PackAttributor(_packs, HomePackId);
			// This local is captured by the lambdas below. It keeps pointing at this attributor
			// even if the field is later replaced.
			var packAttributor = _packAttributor;
			services.AddPackRouting(packAttributor);

			// Register agent skills
			services.AddSkills()
				.AddProblemSolvingSkill()       // First (execution engine)
				.AddAdversarySkill()            // Second (adversarial critic)
				.AddNasaSeSkill()               // Third (systems engineering lifecycle)
				.AddPromptEngineeringSkill()    // I/O specification
				.AddRedTeamSkill()              // Red team / blue team threat modeling
				.AddEngTeamSkill()              // Cross-functional specialist team
				.FinalizeSkills();

			// Register context preservation for long conversations
			services.AddContextPreservation(opts =>
			{
				// The last 10 messages stay verbatim within a 128000-token window. Older ones are
				// summarized in epochs of 15, with each summary capped at 1500 tokens.
				opts.ActiveWindowSize = 10;
				opts.ContextWindowTokens = 128000;
				opts.MaxSummaryTokens = 1500;
				opts.SummaryEpochSize = 15;
			});

			// ================================================================
			// SPEECH + SESSION FEATURE REGISTRATION
			// ================================================================
			var tts = GetComponent<TextToSpeechControl>();
			// Speech features register only when a TextToSpeechControl sits on this GameObject.
			if (tts != null)
			{
				// Register ITextToSpeech for services that need TTS
				services.AddSingleton<ITextToSpeech>(tts);

				// Register VoiceTool with lazy resolution of dependencies so logger is available
				services.AddSingleton<ITool>(sp =>
				{
					// Resolved lazily so the logger factory from the container is available when
					// VoiceTool is built.
					var textToSpeech = sp.GetRequiredService<ITextToSpeech>();
					var loggerFactory = sp.GetService<ILoggerFactory>();
					var logger = loggerFactory?.CreateLogger<VoiceTool>();
					return new VoiceTool(
						textToSpeech,
						newVoice => logger?.LogInformation("Voice changed to: {Voice}", newVoice),
						logger
					);
				});
			}

			services.AddSessionPersistence(options =>
			{
				// Up to 50 messages are replayed on restore. Sessions are kept for 30 days.
				options.MaxReplayMessages = 50;
				options.RetentionDays = 30;
			});

			// ================================================================
			// POST-REGISTRATION SERVICE CONFIGURATION
			// Allow derived classes to add app-specific services
			// ================================================================
			ConfigureServices(services);

			// ================================================================
			// PROMPT FEATURE REGISTRATION
			// Registers English prompt provider for tool descriptions
			// ================================================================
			services.AddPrompts(new EnglishPromptProvider());

			// ================================================================
			// SHELL DIRECTIVE
			// ================================================================
			services.AddSingleton<IF.AI.Assistant.Abstractions.Directives.IShellDirective, UnityShellDirective>();

			var packsLogger = loggerFactoryControl.Factory.CreateLogger("IF.Unity.Assistant.Packs");

			// A cleared session sends the pack attribution back to the home pack.
			if (controller != null)
				controller.SessionCleared += packAttributor.Reset;

			services.AddPackComposer(new PackComposer(
				_packs,
				new PlaceLayer(
					() => controller != null ? controller.PlaceBrief : string.Empty,
					() => controller != null ? controller.BuildCommandHelp() : string.Empty,
					_glossary.BuildPlaceSection(),
					new[] { SpokenChannelRule }),
				() => packAttributor.Current,
				inner: null,
				warn: message => packsLogger.LogWarning(message),
				info: message => packsLogger.LogInformation(message)));

			// Options apply in this order: LLM section, base values, ConfigureAssistantOptions,
			// then the core floor.
			services.AddAssistantMind(configuration.GetSection("LLM"), opts =>
			{
				opts.Persona = Persona.TessaBase;
				opts.ThinkingChannelEnabled = true;
				opts.EnableLocalizationDocument = false;
				ConfigureAssistantOptions(opts);
				// The core floor is applied last, whatever else set the options.
				TessaRegistration.ApplyCoreFloor(opts);
			});

			// Agent orchestration: spawn a fresh assistant with a focused task.
			services.AddAgentOrchestration(builder =>
			{
				// At most 3 spawned agents run at once. Tool permissions come from the two lists
				// in ToolApprovalPolicyMap.
				builder
				.WithDefaultBackendFromServices()
				.WithToolsFromServices()
				.AllowToolsAtFullPermission(IF.Unity.Assistant.Tools.ToolApprovalPolicyMap.ReadsThatAreOurs.ToArray())
				.AllowToolsAtReadOnlyPermission(IF.Unity.Assistant.Tools.ToolApprovalPolicyMap.ReadsOnly.ToArray())
				.WithMaxConcurrentAgents(3);
			});

			// ================================================================
			// POST-CONSTRUCTION HOOK
			// Lets the caller add or replace services before the provider is built.
			// ================================================================
			postConfigure?.Invoke(services);

			// This runs after postConfigure so that every tool registration, including late ones,
			// is covered.
			IF.Unity.Assistant.Tools.UntrustedToolOutput.MarkAll(services);

			// ================================================================
			// BUILD SERVICE PROVIDER
			// ================================================================
			try
			{
				// A failure to build the provider is logged here and stops initialization. Nothing
				// else is set up.
				_serviceProvider = services.BuildServiceProvider();

				// Run async feature initialization in a coroutine, then complete synchronously
				StartCoroutine(this.RunAsyncInCoroutine(InitializeFeaturesAsync(),
					() => CompleteInitialization(controller, deploymentName, endpoint, modelVersion)));
			}
			catch (Exception e)
			{
				Debug.LogException(e, this);
			}
		}

		/// <summary>
		/// Initialize async features, then resolve the default workspace.
		/// </summary>
		private async Task InitializeFeaturesAsync()
		{
			// Features are initialized one at a time, in registration order, each awaited before
			// the next.
			var features = _serviceProvider.GetServices<IAssistantFeature>();
			foreach (var feature in features)
				await feature.InitializeAsync(_serviceProvider).ConfigureAwait(false);

			var manager = _serviceProvider.GetService<IUnifiedWorkspaceManager>()
				?? throw new InvalidOperationException(
					"AssistantBootstrapper requires an IUnifiedWorkspaceManager registered in DI.");
			var workspaces = await manager.ListAllAsync().ConfigureAwait(false);
			// Initialization needs a workspace with the exact id "default". Without one this
			// throws and the conversation is never spawned.
			_defaultWorkspace = workspaces.FirstOrDefault(w => w.Id == "default")
				?? throw new InvalidOperationException(
					"No 'default' workspace registered. Configure AutoRegister or call RegisterExternalAsync.");
		}

		/// <summary>
		/// Complete initialization after features are ready.
		/// Called from the coroutine after InitializeFeaturesAsync() completes.
		/// </summary>
		private void CompleteInitialization(AssistantController? controller, string deploymentName, string endpoint, string? modelVersion)
		{
			try
			{
				// Connect the consent panel before the first turn can ask.
				ConnectPersonaConsentPanel();

				// Connect the approval panel for tools that need the user's approval.
				ConnectToolApprovalPanel();

				// Spawn the conversation for the default workspace asynchronously.
				var mind = _serviceProvider.GetRequiredService<IAssistantMind>();
				// The spawn runs asynchronously. Its failure is only logged, which leaves the
				// shell unset.
				StartCoroutine(this.RunAsyncInCoroutine(mind.SpawnTrainAsync(_defaultWorkspace), assistant =>
					CompleteInitializationWithTrain(assistant, controller, deploymentName, endpoint, modelVersion),
					exception =>
					{
						Debug.LogException(exception, this);
					}));
			}
			catch (Exception e)
			{
				Debug.LogException(e, this);
			}

		}

		private void ConnectPersonaConsentPanel()
		{
			var broker = _serviceProvider.GetService<IConsentBroker>() as PersonaConsentBroker;
			if (broker == null)
				return;

			var panel = this.GetSingleInstanceComponent<PersonaConsentModalControl>(createAsChildIfMissing: true);
			if (panel == null)
			{
				// Without the panel, the broker stays unconnected.
				Debug.LogWarning("SP-066: no PersonaConsentModalControl in scene; persona localization consent will be denied.");
				return;
			}

			broker.Connect((request, onDecision) =>
				panel.Show(request.Purpose, request.PayloadPreview, onDecision));
		}

		private void ConnectToolApprovalPanel()
		{
			var broker = _serviceProvider.GetService<ToolApprovalBroker>();
			if (broker == null)
				return;

			var panel = this.GetSingleInstanceComponent<ToolApprovalModalControl>(createAsChildIfMissing: true);
			if (panel == null)
			{
				// The broker stays unconnected here, which also leaves memory confirmation
				// unconnected.
				Debug.LogWarning("[AssistantBootstrapper] No ToolApprovalModalControl in scene; every tool that needs approval will be denied.");
				return;
			}

			broker.Connect((request, onDecision) => panel.Show(request, onDecision));

			// The same panel asks before anything is saved to the user's memory.
			if (_serviceProvider.GetService<IConsentBroker>() is PersonaConsentBroker confirmationBroker)
				confirmationBroker.ConnectMemory(
					(question, details, onDecision) => panel.Ask("Save to your memory?", question, details, onDecision),
					panel.Withdraw);
		}

		private void CompleteInitializationWithTrain(IAssistant assistant, AssistantController controller, string deploymentName, string endpoint, string? modelVersion)
		{
			// A null spawn result stops initialization and leaves the shell unset.
			if (assistant == null)
			{
				Debug.LogError("SP-066: train spawn produced no assistant; aborting initialization.");
				return;
			}

			try
			{
				var textToSpeech = GetComponent<TextToSpeechControl>();
				var chatLoggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
				var audioPlayerLogger = chatLoggerFactory.CreateLogger("AudioPlayer");
				var audioPlayer = GetOrCreateAudioPlayer(textToSpeech, audioPlayerLogger);

				// Chunks break at sentences and hold at least 100 characters. Buffered text is
				// flushed after at most 15000 ms.
				var chunkingOptions = new VoiceChunkingOptions
				{
					// Sentence: between-sentence pauses hide per-chunk TTS latency.
					Mode = ChunkingMode.Sentence,
					MinChunkLength = 100,
					MaxBufferTimeMs = 15000,
				};

				var streamingSpeechLogger = chatLoggerFactory.CreateLogger<StreamingSpeechSynthesizer>();
				var streamingSpeech = new StreamingSpeechSynthesizer(
					textToSpeech,
					audioPlayer,
					chunkingOptions,
					streamingSpeechLogger);
				var ttsLogger = chatLoggerFactory.CreateLogger("TTS");
				streamingSpeech.ChunkStarting += (s, e) =>
				{
					ttsLogger.LogInformation(
						"Chunk {Index} starting ({Length} chars): \"{Text}\" (last={IsLast})",
						e.ChunkIndex, e.Text.Length, TruncateForLog(e.Text, 50), e.IsLastChunk);
				};
				streamingSpeech.ChunkCompleted += (s, e) =>
				{
					ttsLogger.LogInformation("Chunk {Index} synthesized", e.ChunkIndex);
				};
				streamingSpeech.SpeechCompleted += (s, e) =>
				{
					ttsLogger.LogInformation("All speech completed");
				};

				// Wire tool execution results to the console and the controller
				assistant.ToolExecuted += (s, e) =>
				{
					// Console-only surfacing: show tool result preview in Unity console
					var resultPreview = GetToolResultPreview(e.Invocation.Result, 8, 100);
					if (!string.IsNullOrEmpty(resultPreview))
						Debug.Log($"<color=#AAAAAA>{resultPreview}</color>");

					// Forward to controller for overlay display and busy state clearing
					var resultString = e.Invocation.Result?.IsSuccess == true
						? e.Invocation.Result?.Value?.ToString() ?? string.Empty
						: e.Invocation.Result?.Error ?? e.Invocation.Result?.Value?.ToString() ?? string.Empty;
					// Success defaults to false when there is no result.
					controller?.OnToolResult(e.Invocation.ToolName, resultString, e.Invocation.Result?.IsSuccess ?? false);
				};

				// Wire action completion events for the activity feed
				if (assistant is IF.AI.Assistant.Core.Assistant concreteAssistant)
				{
					concreteAssistant.ActionCompleted += (s, e) =>
					{
						var icon = GetActionIcon(e.Action.Category);
						var status = e.Action.Success ? "" : " <color=#FF8888>[FAILED]</color>";
						var duration = e.Action.Duration.HasValue
							? $" <color=#888888>({e.Action.Duration.Value.TotalMilliseconds:F0}ms)</color>"
							: "";
						// The description is sanitized first, then its URLs become clickable links.
						var descText = FormatLinksForConsole(UntrustedText.ForRichText(e.Action.Description));
						Debug.Log($"<color=#FFCC66>[Action]</color> {icon} {descText}{status}{duration}");
					};
				}

				// Initialize shell with TTS only
				var sessionManager = _serviceProvider.GetService<ISessionManager>();

				// This is published before the shell is created and before the controller gets it.
				_shellAssistant = assistant;
				_shell = new UnityShell(assistant, null, streamingSpeech, sessionManager);

				LogConfiguredTools(chatLoggerFactory, deploymentName, endpoint, modelVersion);

				// Event wiring
				_shell.OnProcessing += OnAssistantProcessing;
				_shell.OnProcessed += OnAssistantProcessed;
				_shell.OnError += OnAssistantError;

				// Set shell in controller
				controller.SetShell(_shell);

				// Fill in the user's name before the first turn. Not awaited.
				TellConversationWhoTheUserIsAsync(_shellAssistant);

				// The identity is published only after the controller field is stored, because
				// PublishSessionIdentity returns early without it.
				_pendingIdentityTrain = assistant;
				_controller = controller;
				if (_pendingIdentityTrain != null)
				{
					PublishSessionIdentity(_pendingIdentityTrain, _defaultWorkspace);
					_pendingIdentityTrain = null;
				}

				_streamingSpeech = streamingSpeech;
				_loggerFactory = chatLoggerFactory;

				_contextApplicator = FindFirstObjectByType<ContextApplicatorControl>();
				// This starts as the most recent conversation id for the default workspace and is
				// updated on every switch.
				_focusedTrainId = ResolveTrainId(_defaultWorkspace);

				var shellDirective = _serviceProvider.GetService<IF.AI.Assistant.Abstractions.Directives.IShellDirective>() as UnityShellDirective;
				if (shellDirective != null)
				{
					var growl = this.GetSingleInstanceComponent<GrowlManagerControl>(createAsChildIfMissing: true);
					shellDirective.Connect(
						rebindAsync: RebindShellAsync,
						showNotification: (text, urgency) => growl?.AddNotification(ToolApprovalWords.FromTessa(UntrustedText.ForRichText(text))),
						surfaceInline: (text, trainId) =>
						{
							Debug.Log($"<color=#888888>[inline {UntrustedText.ForRichText(trainId)}] {UntrustedText.ForRichText(text)}</color>");
							return true;
						},
						getFocusedTrainId: () => _focusedTrainId);
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e, this);
			}
		}

		/// <summary>
		/// Hand the shell off to a newly selected conversation, mid-session. The swap runs on
		/// the main thread once the current turn has ended; a failure is reported back
		/// through the returned result.
		/// </summary>
		private Task<UnityShellDirective.RebindResult> RebindShellAsync(
			ConversationSwitch request,
			CancellationToken ct)
		{
			// Continuations run asynchronously so that awaiting callers never resume inline inside
			// the UI-thread callback.
			var tcs = new TaskCompletionSource<UnityShellDirective.RebindResult>(
				TaskCreationOptions.RunContinuationsAsynchronously);

			this.RunUiSafe(self =>
			{
				try
				{
					if (self._controller == null
						|| self._streamingSpeech == null
						|| self._serviceProvider == null)
					{
						tcs.TrySetResult(UnityShellDirective.RebindResult.Fail(
							"Bootstrapper not fully initialized — controller/streaming-speech not yet built."));
						return;
					}

					// The controller is stopped only when no turn is processing. A running turn is
					// left to finish.
					if (!self._controller.IsProcessing)
						self._controller.Stop();

					// Either the swap or the abandon path runs once the turn ends. Both eventually
					// call Switched or Dropped on the request.
					self._controller.AtTurnEnd(
						() => self.SwapConversation(request),
						() => self.AbandonSwitch(request));

					// Ok means the swap was scheduled, not that it has completed.
					tcs.TrySetResult(UnityShellDirective.RebindResult.Ok());
				}
				catch (Exception e)
				{
					self._logger?.LogError(e, "RebindShellAsync failed for workspace '{Name}'",
						request.Workspace.Name);
					tcs.TrySetResult(UnityShellDirective.RebindResult.Fail($"Rebind failed: {e.Message}"));
				}
			});

			return tcs.Task;
		}

		/// <summary>
		/// The switch was cancelled before its turn ended. Say so and release it.
		/// </summary>
		private void AbandonSwitch(ConversationSwitch request)
		{
			_controller?.PostNotice(ConversationSwitchText.Cancelled(request.Workspace.Name));
			request.Dropped();
		}

		/// <summary>
		/// Swap the shell onto the target conversation and rewire its events — runs once the
		/// active turn has settled.
		/// </summary>
		private void SwapConversation(ConversationSwitch request)
		{
			var workspace = request.Workspace;
			var returning = false;
			var hadHistory = false;
			try
			{
				// Superseded while the turn in flight was draining.
				if (!request.StillOpen)
				{
					AbandonSwitch(request);
					return;
				}

				// The conversation shown onscreen right now.
				var incoming = _shell?.History ?? Array.Empty<ChatMessage>();
				// Returning is true when the user named this workspace in the visible history.
				// Only then does the conversation carry over.
				returning = ConversationCarry.UserNamed(incoming, workspace.Name, workspace.Id);
				// This notes existing history that is being left behind, for the notice shown
				// after the switch.
				hadHistory = !returning && incoming.Count > 0;

				// Carry the spoken lines into the target conversation.
				if (returning && request.TrainId != _focusedTrainId)
					ConversationCarry.Into(
						request.Train,
						ConversationCarry.Spoken(
							request.Spawned
								? (IEnumerable<ChatMessage>)incoming
								: ConversationCarry.SinceEntry(incoming, _lastMessageAtEntry)));

				var shoeboxContext = _serviceProvider.GetService<ISessionManager>();
				// Built synchronously on the main thread — no await between construction
				// and assignment, so no torn-state risk.
				var newShell = new UnityShell(request.Train, null, _streamingSpeech, shoeboxContext);

				// The new shell is wired before the old one is unwired, so no window exists with
				// neither shell subscribed.
				newShell.OnProcessing += OnAssistantProcessing;
				newShell.OnProcessed += OnAssistantProcessed;
				newShell.OnError += OnAssistantError;

				if (_shell != null)
				{
					_shell.OnProcessing -= OnAssistantProcessing;
					_shell.OnProcessed -= OnAssistantProcessed;
					_shell.OnError -= OnAssistantError;
				}

				_shell = newShell;
				_shellAssistant = request.Train;
				_controller.SetShell(newShell);
				_focusedTrainId = request.TrainId;
				// Marks where this conversation's own history ended. SinceEntry uses it to bound
				// the carry on the next switch back.
				_lastMessageAtEntry = request.Train.History.LastOrDefault();
			}
			catch (Exception e)
			{
				_logger?.LogError(e, "Switching to workspace '{Name}' failed", workspace.Name);
				_controller?.PostNotice(ConversationSwitchText.Failed(workspace.Name));
				request.Dropped();
				return;
			}

			// The switch is already committed by this point. Failures below are only logged, and
			// finally still reports Switched.
			try
			{
				PublishSessionIdentity(request.Train, workspace);

				TellConversationItWasSwitchedTo(_shellAssistant, returning);
				TellConversationWhoTheUserIsAsync(_shellAssistant);

				// The context applicator may not exist yet at startup; look it up again.
				if (_contextApplicator == null)
					_contextApplicator = FindFirstObjectByType<ContextApplicatorControl>();
				_contextApplicator?.RebindShell(_shell, _shellAssistant);

				// Speech queued for the old conversation is not delivered after the switch.
				var dropped = returning ? 0 : _controller.DropQueuedPrompts();
				_controller.PostNotice(ConversationSwitchText.Moved(workspace.Name, dropped, hadHistory));
			}
			catch (Exception e)
			{
				_logger?.LogError(e, "Finishing the switch to workspace '{Name}' failed", workspace.Name);
			}
			finally
			{
				request.Switched();
			}
		}

		/// <summary>
		/// Adds the remembered user name to the conversation's context, if there is one.
		/// </summary>
		private async Task TellConversationWhoTheUserIsAsync(IAssistant conversation)
		{
			try
			{
				var memory = _serviceProvider.GetService<IUserMemory>();
				if (memory == null)
					return;

				await memory.LoadAsync(CancellationToken.None);
				// The name scopes are kept only when Tell produces them.
				var scopes = UserNameNote.Tell(conversation, memory.Recall("name"));
				if (scopes.HasValue)
				{
					_userNameNote = scopes.Value.Note;
					_userNameValue = scopes.Value.Name;
				}
			}
			catch (Exception e)
			{
				_logger?.LogWarning(e, "Could not add the user's name to the conversation");
			}
		}

		/// <summary>
		/// Tells the conversation that the user just switched to it.
		/// </summary>
		private void TellConversationItWasSwitchedTo(IAssistant conversation, bool carried)
		{
			try
			{
				_switchNote = conversation.WithContext(SwitchNoteKey, carried
					? "The user just switched to this workspace and the conversation came with them. Its recent messages are in your history, said in another workspace; older ones may be gone. You can switch workspaces with OpenConversation."
					: "The user just switched to this workspace from another conversation. Its messages are not available here, so do not guess at them. You can switch workspaces with OpenConversation.");
			}
			catch (Exception e)
			{
				_logger?.LogWarning(e, "Could not add the workspace switch note");
			}
		}

		/// <summary>
		/// Publishes the conversation and workspace identity to the chat controller.
		/// </summary>
		private void PublishSessionIdentity(IAssistant train, UnifiedWorkspace workspace)
		{
			// Any missing piece skips publishing without raising an error.
			if (_controller == null || train == null || workspace == null)
				return;

			try
			{
				_controller.SetSessionIdentity(new ChatSessionIdentity
				{
					TrainId = ResolveTrainId(workspace),
					WorkspaceId = workspace.Id,
					WorkspaceName = workspace.Name,
					DisplayName = train.DisplayName
				});
			}
			catch (Exception e)
			{
				Debug.LogWarning($"Could not publish chat session identity: {e.Message}");
			}
		}

		/// <summary>
		/// The most recently active conversation id for the workspace, or empty.
		/// </summary>
		private string ResolveTrainId(UnifiedWorkspace workspace)
		{
			if (_serviceProvider == null)
				return string.Empty;

			try
			{
				var mind = _serviceProvider.GetService<IAssistantMind>();
				if (mind == null)
					return string.Empty;

				// Ordinal workspace match. The entry of the train in the shell wins, then the one
				// with the latest activity, and empty is returned when there is none.
				return mind.Catalog
					.Where(c => string.Equals(c.WorkspaceId, workspace.Id, StringComparison.Ordinal))
					.OrderByDescending(c => ReferenceEquals(mind.GetTrain(c.TrainId), _shellAssistant))
					.ThenByDescending(c => c.LastActivity)
					.Select(c => c.TrainId)
					.FirstOrDefault() ?? string.Empty;
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Overridden by derived classes to register app-specific services.
		/// Called after the base services are registered,
		/// but before the service provider is built.
		/// </summary>
		protected virtual void ConfigureServices(IServiceCollection services)
		{
			// Default: no additional services
			// Derived classes override to add tools, data contributors, etc.
		}

		/// <summary>
		/// Overridden by derived classes to customize the assistant configuration.
		/// Called after the base options are applied.
		/// </summary>
		protected virtual void ConfigureAssistantOptions(AssistantServiceOptions options)
		{
			// Default: no additional configuration
		}

		/// <summary>
		/// Log the session header with configuration details.
		/// </summary>
		private void LogConfiguredTools(ILoggerFactory loggerFactory, string deploymentName, string endpoint, string? modelVersion)
		{
			var logger = loggerFactory.CreateLogger("IF.AI.Assistant");

			// Log session header with configuration details
			logger.LogInformation("=== IF.AI.Assistant Session Started ===");
			logger.LogInformation("Deployment: {Deployment}", deploymentName);
			logger.LogInformation("Endpoint: {Endpoint}", endpoint);
			logger.LogInformation("Model Version: {ModelVersion}", modelVersion ?? "unknown");

			_logger.LogDebug("IF.AI.Assistant model version: {ModelVersion}", modelVersion ?? deploymentName);
		}

		/// <summary>
		/// Get or create AudioPlayer for text-to-speech component
		/// </summary>
		private IAudioPlayer GetOrCreateAudioPlayer(TextToSpeechControl textToSpeech, ILogger logger = null)
		{
			var audioPlayer = textToSpeech.GetComponent<UnityAudioPlayer>();
			if (audioPlayer == null)
			{
				audioPlayer = textToSpeech.gameObject.AddComponent<UnityAudioPlayer>();
			}

			// Wire logger if provided
			if (logger != null)
			{
				audioPlayer.SetLogger(logger);
			}

			return audioPlayer;
		}

		/// <summary>
		/// Get or create StreamingAudioPlayerAdapter for streaming text-to-speech
		/// </summary>
		private IStreamingAudioPlayer GetOrCreateStreamingPlayerAdapter(TextToSpeechControl textToSpeech, ILogger logger = null)
		{
			var streamingPlayer = textToSpeech.GetComponent<StreamingAudioPlayer>();
			if (streamingPlayer == null)
			{
				streamingPlayer = textToSpeech.gameObject.AddComponent<StreamingAudioPlayer>();
			}

			// Wire logger if provided
			if (logger != null)
			{
				streamingPlayer.SetLogger(logger);
			}

			return new StreamingAudioPlayerAdapter(streamingPlayer);
		}

		#region Unity Console Formatting

		/// <summary>
		/// Truncate text for log display (no word splitting - let Unity handle wrapping)
		/// </summary>
		private static string TruncateForLog(string text, int maxLength = 50)
		{
			// maxLength must be at least 3. For example, a 120-character text with maxLength 50
			// becomes 47 characters plus "...".
			if (string.IsNullOrEmpty(text)) return "";

			// Clean up for single-line display
			text = text.Replace("\n", " ").Replace("\r", "");

			// Just truncate - Unity's console handles word wrap better
			if (text.Length > maxLength)
			{
				// Newlines are removed before measuring, so the cut counts single-line characters.
				return text.Substring(0, maxLength - 3) + "...";
			}
			return text;
		}

		/// <summary>
		/// Format tool result for console preview: up to maxLines non-empty lines,
		/// links preserved but truncated, long text clipped. Returns null if nothing to show.
		/// </summary>
		private static string? GetToolResultPreview(ToolResult? result, int maxLines = 5, int maxLineLength = 80)
		{
			if (result?.Value == null) return null;

			var text = result.Value.ToString();
			if (string.IsNullOrWhiteSpace(text)) return null;

			// Split into lines and filter empty ones
			var lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
			// All-newline text splits to nothing, which yields null.
			if (lines.Length == 0) return null;

			// Take first maxLines non-empty lines, preserving link content
			var sb = new System.Text.StringBuilder();
			var displayCount = Math.Min(lines.Length, maxLines);

			for (int i = 0; i < displayCount; i++)
			{
				var line = lines[i].TrimEnd();

				// Replace angle brackets so tool output cannot inject rich-text tags.
				line = line.Replace("<", "‹").Replace(">", "›");

				// Preserve URLs for clickable links, but truncate very long URLs
				if (HasUrl(line))
				{
					sb.AppendLine(FormatLinksForConsole(line));
				}
				else
				{
					// Clip long non-link lines
					if (line.Length > maxLineLength)
						line = line.Substring(0, maxLineLength - 3) + "...";
					sb.AppendLine(line);
				}
			}

			// For 12 lines with maxLines 8, this appends "... (4 more lines)".
			if (lines.Length > maxLines)
				sb.AppendLine($"... ({lines.Length - maxLines} more lines)");

			return sb.ToString().TrimEnd();
		}

		/// <summary>Check if text contains a URL</summary>
		private static bool HasUrl(string text) =>
			!string.IsNullOrEmpty(text) && Regex.IsMatch(text, "https?://[^\\s<>\"']+");

		/// <summary>Format links for Unity console with clickable, truncated URLs</summary>
		private static string FormatLinksForConsole(string text)
		{
			if (string.IsNullOrEmpty(text)) return text;

			return Regex.Replace(text, "(https?://[^\\s<>\"']+)", m =>
			{
				var url = m.Value;
				// The href keeps the full URL. Only the visible text is shortened.
				var sanitizedUrl = url.Replace("\"", "%22"); // Escape quotes in href
				return $"<link=\"{sanitizedUrl}\"><color=#66AAFF><u>{TruncateUrl(url)}</u></color></link>";
			});
		}

		/// <summary>Truncate URL for display while keeping it functional for clicks</summary>
		private static string TruncateUrl(string url, int maxLength = 60)
		{
			// URLs of 60 characters or fewer are shown whole.
			if (url.Length <= maxLength) return url;

			try
			{
				var uri = new Uri(url);
				var prefix = uri.Scheme + "://";
				var host = uri.Host;
				var basePart = prefix + host;

				// If scheme, "://" and host take 20 characters, 60 - 20 - 3 leaves 37 characters
				// of path and query.
				var remaining = maxLength - basePart.Length - 3; // 3 for "..."
				if (remaining > 5 && uri.PathAndQuery.Length > 0)
				{
					var path = uri.PathAndQuery.Substring(0, Math.Min(remaining, uri.PathAndQuery.Length));
					return basePart + path + "...";
				}
				return basePart + "...";
			}
			catch
			{
				// An unparseable URL is cut to maxLength - 3 characters plus "...".
				return url.Substring(0, maxLength - 3) + "...";
			}
		}

		/// <summary>
		/// Get icon for action category
		/// </summary>
		private static string GetActionIcon(ActionCategory category)
		{
			return category switch
			{
				ActionCategory.Search => "<color=#66CCFF>[Search]</color>",
				ActionCategory.Read => "<color=#88DDAA>[Read]</color>",
				ActionCategory.Write => "<color=#FFAA66>[Write]</color>",
				ActionCategory.Transform => "<color=#DDAAFF>[Calc]</color>",
				ActionCategory.Remember => "<color=#FFDD66>[Save]</color>",
				ActionCategory.Recall => "<color=#AADDFF>[Recall]</color>",
				ActionCategory.Plan => "<color=#DDDDAA>[Plan]</color>",
				ActionCategory.Create => "<color=#88FF88>[Create]</color>",
				ActionCategory.Update => "<color=#FFCC88>[Update]</color>",
				ActionCategory.Delete => "<color=#FF8888>[Delete]</color>",
				ActionCategory.Web => "<color=#88CCFF>[Web]</color>",
				ActionCategory.DevOps => "<color=#CC99FF>[DevOps]</color>",
				ActionCategory.Time => "<color=#AAAAAA>[Time]</color>",
				ActionCategory.Config => "<color=#FF99CC>[Voice]</color>",
				_ => "<color=#CCCCCC>[>]</color>"
			};
		}

		#endregion

		/// <summary>
		/// Handle assistant processing started event
		/// </summary>
		private void OnAssistantProcessing()
		{
		}

		/// <summary>
		/// Handle assistant processing completed event
		/// </summary>
		private void OnAssistantProcessed(string response)
		{
		}

		/// <summary>
		/// Handle assistant error event
		/// </summary>
		private void OnAssistantError(string error)
		{
			_logger.LogWarning("Assistant error: {Error}", error);
		}

		/// <summary>
		/// Cleanup on disable
		/// </summary>
		protected override void OnDisable()
		{
			base.OnDisable();

			// A conversation switch still waiting out a turn must not outlive the bootstrapper.
			if (_controller != null) _controller.DiscardHeldSwitch();

			// The listeners are removed whether or not they were ever added.
			if (ConfigurationProvider != null)
			{
				ConfigurationProvider.OnLoaded.RemoveListener(OnConfigLoaded);
				ConfigurationProvider.OnFailed.RemoveListener(OnConfigFailed);
			}

			// Unwire events
			if (_shell != null)
			{
				_shell.OnProcessing -= OnAssistantProcessing;
				_shell.OnProcessed -= OnAssistantProcessed;
				_shell.OnError -= OnAssistantError;

				// The shell is disposed after its handlers are removed. A later switch then finds
				// it null.
				_shell.Dispose();
				_shell = null;
				_shellAssistant = null;
			}

			if (_serviceProvider != null)
			{
				// A provider that was already disposed is tolerated. The field is cleared in
				// either case.
				try { _serviceProvider.Dispose(); }
				catch (InvalidOperationException) { /* already disposed */ }
				_serviceProvider = null;
			}
		}
	}
}
