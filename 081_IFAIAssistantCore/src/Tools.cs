/*
 * Decides whether tool calls may run and supplies the basic tools: shell directives, the current
 * time, web GET and POST, plus named roles. ToolApprovalManager looks up each tool's policy, asks
 * IOperationApproval when needed and remembers approvals only for AlwaysAsk tools. DirectiveTool
 * adapts a delegate on IShellDirective into a tool, resolving the shell on each call so that a
 * client without one gets a failure result. The extension methods register these as ITool
 * singletons. AddWebTools gives the GET and POST variants the same allowed host list from
 * configuration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Directives;
using IF.AI.Assistant.Abstractions.Tools;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace IF.AI.Assistant.Core.Tools
{
    /// <summary>
    /// Decides whether a tool call may run: Safe tools run, AlwaysAsk tools ask once and may be remembered,
    /// MayTouchTheWorld tools (and tools not named) ask every time.
    /// </summary>
    public sealed class ToolApprovalManager
    {
        private readonly IOperationApproval _approval;
        /// <summary>
        /// The caller's dictionary is used as is, including its key comparer. A null dictionary
        /// becomes empty, which means every tool asks every time.
        /// </summary>
        private readonly Dictionary<string, ToolApprovalPolicy> _policies;
        /// <summary>
        /// Remembered approvals last as long as this manager instance, and names are compared
        /// case-sensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _remembered = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);

        public ToolApprovalManager(IOperationApproval approval, Dictionary<string, ToolApprovalPolicy> overrides)
        {
            _approval = approval ?? throw new ArgumentNullException(nameof(approval));
            _policies = overrides ?? new Dictionary<string, ToolApprovalPolicy>();
        }

        public ToolApprovalPolicy PolicyFor(string toolName)
            => _policies.TryGetValue(toolName ?? string.Empty, out var policy) ? policy : ToolApprovalPolicy.MayTouchTheWorld;

        public async Task<bool> IsAllowedAsync(string toolName, string arguments, string agentContext, CancellationToken cancellationToken)
        {
            var policy = PolicyFor(toolName);
            // Safe tools and tools approved earlier with Remember run without a prompt.
            if (policy == ToolApprovalPolicy.Safe || _remembered.ContainsKey(toolName)) return true;
            var outcome = await _approval.RequestApprovalAsync(new ToolInvocationRequest
            {
                ToolName = toolName,
                FullParameters = arguments,
                ParameterSummary = arguments != null && arguments.Length > 200 ? arguments.Substring(0, 200) + "…" : arguments,
                AgentContext = agentContext,
                Risk = policy == ToolApprovalPolicy.AlwaysAsk ? OperationRisk.Medium : OperationRisk.High,
            }, cancellationToken).ConfigureAwait(false);
            // Remember is honoured only for AlwaysAsk, so approving a MayTouchTheWorld tool with
            // Remember still prompts on its next call.
            if (outcome.Approved && outcome.Remember && policy == ToolApprovalPolicy.AlwaysAsk) _remembered[toolName] = true;
            return outcome.Approved;
        }
    }

    public sealed class OpenConversationParameters
    {
        [Description("Workspace name, alias or id")] public string Workspace { get; set; }
        [Description("Optional first message for the conversation")] public string InitialMessage { get; set; }
    }

    public sealed class ConversationParameters
    {
        [Description("Conversation id")] public string ConversationId { get; set; }
    }

    public sealed class TextParameters
    {
        [Description("The text")] public string Text { get; set; }
    }

    /// <summary>A tool that hands a request to the host's shell.</summary>
    public sealed class DirectiveTool<T> : ToolBase<T> where T : class, new()
    {
        /// <summary>
        /// Maps the tool's parameters onto one IShellDirective call.
        /// </summary>
        private readonly Func<IShellDirective, T, CancellationToken, ValueTask<DirectiveOutcome>> _run;
        private readonly IServiceProvider _services;

        public DirectiveTool(IServiceProvider services, string name, string description,
            Func<IShellDirective, T, CancellationToken, ValueTask<DirectiveOutcome>> run)
        {
            _services = services; Name = name; Description = description; _run = run;
        }

        public override string Name { get; }
        public override string Description { get; }

        public override async Task<ToolResult> ExecuteAsync(T parameters, CancellationToken cancellationToken = default)
        {
            // The shell is resolved on each call rather than in the constructor.
            var shell = _services.GetService<IShellDirective>();
            if (shell == null) return ToolResult.Failure("This client has no shell to do that.");
            var outcome = await _run(shell, parameters, cancellationToken).ConfigureAwait(false);
            // On refusal the shell's Reason becomes the failure text.
            return outcome.IsHonored ? ToolResult.Success("Done.") : ToolResult.Failure(outcome.Reason);
        }
    }

    public sealed class GetCurrentTimeTool : ToolBase<EmptyParameters>
    {
        public override string Name => "GetCurrentTime";
        public override string Description => "The current date and time (UTC and local).";
        public override Task<ToolResult> ExecuteAsync(EmptyParameters parameters, CancellationToken cancellationToken = default)
            => Task.FromResult(ToolResult.Success($"UTC {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}; local {DateTime.Now:yyyy-MM-dd HH:mm:ss}"));
    }

    public sealed class WebParameters
    {
        [Description("Absolute http(s) URL")] public string Url { get; set; }
        [Description("JSON body (WebPost only)")] public string Body { get; set; }
    }

    /// <summary>WebFetch (GET) and WebPost (POST JSON, only to the allowed hosts when any are set).</summary>
    public sealed class WebTool : ToolBase<WebParameters>
    {
        /// <summary>
        /// One client with a 30-second timeout is shared by every WebTool, for both GET and POST.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly bool _post;
        private readonly IReadOnlyList<string> _allowedPostHosts;

        public WebTool(bool post, IReadOnlyList<string> allowedPostHosts) { _post = post; _allowedPostHosts = allowedPostHosts; }

        public override string Name => _post ? "WebPost" : "WebFetch";
        public override string Description => _post ? "POST a JSON body to a URL and return the reply." : "GET a URL and return its text.";

        public override async Task<ToolResult> ExecuteAsync(WebParameters parameters, CancellationToken cancellationToken = default)
        {
            // Only absolute http and https URLs pass. Relative URLs and other schemes fail before
            // any request is made.
            if (!Uri.TryCreate(parameters?.Url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                return ToolResult.Failure("An absolute http(s) URL is needed.");
            // The allow list applies only to POST, and only when it is not empty. The host is
            // compared case-insensitively, ignoring port and path.
            if (_post && _allowedPostHosts.Count > 0 && !_allowedPostHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
                return ToolResult.Failure($"Posting to {uri.Host} is not allowed.");
            using var response = _post
                ? await Http.PostAsync(uri, new StringContent(parameters.Body ?? "{}", Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false)
                : await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            // The body is read whatever the status, so error replies carry their text.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Replies longer than 20000 characters are truncated to that length.
            if (text.Length > 20000) text = text.Substring(0, 20000);
            // A failed reply reports the numeric status, then the (possibly truncated) body.
            return response.IsSuccessStatusCode ? ToolResult.Success(text) : ToolResult.Failure($"{(int)response.StatusCode}: {text}");
        }
    }

    /// <summary>A named role an agent can take: its instructions.</summary>
    public sealed class AssistantRole
    {
        public string Name { get; set; }
        public string Instructions { get; set; }
    }

    public static class CoreToolsServiceCollectionExtensions
    {
        public static IServiceCollection AddCoreTools(this IServiceCollection services)
        {
            services.AddSingleton<ITool, GetCurrentTimeTool>();
            // Each directive tool is built by a factory, so it receives the container it resolves
            // the shell from.
            services.AddSingleton<ITool>(sp => new DirectiveTool<OpenConversationParameters>(sp, "OpenConversation",
                "Switch the user to a conversation in the named workspace (opens one if none).",
                (shell, p, ct) => shell.OpenConversationAsync(p.Workspace, p.InitialMessage, ct: ct)));
            services.AddSingleton<ITool>(sp => new DirectiveTool<ConversationParameters>(sp, "FocusConversation",
                "Switch the user to an open conversation by id.", (shell, p, ct) => shell.FocusConversationAsync(p.ConversationId, ct: ct)));
            // Registered under the name CloseTrain. It calls CloseConversationAsync with the given
            // id.
            services.AddSingleton<ITool>(sp => new DirectiveTool<ConversationParameters>(sp, "CloseTrain",
                "Close an open conversation by id.", (shell, p, ct) => shell.CloseConversationAsync(p.ConversationId, ct)));
            services.AddSingleton<ITool>(sp => new DirectiveTool<TextParameters>(sp, "ShowNotification",
                "Show the user a short notification.", (shell, p, ct) => shell.ShowNotificationAsync(p.Text, ct: ct)));
            services.AddSingleton<ITool>(sp => new DirectiveTool<TextParameters>(sp, "SurfaceInline",
                "Show a line in the console of this conversation.", (shell, p, ct) => shell.SurfaceInlineAsync(p.Text, null, ct: ct)));
            return services;
        }

        /// <summary>The roles agents may be given (the skills' agents use them by name).</summary>
        public static IServiceCollection AddRoles(this IServiceCollection services)
        {
            // Each role is a separate singleton registration, so resolving the whole collection
            // returns both.
            services.AddSingleton(new AssistantRole { Name = "analyst", Instructions = "Work from the evidence given; name what is missing." });
            services.AddSingleton(new AssistantRole { Name = "critic", Instructions = "Find the weakest point of the proposal and say why." });
            return services;
        }

        public static IServiceCollection AddWebTools(this IServiceCollection services, IConfigurationSection section)
        {
            // A null section or missing key gives an empty list, and blank entries are dropped.
            // With an empty list, WebPost may post to any host.
            var hosts = section?.GetSection("AllowedPostHosts").GetChildren().Select(c => c.Value)
                .Where(v => !string.IsNullOrEmpty(v)).ToList() ?? new List<string>();
            // Both tools share the one host list. Only the POST tool checks it.
            services.AddSingleton<ITool>(new WebTool(false, hosts));
            services.AddSingleton<ITool>(new WebTool(true, hosts));
            return services;
        }
    }
}
