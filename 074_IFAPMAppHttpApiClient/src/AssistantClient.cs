/*
 * Adds endpoints to partial API clients: chat, streamed chat, speech recognition and speech
 * synthesis under a per-instance assistant path, plus a voice catalog and global preferences,
 * along with the request and response models they carry. Chat, streamed chat and synthesis return
 * the raw HttpResponseMessage through SendForResponseAsync. That method throws on a non-success
 * status and otherwise leaves the caller to read and dispose the body. Recognition instead reads
 * the whole body and deserializes it itself. Each call that takes a body or file throws
 * ArgumentNullException for null before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace IF.APM.App.Http.Api.Client
{
    /// <summary>Chat and speech through the server, per instance; the server holds the model and its credentials.</summary>
    public partial interface IAssistantClient
    {
        Task<HttpResponseMessage> ProcessChatWithResponseAsync(Guid instanceSecondaryId, ChatRequestModel body, CancellationToken cancellationToken = default);
        Task<HttpResponseMessage> StreamChatWithResponseAsync(Guid instanceSecondaryId, StreamRequestModel body, CancellationToken cancellationToken = default);
        Task<SpeechRecognitionViewModel> RecognizeSpeechAsync(Guid instanceSecondaryId, FileParameter audio, CancellationToken cancellationToken = default);
        Task<HttpResponseMessage> SynthesizeSpeechWithResponseAsync(Guid instanceSecondaryId, SynthesizeSpeechRequestModel body, CancellationToken cancellationToken = default);
    }

    public partial class AssistantClient
    {
        /// <summary>
        /// The result is a relative path with no leading slash. The "D" format writes the Guid as
        /// lowercase hex groups split by hyphens, so "chat/stream" gives
        /// api/instances/{guid}/assistant/chat/stream.
        /// </summary>
        private static string Path(Guid instance, string rest) => "api/instances/" + instance.ToString("D") + "/assistant/" + rest;

        /// <summary>
        /// The throw expression runs while the arguments are evaluated, so a null body fails before
        /// CreateRequest is called.
        /// </summary>
        public Task<HttpResponseMessage> ProcessChatWithResponseAsync(Guid instanceSecondaryId, ChatRequestModel body, CancellationToken cancellationToken = default)
            => SendForResponseAsync(CreateRequest(HttpMethod.Post, Path(instanceSecondaryId, "chat"), body ?? throw new ArgumentNullException(nameof(body)), null), cancellationToken);

        public Task<HttpResponseMessage> StreamChatWithResponseAsync(Guid instanceSecondaryId, StreamRequestModel body, CancellationToken cancellationToken = default)
        {
            var request = CreateRequest(HttpMethod.Post, Path(instanceSecondaryId, "chat/stream"), body ?? throw new ArgumentNullException(nameof(body)), null);
            // Asking for an event stream only makes sense because SendForResponseAsync returns
            // after the headers arrive, so the caller can read events as they come rather than
            // after the whole reply.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            return SendForResponseAsync(request, cancellationToken);
        }

        /// <summary>
        /// Unlike the other assistant calls, this one finishes reading the response before
        /// returning, so the caller gets a parsed model and owns no HttpResponseMessage.
        /// </summary>
        public async Task<SpeechRecognitionViewModel> RecognizeSpeechAsync(Guid instanceSecondaryId, FileParameter audio, CancellationToken cancellationToken = default)
        {
            if (audio == null) throw new ArgumentNullException(nameof(audio));
            // No body is passed here; the multipart content assigned below becomes the request's
            // content.
            using var request = CreateRequest(HttpMethod.Post, Path(instanceSecondaryId, "speech/recognize"), null, null);
            // The caller's stream is wrapped, not copied. Disposing the request disposes its
            // multipart content, and that content disposes the stream, so audio.Data cannot be
            // reused after this call.
            var file = new StreamContent(audio.Data);
            // A missing media type falls back to application/octet-stream, and a missing file name
            // falls back to "audio". The form field is always named "audio".
            file.Headers.ContentType = new MediaTypeHeaderValue(audio.ContentType ?? "application/octet-stream");
            request.Content = new MultipartFormDataContent { { file, "audio", audio.FileName ?? "audio" } };
            // Without a completion option, SendAsync buffers the whole body before returning,
            // which suits a short transcript.
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The body is read before the status is checked, so Failure receives the server's
            // error text as well as the response.
            if (!response.IsSuccessStatusCode) throw Failure(response, text);
            return System.Text.Json.JsonSerializer.Deserialize<SpeechRecognitionViewModel>(text, Json);
        }

        /// <summary>
        /// Returns the response unread, so the caller takes the synthesized audio straight from the
        /// content stream.
        /// </summary>
        public Task<HttpResponseMessage> SynthesizeSpeechWithResponseAsync(Guid instanceSecondaryId, SynthesizeSpeechRequestModel body, CancellationToken cancellationToken = default)
            => SendForResponseAsync(CreateRequest(HttpMethod.Post, Path(instanceSecondaryId, "speech/synthesize"), body ?? throw new ArgumentNullException(nameof(body)), null), cancellationToken);

        /// <summary>The response itself for the caller to read (and dispose); a non-success status throws.</summary>
        private async Task<HttpResponseMessage> SendForResponseAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request is disposed on every path: on success, on a failure status, and when
            // SendAsync throws or is cancelled.
            using (request)
            {
                // ResponseHeadersRead returns as soon as the headers are in, leaving the body
                // unread on the connection for the caller.
                var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                // A successful response escapes the using block undisposed, so the caller must
                // dispose it.
                if (response.IsSuccessStatusCode) return response;
                // On failure the body is read for the exception and the response is then disposed,
                // so only success responses ever reach a caller.
                using (response)
                    throw Failure(response, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            }
        }
    }

    public partial interface IGeneralClient
    {
        Task<VoiceCatalogViewModel> GetVoicesAsync(CancellationToken cancellationToken = default);
    }

    public partial class GeneralClient
    {
        /// <summary>
        /// Unlike the assistant calls, this path carries no instance id.
        /// </summary>
        public Task<VoiceCatalogViewModel> GetVoicesAsync(CancellationToken cancellationToken = default)
            => GetAsync<VoiceCatalogViewModel>("api/assistant/voices", cancellationToken);
    }

    public partial interface IPreferencesClient
    {
        Task<RichClientPreferencesViewModel> GetGlobalPreferencesAsync(string key, CancellationToken cancellationToken = default);
        Task<UpdateRichClientPreferencesViewModel> UpdateGlobalPreferencesAsync(UpdateRichClientPreferencesInputModel body, CancellationToken cancellationToken = default);
    }

    public partial class PreferencesClient
    {
        /// <summary>
        /// The key is handed to GetAsync as a pair named "key", next to the fixed path.
        /// </summary>
        public Task<RichClientPreferencesViewModel> GetGlobalPreferencesAsync(string key, CancellationToken cancellationToken = default)
            => GetAsync<RichClientPreferencesViewModel>("api/preferences/global", cancellationToken, ("key", key));

        /// <summary>
        /// Sent with PUT; a null body throws before SendAsync is called.
        /// </summary>
        public Task<UpdateRichClientPreferencesViewModel> UpdateGlobalPreferencesAsync(UpdateRichClientPreferencesInputModel body, CancellationToken cancellationToken = default)
            => SendAsync<UpdateRichClientPreferencesViewModel>(HttpMethod.Put, "api/preferences/global", body ?? throw new ArgumentNullException(nameof(body)), null, cancellationToken);
    }

    public enum ToolChoiceModel { None, Auto, Required }

    /// <summary>
    /// Every member is settable and may be null. MaxTokens, Temperature and ToolChoice are
    /// nullable, so leaving them unset is distinct from sending zero or None.
    /// </summary>
    public class ChatRequestModel
    {
        public ChatRequestModel(ICollection<ToolDefinitionModel> clientTools, ICollection<string> enabledPlugins, ICollection<ChatMessageModel> history,
            int? maxTokens, IDictionary<string, string> metadata, string prompt, ICollection<ContentPartModel> promptContentParts, string sessionId,
            float? temperature, ToolChoiceModel? toolChoice)
        {
            ClientTools = clientTools; EnabledPlugins = enabledPlugins; History = history; MaxTokens = maxTokens; Metadata = metadata;
            Prompt = prompt; PromptContentParts = promptContentParts; SessionId = sessionId; Temperature = temperature; ToolChoice = toolChoice;
        }

        public ICollection<ToolDefinitionModel> ClientTools { get; set; }
        public ICollection<string> EnabledPlugins { get; set; }
        public ICollection<ChatMessageModel> History { get; set; }
        public int? MaxTokens { get; set; }
        public IDictionary<string, string> Metadata { get; set; }
        public string Prompt { get; set; }
        public ICollection<ContentPartModel> PromptContentParts { get; set; }
        public string SessionId { get; set; }
        public float? Temperature { get; set; }
        public ToolChoiceModel? ToolChoice { get; set; }
    }

    /// <summary>
    /// Adds no members; the streaming endpoint gets its own type with the same fields as the plain
    /// chat request.
    /// </summary>
    public class StreamRequestModel : ChatRequestModel
    {
        public StreamRequestModel(ICollection<ToolDefinitionModel> clientTools, ICollection<string> enabledPlugins, ICollection<ChatMessageModel> history,
            int? maxTokens, IDictionary<string, string> metadata, string prompt, ICollection<ContentPartModel> promptContentParts, string sessionId,
            float? temperature, ToolChoiceModel? toolChoice)
            : base(clientTools, enabledPlugins, history, maxTokens, metadata, prompt, promptContentParts, sessionId, temperature, toolChoice) { }
    }

    /// <summary>
    /// One past turn of the conversation. ToolCalls lists the calls a turn made, and ToolCallId
    /// links a turn to one of those calls by its Id.
    /// </summary>
    public class ChatMessageModel
    {
        public ChatMessageModel(string content, ICollection<ContentPartModel> contentParts, string role, DateTimeOffset? timestampUtc,
            string toolCallId, ICollection<ToolCallModel> toolCalls)
        {
            Content = content; ContentParts = contentParts; Role = role; TimestampUtc = timestampUtc; ToolCallId = toolCallId; ToolCalls = toolCalls;
        }

        public string Content { get; set; }
        public ICollection<ContentPartModel> ContentParts { get; set; }
        public string Role { get; set; }
        public DateTimeOffset? TimestampUtc { get; set; }
        public string ToolCallId { get; set; }
        public ICollection<ToolCallModel> ToolCalls { get; set; }
    }

    /// <summary>
    /// Arguments is kept as a single string, not as parsed values.
    /// </summary>
    public class ToolCallModel
    {
        public ToolCallModel(string arguments, string id, string name) { Arguments = arguments; Id = id; Name = name; }
        public string Arguments { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Image data travels as a base64 string alongside its MediaType. Type is a free string that
    /// nothing in this code checks.
    /// </summary>
    public class ContentPartModel
    {
        public ContentPartModel(string imageBase64, string mediaType, string text, string type)
        {
            ImageBase64 = imageBase64; MediaType = mediaType; Text = text; Type = type;
        }

        public string ImageBase64 { get; set; }
        public string MediaType { get; set; }
        public string Text { get; set; }
        public string Type { get; set; }
    }

    public class ToolDefinitionModel
    {
        public ToolDefinitionModel(string description, string name, string parametersSchema)
        {
            Description = description; Name = name; ParametersSchema = parametersSchema;
        }

        public string Description { get; set; }
        public string Name { get; set; }
        /// <summary>The tool's parameters as a JSON schema document.</summary>
        public string ParametersSchema { get; set; }
    }

    /// <summary>A file to upload: its content, name and media type.</summary>
    public class FileParameter
    {
        /// <summary>
        /// All three values are stored as given. RecognizeSpeechAsync reads Data only when the
        /// request is sent, and FileName or ContentType may be null.
        /// </summary>
        public FileParameter(Stream data, string fileName, string contentType) { Data = data; FileName = fileName; ContentType = contentType; }
        public Stream Data { get; }
        public string FileName { get; }
        public string ContentType { get; }
    }

    public class SpeechRecognitionViewModel
    {
        public string Transcript { get; set; }
    }

    public class SynthesizeSpeechRequestModel
    {
        /// <summary>
        /// Voice is not a constructor parameter, so it stays null unless it is set afterwards.
        /// </summary>
        public SynthesizeSpeechRequestModel(string text) { Text = text; }
        public string Text { get; set; }
        public string Voice { get; set; }
    }

    public class VoiceCatalogViewModel
    {
        public ICollection<VoiceCatalogItemViewModel> Voices { get; set; }
    }

    public class VoiceCatalogItemViewModel
    {
        public string IfId { get; set; }
        public string Locale { get; set; }
        public string DisplayName { get; set; }
    }

    public class RichClientPreferencesViewModel
    {
        /// <summary>
        /// Each preference key maps to an object holding its value, not directly to a string.
        /// </summary>
        public IDictionary<string, RichClientPreferenceValueViewModel> Preferences { get; set; }
    }

    public class RichClientPreferenceValueViewModel
    {
        public string Value { get; set; }
    }

    public class UpdateRichClientPreferencesInputModel
    {
        /// <summary>
        /// The update sends plain strings keyed by name, unlike the wrapped values returned by
        /// GetGlobalPreferencesAsync.
        /// </summary>
        public UpdateRichClientPreferencesInputModel(IDictionary<string, string> preferences) { Preferences = preferences; }
        public IDictionary<string, string> Preferences { get; set; }
    }

    public class UpdateRichClientPreferencesViewModel
    {
        /// <summary>
        /// Reports the outcome in the body. A non-success HTTP status is handled by SendAsync
        /// rather than by this flag.
        /// </summary>
        public bool Success { get; set; }
    }
}
