/*
 * Runs one assistant turn on the kernel's chat completion service and streams back the reply text.
 * StreamAsync adds the turn's tools to a clone of the kernel and converts the request history with
 * ToContent. It also stores the conversation id in the execution settings under
 * ConversationIds.Key, the name ConversationIds.Read looks for. ToFunction wraps each tool so that
 * the kernel's arguments reach the tool's invoke callback as one JSON object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Backend.Proxy;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Newtonsoft.Json;
using AiSession = IF.AI.Assistant.Abstractions.Session;

namespace IF.AI.Assistant.Backend.SemanticKernel
{
    /// <summary>
    /// Runs a turn on a Semantic Kernel chat service: the turn's tools become the "Tools" plugin of a clone of the
    /// kernel, so the chat service can offer them to the model and call them back.
    /// </summary>
    public sealed class SemanticKernelBackend : IAssistantBackend
    {
        public const string PluginName = "Tools";
        private readonly Kernel _kernel;
        private readonly ILogger _logger;

        public SemanticKernelBackend(Kernel kernel, ILogger logger = null)
        {
            _kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
            _logger = logger ?? NullLogger.Instance;
        }

        public async IAsyncEnumerable<string> StreamAsync(BackendRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Cloning keeps the plugin added below on this turn's kernel only.
            var kernel = _kernel.Clone();
            // Tools are offered only when there is a callback to run them.
            if (request.Tools?.Count > 0 && request.InvokeTool != null)
                kernel.Plugins.AddFromFunctions(PluginName, request.Tools.Select(t => ToFunction(t, request.InvokeTool)));

            var history = new ChatHistory();
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt)) history.AddSystemMessage(request.SystemPrompt);
            foreach (var message in request.History ?? Array.Empty<ChatMessage>())
                history.Add(ToContent(message));

            // The id is stored even when it is null, and ConversationIds.Read then returns null.
            var settings = new PromptExecutionSettings
            {
                ExtensionData = new Dictionary<string, object> { [ConversationIds.Key] = request.ConversationId },
            };
            var chat = kernel.GetRequiredService<IChatCompletionService>();
            _logger.LogDebug("Turn with {Messages} messages and {Tools} tools", history.Count, request.Tools?.Count ?? 0);
            await foreach (var chunk in chat.GetStreamingChatMessageContentsAsync(history, settings, kernel, cancellationToken).ConfigureAwait(false))
            {
                // Chunks with empty content are skipped, so only text reaches the caller.
                if (!string.IsNullOrEmpty(chunk.Content)) yield return chunk.Content;
            }
        }

        private static ChatMessageContent ToContent(ChatMessage message)
        {
            // Any role other than system, assistant and tool maps to user.
            var role = message.Role switch
            {
                ChatRole.System => AuthorRole.System,
                ChatRole.Assistant => AuthorRole.Assistant,
                ChatRole.Tool => AuthorRole.Tool,
                _ => AuthorRole.User,
            };
            var items = new ChatMessageContentItemCollection();
            // Only image parts are carried over, with their data and MIME type; other part types
            // are dropped.
            foreach (var part in message.Parts ?? Array.Empty<AiSession.ContentPart>())
            {
                if (part is AiSession.ImageContent image) items.Add(new ImageContent(image.Data, image.MimeType));
            }
            // A text item is added when there is content or when no image was found, so every
            // message has at least one item.
            if (!string.IsNullOrEmpty(message.Content) || items.Count == 0) items.Add(new TextContent(message.Content ?? string.Empty));
            return new ChatMessageContent(role, items);
        }

        /// <summary>
        /// Parameters come from ParameterType's public, writable instance properties, named after
        /// the properties, described by their Description attribute, and all optional. At call time
        /// the kernel arguments are serialized as one JSON object of name to value, such as
        /// {"city":"Oslo"}, and passed to invoke together with the tool.
        /// </summary>
        private static KernelFunction ToFunction(ITool tool, Func<ITool, string, CancellationToken, Task<string>> invoke)
        {
            // A null ParameterType: the tool takes no parameters.
            var parameters = (tool.ParameterType?.GetProperties(BindingFlags.Public | BindingFlags.Instance) ?? Array.Empty<PropertyInfo>())
                .Where(p => p.CanWrite)
                .Select(p => new KernelParameterMetadata(p.Name)
                {
                    Description = p.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                    ParameterType = p.PropertyType,
                    IsRequired = false,
                }).ToList();
            return KernelFunctionFactory.CreateFromMethod(
                (KernelArguments arguments, CancellationToken ct) =>
                    invoke(tool, JsonConvert.SerializeObject(arguments.ToDictionary(a => a.Key, a => a.Value)), ct),
                tool.Name, tool.Description, parameters);
        }
    }
}
