/*
 * Sends chat turns to a proxy through an injected transport and runs the client-side tool loop
 * around them. SendAsync and SendStreamingAsync both enter RunAsync, which rebuilds the request
 * each round from a growing message list and calls SendWithRetryAsync. It then either returns the
 * reply with token usage summed over rounds, or runs the requested tools through the caller's
 * handler and goes round again. SendWithRetryAsync owns retry timing and error mapping, raises
 * energy events from the headers of every response, and passes successful bodies to ReadJsonAsync
 * or ReadStreamAsync, which both end in ReadUsage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IF.AI.Assistant.Backend.Proxy
{
    /// <summary>
    /// The proxy's tool-call request. Id comes back as ToolCallId on the result message. Arguments
    /// is the raw argument text and is replaced by "{}" when null before the handler sees it.
    /// </summary>
    public sealed class ProxyToolCall
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Arguments { get; set; }
    }

    /// <summary>
    /// The factories set Type to "image", with base64 data and a media type, or to "text" with
    /// Text; the other fields stay null.
    /// </summary>
    public sealed class ProxyContentPart
    {
        public string Type { get; set; }
        public string Text { get; set; }
        public string ImageBase64 { get; set; }
        public string MediaType { get; set; }
        public static ProxyContentPart FromImage(string base64, string mediaType) => new ProxyContentPart { Type = "image", ImageBase64 = base64, MediaType = mediaType };
        public static ProxyContentPart FromText(string text) => new ProxyContentPart { Type = "text", Text = text };
    }

    /// <summary>
    /// RunAsync adds "assistant" entries that carry ToolCalls and "tool" entries that carry the
    /// matching ToolCallId; caller-supplied entries are copied as given.
    /// </summary>
    public sealed class ProxyChatMessage
    {
        public string Role { get; set; }
        public string Content { get; set; }
        public List<ProxyToolCall> ToolCalls { get; set; }
        public string ToolCallId { get; set; }
        public IReadOnlyList<ProxyContentPart> ContentParts { get; set; }
    }

    public sealed class ProxyToolDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ParametersSchema { get; set; }
    }

    /// <summary>
    /// RunAsync builds this afresh every round: Prompt and PromptContentParts repeat the caller's
    /// input each time, and History is a snapshot of the messages so far.
    /// </summary>
    public sealed class ProxyChatRequest
    {
        public string Prompt { get; set; }
        public IReadOnlyList<ProxyContentPart> PromptContentParts { get; set; }
        public IReadOnlyList<ProxyChatMessage> History { get; set; }
        public IReadOnlyList<ProxyToolDefinition> ClientTools { get; set; }
        public int? MaxTokens { get; set; }
        public double? Temperature { get; set; }
        public string ToolChoice { get; set; }
        public string SessionId { get; set; }
    }

    public sealed class ProxyChatResponse
    {
        public string Content { get; set; }
        public string Model { get; set; }
        public int PromptTokens { get; set; }
        public int CompletionTokens { get; set; }
        public int TotalTokens { get; set; }
    }

    /// <summary>Carries a chat request to the proxy (e.g. the APM API's chat endpoints).</summary>
    public interface IProxyChatTransport
    {
        Task<HttpResponseMessage> SendChatAsync(ProxyChatRequest request, CancellationToken cancellationToken);
        Task<HttpResponseMessage> SendStreamAsync(ProxyChatRequest request, CancellationToken cancellationToken);
    }

    /// <summary>The conversation a request belongs to, read from execution settings' extension data.</summary>
    public sealed class ConversationIds
    {
        public const string Key = "conversationId";
        public string ConversationId { get; set; }

        /// <summary>
        /// Gives null, not an empty object, when the dictionary is null, lacks the key or holds
        /// null under it; any other value is stored as its ToString text.
        /// </summary>
        public static ConversationIds Read(IDictionary<string, object> extensionData)
            => extensionData != null && extensionData.TryGetValue(Key, out var id) && id != null
                ? new ConversationIds { ConversationId = id.ToString() }
                : null;
    }

    /// <summary>
    /// Chat through the proxy: runs the tool-call loop (the proxy asks for client tools, they run here, their results go
    /// back), reads the energy headers, and retries while the service is starting (within <see cref="ColdStartBudget"/>).
    /// Wire format of a reply: JSON <c>{content, model, toolCalls:[{id,name,arguments}], usage:{promptTokens,completionTokens,totalTokens}}</c>;
    /// a stream is server-sent events whose <c>data:</c> lines carry <c>{type:"token",text}</c>, <c>{type:"tool_calls",toolCalls}</c>
    /// and <c>{type:"done",model,usage}</c>. Headers: X-Energy-State, X-Energy-Level, X-Energy-Resets-At (ISO 8601).
    /// </summary>
    public sealed class ProxyChatClient : IDisposable
    {
        public const string EnergyStateHeader = "X-Energy-State";
        public const string EnergyLevelHeader = "X-Energy-Level";
        public const string EnergyResetsAtHeader = "X-Energy-Resets-At";
        /// <summary>
        /// Rounds 0 to 7 let the proxy choose tools; from round 8 on, the request sends ToolChoice
        /// "none".
        /// </summary>
        public const int MaxToolRounds = 8;

        /// <summary>How long unanswered or 502/503/504 requests are retried while the service starts.</summary>
        public static TimeSpan ColdStartBudget { get; set; } = TimeSpan.FromSeconds(90);
        /// <summary>
        /// The wait after the first failed attempt; each later wait doubles, up to 15 s. Like
        /// ColdStartBudget, it is static, so a change affects every client.
        /// </summary>
        public static TimeSpan FirstRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

        private readonly IProxyChatTransport _transport;
        private readonly string _deployment;
        private readonly ILogger _logger;

        /// <summary>
        /// deployment is used only as the Model of a reply whose body names no model, and it may be
        /// null.
        /// </summary>
        public ProxyChatClient(IProxyChatTransport transport, string deployment, ILogger logger = null)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _deployment = deployment;
            _logger = logger ?? NullLogger.Instance;
        }

        /// <summary>
        /// Handlers run on the sending flow. EnergyStateReceived gets the state and level header
        /// values (the level may be null), and Retrying gets the failed attempt number and the
        /// coming wait.
        /// </summary>
        public event Action<string, string> EnergyStateReceived;
        public event Action<DateTimeOffset?> EnergyReplenishingAt;
        public event Action<int, TimeSpan> Retrying;
        public event Action<string, string> ToolInvoking;
        public event Action<string, string> ToolCompleted;

        public Task<ProxyChatResponse> SendAsync(string content, List<ProxyChatMessage> history, IReadOnlyList<ProxyToolDefinition> tools,
            Func<string, string, CancellationToken, Task<string>> toolHandler, IReadOnlyList<ProxyContentPart> contentParts,
            ConversationIds conversationIds, CancellationToken cancellationToken)
            => RunAsync(false, content, history, tools, toolHandler, contentParts, conversationIds, cancellationToken);

        public Task<ProxyChatResponse> SendStreamingAsync(string content, List<ProxyChatMessage> history, IReadOnlyList<ProxyToolDefinition> tools,
            Func<string, string, CancellationToken, Task<string>> toolHandler, IReadOnlyList<ProxyContentPart> contentParts,
            ConversationIds conversationIds, CancellationToken cancellationToken)
            => RunAsync(true, content, history, tools, toolHandler, contentParts, conversationIds, cancellationToken);

        /// <summary>
        /// The caller's history list is copied, so tool exchanges never change it. Usage is summed
        /// over rounds: prompt 100 and completion 20, then 150 and 30, returns 250 and 50.
        /// </summary>
        private async Task<ProxyChatResponse> RunAsync(bool stream, string content, List<ProxyChatMessage> history,
            IReadOnlyList<ProxyToolDefinition> tools, Func<string, string, CancellationToken, Task<string>> toolHandler,
            IReadOnlyList<ProxyContentPart> contentParts, ConversationIds conversationIds, CancellationToken cancellationToken)
        {
            var messages = new List<ProxyChatMessage>(history ?? new List<ProxyChatMessage>());
            var usage = new ProxyChatResponse();
            for (var round = 0; ; round++)
            {
                // ClientTools go out only with a handler to run them. ToolChoice is null when
                // there is no handler or no tools, "auto" while round is below MaxToolRounds, and
                // "none" after that.
                var request = new ProxyChatRequest
                {
                    Prompt = content,
                    PromptContentParts = contentParts,
                    History = messages.ToList(),
                    ClientTools = toolHandler != null ? tools : null,
                    ToolChoice = toolHandler != null && tools?.Count > 0 ? (round < MaxToolRounds ? "auto" : "none") : null,
                    SessionId = conversationIds?.ConversationId,
                };
                var (reply, calls) = await SendWithRetryAsync(stream, request, cancellationToken).ConfigureAwait(false);
                usage.PromptTokens += reply.PromptTokens;
                usage.CompletionTokens += reply.CompletionTokens;
                usage.TotalTokens += reply.TotalTokens;
                // With no handler the calls cannot run, so the reply is returned as it stands,
                // with the summed usage.
                if (calls.Count == 0 || toolHandler == null)
                {
                    reply.PromptTokens = usage.PromptTokens;
                    reply.CompletionTokens = usage.CompletionTokens;
                    reply.TotalTokens = usage.TotalTokens;
                    return reply;
                }

                // The assistant turn with its calls goes into the history before the tool results
                // that point back to it by ToolCallId.
                messages.Add(new ProxyChatMessage { Role = "assistant", Content = reply.Content ?? string.Empty, ToolCalls = calls });
                foreach (var call in calls)
                {
                    ToolInvoking?.Invoke(call.Name, call.Arguments);
                    string result;
                    // Cancellation still ends the run. Any other tool exception becomes an "Error:
                    // " result that goes back to the proxy like a normal one, so one failing tool
                    // does not stop the turn.
                    try { result = await toolHandler(call.Name, call.Arguments ?? "{}", cancellationToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e) { result = "Error: " + e.Message; }
                    ToolCompleted?.Invoke(call.Name, result);
                    messages.Add(new ProxyChatMessage { Role = "tool", Content = result ?? string.Empty, ToolCallId = call.Id });
                }
            }
        }

        /// <summary>
        /// Retries only when no response came or the status is 502, 503 or 504; any other failure
        /// status throws at once. With the defaults and instant failures, waits of 2, 4, 8, 15, 15,
        /// 15, 15 and 15 s bring elapsed time to 89 s. The ninth failure then throws "unavailable",
        /// because 89 + 15 exceeds 90.
        /// </summary>
        private async Task<(ProxyChatResponse Reply, List<ProxyToolCall> Calls)> SendWithRetryAsync(bool stream, ProxyChatRequest request,
            CancellationToken cancellationToken)
        {
            var watch = Stopwatch.StartNew();
            var delay = FirstRetryDelay;
            for (var attempt = 1; ; attempt++)
            {
                HttpResponseMessage response = null;
                Exception failure = null;
                try
                {
                    // A caught HttpRequestException, or a TaskCanceledException while the caller's
                    // token is not cancelled, counts as no answer. Cancellation the caller asked
                    // for, and any other exception, leaves the method.
                    response = stream
                        ? await _transport.SendStreamAsync(request, cancellationToken).ConfigureAwait(false)
                        : await _transport.SendChatAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException e) { failure = e; }
                catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested) { failure = e; }

                // A using on a null response does nothing, so whenever a response exists it is
                // disposed on every path out of this block.
                using (response)
                {
                    if (response != null) ReadEnergy(response);
                    var status = (int?)response?.StatusCode;
                    if (response != null && response.IsSuccessStatusCode)
                        return stream ? await ReadStreamAsync(response).ConfigureAwait(false) : await ReadJsonAsync(response).ConfigureAwait(false);

                    var body = response == null ? failure?.Message : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var transient = response == null || status == 502 || status == 503 || status == 504;
                    if (!transient)
                    {
                        // status is not null here, because a missing response counts as transient.
                        // The reason is "throttled" for 429, "refused" for 401 and 403, and
                        // "rejected" for everything else.
                        var phrase = response.ReasonPhrase ?? ((HttpStatusCode)status).ToString();
                        var reason = status == 429 ? "throttled" : status == 401 || status == 403 ? "refused" : "rejected";
                        throw new AssistantException($"The assistant service replied {status} ({phrase}): {Trim(body)}",
                            reason, status, attempt, watch.Elapsed);
                    }

                    // The check comes before the wait, so no wait starts that would end past the
                    // budget; status is 0 when no response came.
                    if (watch.Elapsed + delay > ColdStartBudget)
                        throw new AssistantException(
                            $"The assistant service did not answer. It was tried {attempt} time(s) over {watch.Elapsed.TotalSeconds:0}s; it may not have finished starting up.",
                            "unavailable", status ?? 0, attempt, watch.Elapsed, failure);

                    _logger.LogInformation("Assistant service not answering ({Status}); retry {Attempt} in {Delay}", status?.ToString() ?? failure?.GetType().Name, attempt, delay);
                    Retrying?.Invoke(attempt, delay);
                    // The wait observes the caller's token, so cancelling during it ends the call
                    // with a cancellation exception.
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, TimeSpan.FromSeconds(15).Ticks));
                }
            }
        }

        /// <summary>
        /// A state header raises EnergyStateReceived. Either a state header or a reset header
        /// raises EnergyReplenishingAt, which gets null when the reset time is missing or does not
        /// parse; a time without an offset is read as UTC.
        /// </summary>
        private void ReadEnergy(HttpResponseMessage response)
        {
            var state = Header(response, EnergyStateHeader);
            if (state != null) EnergyStateReceived?.Invoke(state, Header(response, EnergyLevelHeader));
            var resets = Header(response, EnergyResetsAtHeader);
            if (state != null || resets != null)
                EnergyReplenishingAt?.Invoke(DateTimeOffset.TryParse(resets, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : (DateTimeOffset?)null);
        }

        /// <summary>
        /// Only the first value of a repeated header is used.
        /// </summary>
        private static string Header(HttpResponseMessage response, string name)
            => response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

        /// <summary>
        /// A missing model falls back to the deployment name, and a missing toolCalls array gives
        /// an empty list, which RunAsync treats as the final answer.
        /// </summary>
        private async Task<(ProxyChatResponse, List<ProxyToolCall>)> ReadJsonAsync(HttpResponseMessage response)
        {
            var json = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var reply = new ProxyChatResponse { Content = (string)json["content"], Model = (string)json["model"] ?? _deployment };
            ReadUsage(reply, json["usage"]);
            return (reply, json["toolCalls"]?.ToObject<List<ProxyToolCall>>() ?? new List<ProxyToolCall>());
        }

        /// <summary>
        /// Lines without a "data:" prefix are skipped, and "[DONE]" or the end of the stream stops
        /// reading. Token texts are joined in order, tool_calls events add up, a done event sets
        /// model and usage, and unknown types are ignored.
        /// </summary>
        private async Task<(ProxyChatResponse, List<ProxyToolCall>)> ReadStreamAsync(HttpResponseMessage response)
        {
            var reply = new ProxyChatResponse { Model = _deployment };
            var text = new StringBuilder();
            var calls = new List<ProxyToolCall>();
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
            string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                var data = line.Substring(5).Trim();
                if (data == "[DONE]") break;
                var evt = JObject.Parse(data);
                switch ((string)evt["type"])
                {
                    case "token": text.Append((string)evt["text"]); break;
                    case "tool_calls": calls.AddRange(evt["toolCalls"]?.ToObject<List<ProxyToolCall>>() ?? new List<ProxyToolCall>()); break;
                    case "done": reply.Model = (string)evt["model"] ?? reply.Model; ReadUsage(reply, evt["usage"]); break;
                }
            }
            // Content is an empty string, never null, when no tokens arrived.
            reply.Content = text.ToString();
            return (reply, calls);
        }

        /// <summary>
        /// A missing usage object leaves the counts at zero, and each missing field becomes 0.
        /// </summary>
        private static void ReadUsage(ProxyChatResponse reply, JToken usage)
        {
            if (usage == null) return;
            reply.PromptTokens = (int?)usage["promptTokens"] ?? 0;
            reply.CompletionTokens = (int?)usage["completionTokens"] ?? 0;
            reply.TotalTokens = (int?)usage["totalTokens"] ?? 0;
        }

        /// <summary>
        /// Bodies longer than 300 characters are cut to 300 plus an ellipsis, and null becomes
        /// empty.
        /// </summary>
        private static string Trim(string body) => body == null ? string.Empty : body.Length > 300 ? body.Substring(0, 300) + "…" : body;

        public void Dispose() { }
    }
}
