/*
 * Adapts Semantic Kernel chat completion requests into a single proxy call, then wraps the reply
 * back into Semantic Kernel message types. For each request it converts the chat history and pulls
 * the last user message out as the primary content, along with its image parts. It also serializes
 * the kernel's plugin functions as JSON-schema tool definitions. ProxyChatClient receives a
 * callback that runs requested tools locally through the kernel, with a 30-second limit per call.
 * The constructor builds the transport and client once and relays the client's energy, retry and
 * tool events through this service's own events. The streaming path awaits one complete response
 * and yields it as a single chunk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Backend.Proxy;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Services;
using Newtonsoft.Json;

namespace IF.Unity.Assistant.Scripts.Proxy
{
    using Kernel = Microsoft.SemanticKernel.Kernel;

    /// <summary>
    /// A10.4: Custom IChatCompletionService that routes chat requests through the APM proxy.
    /// No API keys, no endpoints — just APM instance ID for auth.
    /// </summary>
    public class ChatCompletionService : IChatCompletionService, IDisposable
    {
        /// <summary>
        /// Created and owned by this service; released only through Dispose.
        /// </summary>
        private readonly ProxyChatClient _proxyClient;
        private readonly string _deploymentName;
        /// <summary>
        /// Both keys hold the deployment name, so ModelId and DeploymentName always report the same
        /// value.
        /// </summary>
        private readonly Dictionary<string, object?> _attributes;

        public event Action<string, string>? EnergyStateReceived;
        public event Action<DateTimeOffset?>? EnergyReplenishingAt;
        /// <summary>
        /// Raised from the inner client's Retrying event, carrying the attempt number and the delay
        /// before that attempt.
        /// </summary>
        public event Action<int, TimeSpan>? BackendStarting;
        public event Action<string, string>? ToolInvoking;
        public event Action<string, string>? ToolCompleted;

        public IReadOnlyDictionary<string, object?> Attributes => _attributes;

        /// <param name="clientFactory">A15.2 (J4): deferred factory replacing the former captured <c>clientAccessor()</c>
        /// <c>Func&lt;IAssistantClient&gt;</c>. The transport invokes this per call to pick up later
        /// INVESTIGATOR switches/sign-ins. See ApmProxyChatTransport.</param>
        public ChatCompletionService(
            Func<IF.APM.App.Http.Api.Client.IAssistantClient> clientFactory,
            Guid instanceSecondaryId,
            string deploymentName,
            ILogger? logger = null)
        {
            // A null deployment name throws here, before any transport or client is created.
            _deploymentName = deploymentName ?? throw new ArgumentNullException(nameof(deploymentName));
            _attributes = new Dictionary<string, object?>
            {
                ["ModelId"] = deploymentName,
                ["DeploymentName"] = deploymentName,
            };

            // The factory is passed through without being invoked, so the client is resolved later
            // by the transport rather than at construction.
            var transport = new ApmProxyChatTransport(clientFactory, instanceSecondaryId);
            _proxyClient = new ProxyChatClient(transport, deploymentName, logger);

            // Each forwarding lambda reads the outer event when it fires, so handlers subscribed
            // after construction still receive events; with no subscribers the null-conditional
            // call does nothing.
            _proxyClient.EnergyStateReceived += (state, level) => EnergyStateReceived?.Invoke(state, level);
            _proxyClient.EnergyReplenishingAt += (resetsAt) => EnergyReplenishingAt?.Invoke(resetsAt);
            _proxyClient.Retrying += (attempt, delay) => BackendStarting?.Invoke(attempt, delay);
            _proxyClient.ToolInvoking += (name, args) => ToolInvoking?.Invoke(name, args);
            _proxyClient.ToolCompleted += (name, result) => ToolCompleted?.Invoke(name, result);
        }

        public async Task<IReadOnlyList<ChatMessageContent>> GetChatMessageContentsAsync(
            ChatHistory chatHistory,
            PromptExecutionSettings? executionSettings = null,
            Kernel? kernel = null,
            CancellationToken cancellationToken = default)
        {
            // Convert SK ChatHistory to proxy format
            var (lastUserContent, historyMessages, contentParts) = ConvertChatHistory(chatHistory);

            // If there are attached content parts (images/PDFs) but no text, the proxy still needs a
            // non-empty content string to anchor the vision request — use a default directive so the
            // AI has something to respond to rather than triggering a "no content" API error.
            if (string.IsNullOrEmpty(lastUserContent))
            {
                // With neither text nor attachments, the method returns an empty list without
                // contacting the proxy.
                if (contentParts == null || contentParts.Count == 0)
                    return Array.Empty<ChatMessageContent>(); // no content at all — nothing to send

                lastUserContent = "Describe this image."; // image/PDF only — supply default directive
            }

            // Serialize kernel tools to JSON schemas for the proxy contract
            IReadOnlyList<ProxyToolDefinition>? clientTools = SerializeClientTools(kernel);

            // Tool call handler: executes tools locally via Kernel.InvokeAsync
            Func<string, string, CancellationToken, Task<string>>? handler = null;
            // SerializeClientTools returns null whenever the kernel is null, so a handler exists
            // exactly when at least one kernel function was advertised as a tool.
            if (clientTools != null && kernel != null)
            {
                handler = (name, args, ct) => InvokeToolAsync(kernel, name, args, ct);
            }

            // The conversation identifier is read from the settings' ExtensionData; with no
            // settings, null is passed.
            var response = await _proxyClient.SendAsync(
                lastUserContent,
                historyMessages,
                clientTools,
                handler,
                contentParts,
                ConversationIds.Read(executionSettings?.ExtensionData),
                cancellationToken).ConfigureAwait(false);

            // A null response yields an empty list rather than a message with null content.
            if (response == null)
                return Array.Empty<ChatMessageContent>();

            var metadata = new Dictionary<string, object?>();

            // Usage metadata is attached only when the total is positive; a response reporting
            // zero tokens leaves the metadata dictionary empty.
            if (response.TotalTokens > 0)
            {
                metadata["Usage"] = new
                {
                    PromptTokens = response.PromptTokens,
                    CompletionTokens = response.CompletionTokens,
                    TotalTokens = response.TotalTokens
                };
            }

            // The model name falls back to the deployment name when the response does not report
            // one.
            return new[]
            {
                new ChatMessageContent(
                    AuthorRole.Assistant,
                    response.Content,
                    response.Model ?? _deploymentName,
                    metadata: metadata)
            };
        }

        /// <summary>
        /// Nothing is streamed incrementally: at most one item is yielded, and only after the whole
        /// response has arrived.
        /// </summary>
        public async IAsyncEnumerable<StreamingChatMessageContent> GetStreamingChatMessageContentsAsync(
            ChatHistory chatHistory,
            PromptExecutionSettings? executionSettings = null,
            Kernel? kernel = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var (lastUserContent, historyMessages, contentParts) = ConvertChatHistory(chatHistory);

            if (string.IsNullOrEmpty(lastUserContent))
            {
                if (contentParts == null || contentParts.Count == 0)
                    yield break; // no content — nothing to stream

                lastUserContent = "Describe this image."; // image/PDF only — supply default directive
            }

            // Serialize kernel tools to JSON schemas for the proxy contract
            IReadOnlyList<ProxyToolDefinition>? clientTools = SerializeClientTools(kernel);

            Func<string, string, CancellationToken, Task<string>>? handler = null;
            if (clientTools != null && kernel != null)
            {
                handler = (name, args, ct) => InvokeToolAsync(kernel, name, args, ct);
            }

            var response = await _proxyClient.SendStreamingAsync(
                lastUserContent,
                historyMessages,
                clientTools,
                handler,
                contentParts,
                ConversationIds.Read(executionSettings?.ExtensionData),
                cancellationToken).ConfigureAwait(false);

            // Unlike the non-streaming path, an empty or missing reply yields no item at all.
            if (response != null && !string.IsNullOrEmpty(response.Content))
            {
                yield return new StreamingChatMessageContent(
                    AuthorRole.Assistant,
                    response.Content,
                    modelId: response.Model ?? _deploymentName);
            }
        }

        public void Dispose()
        {
            _proxyClient.Dispose();
        }

        /// <summary>
        /// Applied to each tool invocation on its own, linked with the caller's cancellation token.
        /// </summary>
        private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Converts SK ChatHistory to proxy message format.
        /// The last user message is extracted as the "content" for the proxy request,
        /// matching the server's approach of extracting the last user message separately.
        /// </summary>
        internal static (string? LastUserContent, List<ProxyChatMessage> History, IReadOnlyList<ProxyContentPart>? ContentParts) ConvertChatHistory(ChatHistory chatHistory)
        {
            var messages = new List<ProxyChatMessage>();
            string? lastUserContent = null;
            IReadOnlyList<ProxyContentPart>? lastUserParts = null;

            foreach (var msg in chatHistory)
            {
                // Exactly one proxy message is added per history item, so indexes in messages line
                // up with chatHistory; the backward scan below relies on this.
                messages.Add(ToProxyChatMessage(msg));
            }

            // Extract last user message as the primary content (server convention)
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                // Roles come from ToProxyChatMessage, so items with tool calls count as
                // "assistant" and unrecognized roles count as "user".
                if (messages[i].Role == "user")
                {
                    lastUserContent = messages[i].Content;
                    // For example, with history [system, user "hi", assistant "hello", user
                    // "and?"], the content becomes "and?" and the first three messages remain as
                    // history.
                    lastUserParts = ExtractContentParts(chatHistory[i]);
                    // Removing it keeps the primary content from also being sent in history; with
                    // no user message, content is null and the full history is returned.
                    messages.RemoveAt(i);
                    break;
                }
            }

            return (lastUserContent, messages, lastUserParts);
        }

        private static IReadOnlyList<ProxyContentPart>? ExtractContentParts(ChatMessageContent msg)
        {
            var imageItems = msg.Items?.OfType<ImageContent>().ToList();
            // A message without images returns null here, so a text-only message never produces
            // content parts.
            if (imageItems == null || imageItems.Count == 0) return null;

            var parts = new List<ProxyContentPart>();
            foreach (var image in imageItems)
            {
                // Prefer raw bytes (no round-trip through data URI)
                if (image.Data is { IsEmpty: false } data)
                {
                    // Raw bytes are base64-encoded directly, and a missing MIME type defaults to
                    // image/png.
                    parts.Add(ProxyContentPart.FromImage(
                        Convert.ToBase64String(data.ToArray()),
                        image.MimeType ?? "image/png"));
                }
                else if (image.Uri is not null)
                {
                    // Fallback: parse data URI from the Uri
                    var uriStr = image.Uri.ToString();
                    // Only data URIs are handled; any other URI scheme adds no part for that
                    // image.
                    if (uriStr.StartsWith("data:"))
                    {
                        var commaIdx = uriStr.IndexOf(',');
                        if (commaIdx > 0)
                        {
                            // The MIME type is the text between "data:" and the first ';', and the
                            // payload is everything after the first comma; for
                            // "data:image/jpeg;base64,AAAA" that gives "image/jpeg" and "AAAA".
                            var mimeType = uriStr.Substring(5, uriStr.IndexOf(';') - 5);
                            parts.Add(ProxyContentPart.FromImage(uriStr.Substring(commaIdx + 1), mimeType));
                        }
                    }
                }
            }

            // Only the first text item is kept, and it is placed after all image parts.
            var text = msg.Items?.OfType<TextContent>().FirstOrDefault();
            if (text?.Text is { Length: > 0 } t)
                parts.Add(ProxyContentPart.FromText(t));

            return parts.Count > 0 ? parts : null;
        }

        private static ProxyChatMessage ToProxyChatMessage(ChatMessageContent msg)
        {
            // Any role outside these four is sent as "user".
            var role = msg.Role == AuthorRole.System ? "system"
                     : msg.Role == AuthorRole.User ? "user"
                     : msg.Role == AuthorRole.Assistant ? "assistant"
                     : msg.Role == AuthorRole.Tool ? "tool"
                     : "user";

            // Handle assistant messages with tool calls
            var functionCalls = msg.Items?.OfType<FunctionCallContent>().ToList();
            // Function calls take precedence over the original role: such a message is always sent
            // as "assistant".
            if (functionCalls is { Count: > 0 })
            {
                // A missing call id gets a fresh GUID, and names use the same Plugin-Function form
                // that SerializeClientTools emits and ParseFunctionName splits.
                var toolCalls = functionCalls.Select(fc => new ProxyToolCall
                {
                    Id = fc.Id ?? Guid.NewGuid().ToString(),
                    Name = !string.IsNullOrEmpty(fc.PluginName)
                        ? $"{fc.PluginName}-{fc.FunctionName}"
                        : fc.FunctionName,
                    Arguments = fc.Arguments?.Count > 0
                        ? JsonConvert.SerializeObject(
                            fc.Arguments.ToDictionary(k => k.Key, v => v.Value as object))
                        : "{}"
                }).ToList();

                // Only the first text item accompanies the tool calls; an absent one becomes an
                // empty string.
                var text = msg.Items?.OfType<TextContent>().FirstOrDefault();
                return new ProxyChatMessage
                {
                    Role = "assistant",
                    Content = text?.Text ?? "",
                    ToolCalls = toolCalls
                };
            }

            // Handle tool result messages
            var resultContent = msg.Items?.OfType<FunctionResultContent>().FirstOrDefault();
            // Only the first function result is used; its value is sent as its ToString form, with
            // empty strings standing in for a null result or call id.
            if (resultContent != null)
            {
                return new ProxyChatMessage
                {
                    Role = "tool",
                    Content = resultContent.Result?.ToString() ?? "",
                    ToolCallId = resultContent.CallId ?? ""
                };
            }

            // Regular message — extract multimodal parts for user messages
            return new ProxyChatMessage
            {
                Role = role,
                Content = msg.Content ?? "",
                ContentParts = role == "user" ? ExtractContentParts(msg) : null
            };
        }

        /// <summary>
        /// Serializes kernel tools to JSON schema definitions for the proxy contract.
        /// </summary>
        private static IReadOnlyList<ProxyToolDefinition>? SerializeClientTools(Kernel? kernel)
        {
            // A null result here also disables the tool handler in both request methods.
            if (kernel?.Plugins == null || kernel.Plugins.Count == 0)
                return null;

            var definitions = new List<ProxyToolDefinition>();
            foreach (var plugin in kernel.Plugins)
            {
                foreach (var function in plugin)
                {
                    // For example, plugin "Weather" with function "GetForecast" is advertised as
                    // "Weather-GetForecast".
                    var fullName = plugin.Name + "-" + function.Name;
                    var properties = new Dictionary<string, object?>();
                    var required = new List<string>();

                    foreach (var param in function.Metadata.Parameters)
                    {
                        // Each parameter contributes only a JSON type and an optional description;
                        // defaults and nested structure are not described.
                        var paramSchema = new Dictionary<string, object?>
                        {
                            ["type"] = GetJsonSchemaType(param.ParameterType)
                        };
                        if (!string.IsNullOrEmpty(param.Description))
                            paramSchema["description"] = param.Description;

                        properties[param.Name] = paramSchema;
                        if (param.IsRequired)
                            required.Add(param.Name);
                    }

                    // The anonymous object serializes to
                    // {"type":"object","properties":{...},"required":[...]}, keeping these
                    // lowercase member names as the JSON keys.
                    var schema = new { type = "object", properties, required };
                    var schemaJson = JsonConvert.SerializeObject(schema);

                    definitions.Add(new ProxyToolDefinition
                    {
                        Name = fullName,
                        Description = function.Description ?? "",
                        ParametersSchema = schemaJson
                    });
                }
            }

            // Plugins that contain no functions leave the list empty, and then null is returned.
            return definitions.Count > 0 ? definitions : null;
        }

        private static string GetJsonSchemaType(Type? type)
        {
            if (type == null)
                return "string";

            // Nullable types are unwrapped first, so int? maps to "integer" just as int does.
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type == typeof(string)) return "string";
            if (type == typeof(int) || type == typeof(long) || type == typeof(short)) return "integer";
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return "number";
            if (type == typeof(bool)) return "boolean";

            // Every other type, including enums and complex types, is described as "string".
            return "string";
        }

        /// <summary>
        /// Invokes a kernel function by its full name (PluginName-FunctionName).
        /// </summary>
        private static async Task<string> InvokeToolAsync(
            Kernel kernel,
            string toolName,
            string argumentsJson,
            CancellationToken cancellationToken)
        {
            // The linked source cancels either when the caller cancels or after ToolTimeout,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(ToolTimeout);
            var ct = cts.Token;

            try
            {
            // Parse plugin-function from name
            var (pluginName, functionName) = ParseFunctionName(toolName);

            // Find the function in the kernel
            KernelFunction? function = null;
            // An exact plugin-and-function lookup is tried first.
            if (!string.IsNullOrEmpty(pluginName) && kernel.Plugins.TryGetPlugin(pluginName, out var plugin))
            {
                plugin.TryGetFunction(functionName, out function);
            }

            if (function == null)
            {
                // Search all plugins
                foreach (var plugin2 in kernel.Plugins)
                {
                    // As a fallback, the first plugin in kernel order that has a function with
                    // this name wins.
                    if (plugin2.TryGetFunction(functionName, out function))
                        break;
                }
            }

            if (function == null)
            {
                // Lookup failures go back to the model as a result string instead of throwing.
                return $"Error: Function '{toolName}' not found";
            }

            // Invoke through SK Kernel — gets FunctionFilters for telemetry/tracing
            KernelArguments? arguments = null;
            try
            {
                // Values are passed as deserialized objects; no conversion to the function's
                // parameter types happens here.
                var argsDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(argumentsJson ?? "{}");
                // JSON "null" deserializes to a null dictionary, which leaves arguments null.
                if (argsDict != null)
                {
                    arguments = new KernelArguments();
                    foreach (var kvp in argsDict)
                    {
                        arguments[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (JsonException)
            {
                // Invalid JSON — proceed with no arguments
            }

            // Invoking through the function with the kernel lets the kernel's function filters
            // run; a null result becomes an empty string.
            var result = await function.InvokeAsync(kernel, arguments, ct).ConfigureAwait(false);
            return result?.ToString() ?? "";
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return "Error: Tool invocation timed out";
            }
            catch (OperationCanceledException)
            {
                throw; // Propagate caller-requested cancellation
            }
            catch (Exception)
            {
                // Any other failure becomes a fixed error string, so the tool loop continues; the
                // exception details are not passed on.
                return "Error: Tool invocation failed";
            }
        }

        private static (string? PluginName, string FunctionName) ParseFunctionName(string fullName)
        {
            // The split happens at the last dash: "My-Plugin-Run" gives ("My-Plugin", "Run"), and
            // "Run" gives (null, "Run").
            var lastDash = fullName.LastIndexOf('-');
            // A dash at index 0 is not treated as a separator, so "-Run" returns (null, "-Run").
            if (lastDash > 0)
            {
                return (fullName.Substring(0, lastDash), fullName.Substring(lastDash + 1));
            }
            return (null, fullName);
        }
    }
}
