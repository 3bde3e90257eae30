/*
 * Defines how tool calls are approved and what else the model may ask of the host. A
 * ToolInvocationRequest describes one call with its risk. IOperationApproval answers it with an
 * ApprovalOutcome that can be remembered for the rest of the conversation. Shell directives let
 * the model open, focus or close conversations and surface notifications, each answering with a
 * DirectiveOutcome that says whether it was honored and, if not, why. Personality, user memory and
 * consent contracts complete the set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IF.AI.Assistant.Abstractions.Tools
{
    /// <summary>
    /// Values rise with risk, so None &lt; Low &lt; Medium &lt; High can be compared directly.
    /// </summary>
    public enum OperationRisk { None, Low, Medium, High }

    public enum ToolApprovalPolicy { Safe, AlwaysAsk, MayTouchTheWorld }

    public sealed class ToolInvocationRequest
    {
        public string ToolName { get; set; }
        /// <summary>
        /// FullParameters holds the complete arguments; ParameterSummary is the short form meant
        /// for the prompt the user sees.
        /// </summary>
        public string FullParameters { get; set; }
        public string ParameterSummary { get; set; }
        public string AgentContext { get; set; }
        public OperationRisk Risk { get; set; }
    }

    public sealed class ApprovalOutcome
    {
        public bool Approved { get; private set; }
        /// <summary>Allowed once and remembered for the rest of the conversation.</summary>
        public bool Remember { get; private set; }
        /// <summary>
        /// Both factories take remember, so a refusal can be remembered for the conversation as
        /// well as an approval.
        /// </summary>
        public static ApprovalOutcome Allow(bool remember) => new ApprovalOutcome { Approved = true, Remember = remember };
        public static ApprovalOutcome Deny(bool remember) => new ApprovalOutcome { Approved = false, Remember = remember };
    }

    /// <summary>Asks the user whether a tool may run.</summary>
    public interface IOperationApproval
    {
        /// <summary>
        /// Waits for the user's answer; the token lets the caller give up on waiting.
        /// </summary>
        Task<ApprovalOutcome> RequestApprovalAsync(ToolInvocationRequest request, CancellationToken cancellationToken);
    }
}

namespace IF.AI.Assistant.Abstractions.Directives
{
    public enum DirectiveUrgency { Low, Normal, High }

    /// <summary>
    /// Carries no members, so passing one adds nothing beyond its presence.
    /// </summary>
    public sealed class SurfacingActions { }

    public sealed class DirectiveOutcome
    {
        public bool IsHonored { get; private set; }
        public string Reason { get; private set; }
        public static DirectiveOutcome Honored() => new DirectiveOutcome { IsHonored = true };
        /// <summary>
        /// A refusal leaves IsHonored false and carries the reason the model can be told.
        /// </summary>
        public static DirectiveOutcome Refused(string reason) => new DirectiveOutcome { Reason = reason };
    }

    /// <summary>What the model may ask the host's shell to do.</summary>
    public interface IShellDirective
    {
        ValueTask<DirectiveOutcome> OpenConversationAsync(string workspace, string initialMessage = null,
            DirectiveUrgency urgency = DirectiveUrgency.Normal, string directiveId = null, CancellationToken ct = default);
        ValueTask<DirectiveOutcome> FocusConversationAsync(string conversationId, DirectiveUrgency urgency = DirectiveUrgency.Normal,
            string directiveId = null, bool shouldReplace = false, CancellationToken ct = default);
        ValueTask<DirectiveOutcome> CloseConversationAsync(string conversationId, CancellationToken ct = default);
        ValueTask<DirectiveOutcome> ShowNotificationAsync(string text, DirectiveUrgency urgency = DirectiveUrgency.Normal,
            string directiveId = null, bool shouldReplace = false, SurfacingActions actions = null, CancellationToken ct = default);
        ValueTask<DirectiveOutcome> SurfaceInlineAsync(string text, string trainId, SurfacingActions actions = null,
            CancellationToken ct = default);
    }
}

namespace IF.AI.Assistant.Abstractions.Personality
{
    /// <summary>
    /// Only one persona is defined, so every prompt is built for it.
    /// </summary>
    public enum Persona { TessaBase }

    public sealed class PersonalityContext
    {
        public string WorkspaceRules { get; set; }
    }

    public sealed class PersonalityTraits
    {
        public string Name { get; set; }
    }

    public interface IPersonalityProvider
    {
        /// <summary>
        /// The context is optional; when given, its WorkspaceRules go into the prompt.
        /// </summary>
        string BuildSystemPrompt(Persona persona, PersonalityContext context = null);
        PersonalityTraits GetTraits(Persona persona);
    }
}

namespace IF.AI.Assistant.Abstractions.Memory
{
    public sealed class UserFact
    {
        public string Key { get; set; }
        public string Content { get; set; }
    }

    public interface IUserMemory
    {
        Task LoadAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Returns all facts stored under the key; LoadAsync is meant to run first so the facts are
        /// there.
        /// </summary>
        System.Collections.Generic.IEnumerable<UserFact> Recall(string key);
        Task RememberAsync(string key, string content, CancellationToken cancellationToken);
    }
}

namespace IF.AI.Assistant.Abstractions.Consent
{
    public sealed class ConsentRequest
    {
        public string Purpose { get; set; }
        public string PayloadPreview { get; set; }
    }

    /// <summary>Asks the user before personal data leaves or is kept.</summary>
    public interface IConsentBroker
    {
        /// <summary>
        /// True means the user agreed; the PayloadPreview shows them what would leave or be kept.
        /// </summary>
        Task<bool> RequestAsync(ConsentRequest request, CancellationToken cancellationToken);
    }
}
