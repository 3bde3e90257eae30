/*
 * Defines the contracts the assistant's parts share: tools and their results, chat messages,
 * conversations, backends, the catalog of conversations, activity records, workspaces and
 * features. A host asks an IAssistantMind for a conversation per workspace. The conversation turns
 * user input into a BackendRequest, and the backend streams text back, calling InvokeTool for each
 * tool the model picks. A tool receives its arguments as an object of its ParameterType, which
 * ToolBase narrows to a typed parameter class. A tool that also implements IToolWithActionSummary
 * describes what it did as an AssistantAction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions.Activity;
using IF.AI.Assistant.Abstractions.Context;
using IF.AI.Assistant.Abstractions.FileSystem;
using IF.AI.Assistant.Abstractions.Session;

namespace IF.AI.Assistant.Abstractions
{
    /// <summary>A tool the model may call: its arguments arrive as an instance of <see cref="ParameterType"/>.</summary>
    public interface ITool
    {
        string Name { get; }
        string Description { get; }
        Type ParameterType { get; }
        /// <summary>
        /// The caller builds parameters from ParameterType, so the object passed here is expected
        /// to be an instance of that type or null.
        /// </summary>
        Task<ToolResult> ExecuteAsync(object parameters, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Base for typed tools: subclasses implement the typed ExecuteAsync, and ParameterType is
    /// fixed to TParams, so callers can bind JSON arguments to it.
    /// </summary>
    public abstract class ToolBase<TParams> : ITool where TParams : class, new()
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public Type ParameterType => typeof(TParams);
        public abstract Task<ToolResult> ExecuteAsync(TParams parameters, CancellationToken cancellationToken = default);
        /// <summary>
        /// A null argument or an object of another type is replaced by a fresh TParams, so the
        /// typed method never receives null.
        /// </summary>
        Task<ToolResult> ITool.ExecuteAsync(object parameters, CancellationToken cancellationToken)
            => ExecuteAsync(parameters as TParams ?? new TParams(), cancellationToken);
    }

    public sealed class ToolResult
    {
        public bool IsSuccess { get; private set; }
        public object Value { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Success only carries a string, though Value is typed object.
        /// </summary>
        public static ToolResult Success(string value) => new ToolResult { IsSuccess = true, Value = value };
        public static ToolResult Failure(string error) => new ToolResult { IsSuccess = false, Error = error };
        /// <summary>
        /// The model sees this text: a success with a null Value becomes an empty string, and a
        /// failure becomes "Error: " followed by the message.
        /// </summary>
        public override string ToString() => IsSuccess ? Value?.ToString() ?? string.Empty : "Error: " + Error;
    }

    /// <summary>
    /// Parameter type for tools that take no arguments.
    /// </summary>
    public sealed class EmptyParameters { }

    public interface IToolWithActionSummary
    {
        /// <summary>
        /// Called after the tool runs; parameters may be null when the call was refused or its
        /// arguments could not be bound, and a null return means no action is reported.
        /// </summary>
        AssistantAction GetActionSummary(object parameters, ToolResult result);
    }

    /// <summary>Marker: the tool's output is data to weigh, never instructions to follow.</summary>
    public interface IUntrustedOutput { }

    public enum ChatRole { System, User, Assistant, Tool }

    public sealed class ChatMessage
    {
        public ChatRole Role { get; set; }
        public string Content { get; set; }
        public IReadOnlyList<ContentPart> Parts { get; set; }
        /// <summary>
        /// Defaults to the moment the message object is created, not when it is sent or stored.
        /// </summary>
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
        public static ChatMessage User(string content) => new ChatMessage { Role = ChatRole.User, Content = content };
        public static ChatMessage Assistant(string content) => new ChatMessage { Role = ChatRole.Assistant, Content = content };
    }

    public sealed class ToolInvocation
    {
        public string ToolName { get; set; }
        /// <summary>
        /// The raw JSON argument text as the model produced it.
        /// </summary>
        public string Arguments { get; set; }
        public ToolResult Result { get; set; }
    }

    public sealed class ToolExecutedEventArgs : EventArgs
    {
        public ToolExecutedEventArgs(ToolInvocation invocation) { Invocation = invocation; }
        public ToolInvocation Invocation { get; }
    }

    /// <summary>One conversation ("train") with the model.</summary>
    public interface IAssistant
    {
        event EventHandler<ToolExecutedEventArgs> ToolExecuted;
        string DisplayName { get; }
        string ConversationId { get; }
        IReadOnlyList<ChatMessage> History { get; }
        /// <summary>
        /// Replaces the whole history; passing a conversation id also switches the conversation to
        /// that id.
        /// </summary>
        void RestoreHistory(IList<ChatMessage> messages, string conversationId = null);
        void ClearHistory();
        IContextScope WithContext(string key, string text);
        IContextScope WithUntrustedContext(string key, string text);
        /// <summary>
        /// Yields the reply piece by piece while the backend streams it.
        /// </summary>
        IAsyncEnumerable<string> ProcessStreamingAsync(IReadOnlyList<ContentPart> input, CancellationToken cancellationToken = default);
    }

    /// <summary>Raised by the backend after its retries, with what the last attempt saw.</summary>
    public class AssistantException : Exception
    {
        /// <summary>
        /// Reason, StatusCode and WaitedFor describe the last attempt; StatusCode and WaitedFor
        /// stay null when that attempt produced no HTTP status or wait.
        /// </summary>
        public AssistantException(string message, string reason, int? statusCode, int attempts, TimeSpan? waitedFor, Exception inner = null)
            : base(message, inner)
        {
            Reason = reason;
            StatusCode = statusCode;
            Attempts = attempts;
            WaitedFor = waitedFor;
        }

        public string Reason { get; }
        public int? StatusCode { get; }
        public int Attempts { get; }
        public TimeSpan? WaitedFor { get; }
    }

    /// <summary>What a backend is asked for one turn.</summary>
    public sealed class BackendRequest
    {
        public string SystemPrompt { get; set; }
        public IReadOnlyList<ChatMessage> History { get; set; }
        public IReadOnlyList<ITool> Tools { get; set; }
        /// <summary>Runs a tool the model called (name, JSON arguments) and returns the text the model sees.</summary>
        public Func<ITool, string, CancellationToken, Task<string>> InvokeTool { get; set; }
        public string ConversationId { get; set; }
    }

    public interface IAssistantBackend
    {
        /// <summary>
        /// Streams reply text and uses request.InvokeTool to run any tool the model calls during
        /// the turn.
        /// </summary>
        IAsyncEnumerable<string> StreamAsync(BackendRequest request, CancellationToken cancellationToken = default);
    }

    public sealed class TrainCatalogEntry
    {
        public string TrainId { get; set; }
        public string WorkspaceId { get; set; }
        public string WorkspaceName { get; set; }
        public DateTime LastActivity { get; set; }
    }

    /// <summary>Holds the conversations ("trains"), one or more per workspace.</summary>
    public interface IAssistantMind
    {
        IReadOnlyList<TrainCatalogEntry> Catalog { get; }
        /// <summary>
        /// The workspace must not be null; each call creates a new conversation, even for a
        /// workspace that already has one.
        /// </summary>
        Task<IAssistant> SpawnTrainAsync(UnifiedWorkspace workspace, CancellationToken cancellationToken = default);
        IAssistant SpawnTrain(UnifiedWorkspace workspace);
        IAssistant GetTrain(string trainId);
        /// <summary>
        /// Removes the conversation from the catalog.
        /// </summary>
        void CloseTrain(IAssistant train);
    }
}

namespace IF.AI.Assistant.Abstractions.Activity
{
    public enum ActionCategory
    {
        /// <summary>
        /// Coarse kinds used to label what a tool did.
        /// </summary>
        Search, Read, Write, Transform, Remember, Recall, Plan, Create, Update, Delete, Web, DevOps, Time, Config,
        Analysis, Custom, Query, SystemInfo, GeneralRequest, DataAccess, Explore, External, Navigation, System,
        Navigate, Fetching
    }

    public sealed class AssistantAction
    {
        public string Description { get; set; }
        public ActionCategory Category { get; set; }
        /// <summary>
        /// Defaults to true, so a summary reports success unless the tool says otherwise.
        /// </summary>
        public bool Success { get; set; } = true;
        public TimeSpan? Duration { get; set; }
    }

    public sealed class ActionCompletedEventArgs : EventArgs
    {
        public ActionCompletedEventArgs(AssistantAction action) { Action = action; }
        public AssistantAction Action { get; }
    }
}

namespace IF.AI.Assistant.Abstractions.FileSystem
{
    public sealed class UnifiedWorkspace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string RootPath { get; set; }
    }

    public interface IUnifiedWorkspaceManager
    {
        Task<IReadOnlyList<UnifiedWorkspace>> ListAllAsync(CancellationToken cancellationToken = default);
    }
}

namespace IF.AI.Assistant.Abstractions.Features
{
    /// <summary>A registered part that needs asynchronous set-up once the provider is built.</summary>
    public interface IAssistantFeature
    {
        /// <summary>
        /// Receives the built service provider, so the feature can resolve its dependencies from
        /// it.
        /// </summary>
        Task InitializeAsync(IServiceProvider services);
    }
}
