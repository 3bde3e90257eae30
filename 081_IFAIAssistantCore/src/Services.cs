/*
 * Supplies an Agent tool that runs a task in a separate Assistant with a filtered tool set. It
 * also provides a consent broker that turns host panel callbacks into awaitable answers, plus
 * small registration helpers for localization, prompts and a default personality.
 * AddAgentOrchestration captures one AgentOrchestrationBuilder. The AgentTool built from it
 * resolves the backend, tools and options from the container on every call, and a semaphore sized
 * from the builder caps how many agents run at once. The broker keeps whichever callbacks were
 * connected last, and both of its requests go through Ask, which completes on the first answer or
 * on cancellation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Consent;
using IF.AI.Assistant.Abstractions.Personality;
using IF.AI.Assistant.Core.Features;
using IF.AI.Assistant.Prompts;
using Microsoft.Extensions.DependencyInjection;

namespace IF.AI.Assistant.Core.Agents
{
    public sealed class AgentParameters
    {
        [Description("The focused task for the agent")] public string Task { get; set; }
    }

    /// <summary>Runs a focused task in a fresh conversation with only the tools it is allowed.</summary>
    public sealed class AgentTool : ToolBase<AgentParameters>
    {
        private readonly IServiceProvider _services;
        private readonly AgentOrchestrationBuilder _options;
        /// <summary>
        /// The number of agents allowed to run together. It is at least one, even when the builder
        /// holds zero or a negative value.
        /// </summary>
        private readonly SemaphoreSlim _slots;

        public AgentTool(IServiceProvider services, AgentOrchestrationBuilder options)
        {
            _services = services; _options = options; _slots = new SemaphoreSlim(Math.Max(1, options.MaxConcurrentAgents));
        }

        public override string Name => "Agent";
        public override string Description => "Hand a focused task to a fresh agent that can only read; returns its answer.";

        public override async Task<ToolResult> ExecuteAsync(AgentParameters parameters, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(parameters?.Task)) return ToolResult.Failure("No task was given.");
            // A zero timeout means callers do not queue: when every slot is taken, the call fails
            // at once. The message shows the configured number.
            if (!await _slots.WaitAsync(0, cancellationToken).ConfigureAwait(false))
                return ToolResult.Failure($"{_options.MaxConcurrentAgents} agents are already running.");
            // The try starts only after a slot is acquired, so the finally block releases only
            // slots that were actually taken.
            try
            {
                // The union of both name lists, compared ordinally, so tool names must match case
                // exactly.
                var allowed = new HashSet<string>(_options.FullPermission.Concat(_options.ReadOnlyPermission), StringComparer.Ordinal);
                // Without WithToolsFromServices the agent gets no tools at all. Names that match
                // no registered tool are simply ignored.
                var tools = _options.ToolsFromServices ? _services.GetServices<ITool>().Where(t => allowed.Contains(t.Name)) : Enumerable.Empty<ITool>();
                // The agent gets no id, workspace or personality provider. It shares the
                // registered AssistantServiceOptions, or gets null if none is registered.
                var agent = new Assistant(null, null, _services.GetRequiredService<IAssistantBackend>(), tools, null,
                    _services.GetService<AssistantServiceOptions>());
                var reply = new StringBuilder();
                // The task is sent as the only message, and every streamed chunk is appended to
                // form one answer.
                await foreach (var chunk in agent.ProcessStreamingAsync(new[] { new Abstractions.Session.TextContent(parameters.Task) }, cancellationToken))
                    reply.Append(chunk);
                return ToolResult.Success(reply.ToString());
            }
            finally
            {
                // Runs on success, failure or cancellation, so a slot is never held after the call
                // ends.
                _slots.Release();
            }
        }
    }

    /// <summary>
    /// Fluent settings that AgentTool reads when it is constructed and on each call.
    /// </summary>
    public sealed class AgentOrchestrationBuilder
    {
        internal bool ToolsFromServices;
        internal bool DefaultBackend;
        internal string[] FullPermission = Array.Empty<string>();
        internal string[] ReadOnlyPermission = Array.Empty<string>();
        internal int MaxConcurrentAgents = 1;

        public AgentOrchestrationBuilder WithDefaultBackendFromServices() { DefaultBackend = true; return this; }
        public AgentOrchestrationBuilder WithToolsFromServices() { ToolsFromServices = true; return this; }
        /// <summary>
        /// A null list becomes empty, and each call replaces the previous list rather than adding
        /// to it.
        /// </summary>
        public AgentOrchestrationBuilder AllowToolsAtFullPermission(string[] names) { FullPermission = names ?? Array.Empty<string>(); return this; }
        public AgentOrchestrationBuilder AllowToolsAtReadOnlyPermission(string[] names) { ReadOnlyPermission = names ?? Array.Empty<string>(); return this; }
        public AgentOrchestrationBuilder WithMaxConcurrentAgents(int count) { MaxConcurrentAgents = count; return this; }
    }

    public static class AgentServiceCollectionExtensions
    {
        public static IServiceCollection AddAgentOrchestration(this IServiceCollection services, Action<AgentOrchestrationBuilder> configure)
        {
            var builder = new AgentOrchestrationBuilder();
            configure?.Invoke(builder);
            // The builder is configured once, here at registration, and the tool keeps that same
            // instance.
            return services.AddSingleton<ITool>(sp => new AgentTool(sp, builder));
        }
    }
}

namespace IF.AI.Assistant.Core.Localization
{
    public static class MemoryConsentText
    {
        /// <summary>How long a "yes, save to my memory" holds before the user is asked again.</summary>
        public static readonly TimeSpan GrantLasts = TimeSpan.FromMinutes(30);
    }

    /// <summary>
    /// Asks the user through the host's panels: localization consent (<see cref="Connect"/>) and saving to
    /// memory (<see cref="ConnectMemory"/>). With no panel connected the answer is no.
    /// </summary>
    public sealed class PersonaConsentBroker : IConsentBroker
    {
        /// <summary>
        /// Each panel callback receives an answer callback to invoke with the user's choice. A
        /// later Connect replaces the earlier one.
        /// </summary>
        private Action<ConsentRequest, Action<bool>> _ask;
        private Action<string, string, Action<bool>> _askMemory;
        /// <summary>
        /// Set only through ConnectMemory, but Ask invokes it when any pending question is
        /// cancelled.
        /// </summary>
        private Action _withdraw;

        public void Connect(Action<ConsentRequest, Action<bool>> ask) => _ask = ask;

        public void ConnectMemory(Action<string, string, Action<bool>> ask, Action withdraw)
        {
            _askMemory = ask;
            _withdraw = withdraw;
        }

        /// <summary>
        /// With no panel connected, Ask receives null and the answer is false.
        /// </summary>
        public Task<bool> RequestAsync(ConsentRequest request, CancellationToken cancellationToken)
            => Ask(_ask == null ? null : answer => _ask(request, answer), cancellationToken);

        public Task<bool> ConfirmMemoryAsync(string question, string details, CancellationToken cancellationToken)
            => Ask(_askMemory == null ? null : answer => _askMemory(question, details, answer), cancellationToken);

        private async Task<bool> Ask(Action<Action<bool>> ask, CancellationToken cancellationToken)
        {
            // Returns no without showing anything to the user.
            if (ask == null) return false;
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread where the host invokes the answer callback.
            var answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult lets only the first answer count. A second answer, or one arriving
            // after cancellation, is ignored.
            ask(yes => answered.TrySetResult(yes));
            // Cancellation calls the withdraw action and resolves the question as no. If the token
            // is already cancelled, this happens immediately. The registration is disposed once
            // the answer is read.
            using (cancellationToken.Register(() => { _withdraw?.Invoke(); answered.TrySetResult(false); }))
                return await answered.Task.ConfigureAwait(false);
        }
    }

    /// <summary>Where consented localization documents are kept.</summary>
    public sealed class WorkspaceLocalization
    {
        public WorkspaceLocalization(string root) { Root = root; }
        public string Root { get; }
    }

    public static class LocalizationServiceCollectionExtensions
    {
        public static IServiceCollection AddWorkspaceLocalization(this IServiceCollection services, string root)
        {
            // The folder is created at registration time, before the container is built.
            Directory.CreateDirectory(root);
            return services.AddSingleton(new WorkspaceLocalization(root));
        }
    }
}

namespace IF.AI.Assistant.Core.Prompts
{
    public static class PromptServiceCollectionExtensions
    {
        public static IServiceCollection AddPrompts(this IServiceCollection services, IPromptProvider provider)
            => services.AddSingleton(provider ?? throw new ArgumentNullException(nameof(provider)));
    }
}

namespace IF.AI.Assistant.Core.Personality
{
    /// <summary>The library's own persona text.</summary>
    public sealed class DefaultPersonalityProvider : IPersonalityProvider
    {
        /// <summary>
        /// The persona argument is not used. Workspace rules are appended on a new line only when
        /// they are not blank.
        /// </summary>
        public string BuildSystemPrompt(Persona persona, PersonalityContext context = null)
        {
            var prompt = "You are Tessa, an assistant inside this application. Use the tools you are given to answer from data.";
            return string.IsNullOrWhiteSpace(context?.WorkspaceRules) ? prompt : prompt + "\n" + context.WorkspaceRules;
        }

        public PersonalityTraits GetTraits(Persona persona) => new PersonalityTraits { Name = "Tessa" };
    }
}
