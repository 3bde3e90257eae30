using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IF.Api.Http.Abstractions;
using IF.APM.App.Http.Api.Client;
using IF.AI.Assistant.Backend.Proxy;

namespace IF.Unity.Assistant.Scripts.Proxy;

/// <summary>
/// Standard <see cref="IProxyChatTransport"/> that routes requests through
/// the APM SDK client.
/// </summary>
public class ApmProxyChatTransport : IProxyChatTransport
{
    private readonly Func<IAssistantClient> _clientFactory;
    private readonly Guid _instanceSecondaryId;

    public ApmProxyChatTransport(Func<IAssistantClient> clientFactory, Guid instanceSecondaryId)
    {
        _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
        _instanceSecondaryId = instanceSecondaryId;
    }

    public async Task<HttpResponseMessage> SendChatAsync(
        ProxyChatRequest request, CancellationToken cancellationToken)
    {
        var chatRequest = ToSdkChatRequest(request);
        try
        {
            // The factory is invoked on every request, so each call uses whatever client the
            // factory supplies at that moment.
            var response = await _clientFactory()
                .ProcessChatWithResponseAsync(_instanceSecondaryId, chatRequest, cancellationToken)
                .ConfigureAwait(false);
            return response;
        }
        catch (ApiException apiEx)
        {
            // API failures are returned as HTTP responses rather than thrown, so callers always
            // receive a response; exceptions of any other kind still propagate.
            return ApiExceptionToResponse(apiEx);
        }
        catch (Exception ex) when (IsApiException(ex))
        {
            // ApiException<T> is internal in the APM client, so we can't use
            // pattern matching against the generic type. Match by type name
            // instead and cast back to the non-generic base.
            if (ex is ApiException baseApi)
                return ApiExceptionToResponse(baseApi);

            // This is reached only when an exception is named like ApiException yet does not
            // derive from the base class, so its message becomes the body of a 500 response.
            return new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
            {
                Content = new StringContent(ex.Message)
            };
        }
    }

    public async Task<HttpResponseMessage> SendStreamAsync(
        ProxyChatRequest request, CancellationToken cancellationToken)
    {
        var streamRequest = ToSdkStreamRequest(request);
        try
        {
            var response = await _clientFactory()
                .StreamChatWithResponseAsync(_instanceSecondaryId, streamRequest, cancellationToken)
                .ConfigureAwait(false);
            return response;
        }
        catch (ApiException apiEx)
        {
            return ApiExceptionToResponse(apiEx);
        }
        catch (Exception ex) when (IsApiException(ex))
        {
            if (ex is ApiException baseApi)
                return ApiExceptionToResponse(baseApi);

            return new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
            {
                Content = new StringContent(ex.Message)
            };
        }
    }

    /// <summary>
    /// ApiException&lt;T&gt; is defined as internal in the APM client, so we cannot catch it
    /// by type. Match on the type name instead.
    /// </summary>
    private static bool IsApiException(Exception ex)
    {
        var name = ex.GetType().Name;
        // The name "ApiException`1" is what a generic ApiException<T> reports, so the backtick
        // prefix catches every generic arity while leaving unrelated names such as
        // "ApiExceptionHandler" unmatched.
        return name == "ApiException" || name.StartsWith("ApiException`", StringComparison.Ordinal);
    }

    /// <summary>
    /// Status codes outside 100..599 cannot form a valid HTTP status, so they fall back to 500; for
    /// example a code of 0 becomes 500. The body prefers the raw server response text and uses the
    /// exception message only when the response is null. The response's headers (the energy ones among them) are kept.
    /// </summary>
    private static HttpResponseMessage ApiExceptionToResponse(ApiException ex)
    {
        var response = new HttpResponseMessage
        {
            StatusCode = (System.Net.HttpStatusCode)(ex.StatusCode >= 100 && ex.StatusCode <= 599
                ? ex.StatusCode
                : 500),
            Content = new StringContent(ex.Response ?? ex.Message)
        };
        foreach (var header in ex.Headers ?? new Dictionary<string, IEnumerable<string>>())
            response.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return response;
    }

    /// <summary>
    /// Convert a proxy chat message list to the SDK's ChatMessageModel list.
    /// </summary>
    private static ICollection<ChatMessageModel>? ConvertHistory(
        IReadOnlyList<ProxyChatMessage>? history)
    {
        // An empty history is sent as null rather than as an empty list, so both the null and the
        // empty case produce the same request.
        if (history is null || history.Count == 0) return null;

        var models = new List<ChatMessageModel>(history.Count);
        foreach (var msg in history)
        {
            List<ToolCallModel>? toolCalls = null;
            if (msg.ToolCalls is not null && msg.ToolCalls.Count > 0)
            {
                toolCalls = new List<ToolCallModel>(msg.ToolCalls.Count);
                foreach (var tc in msg.ToolCalls)
                {
                    toolCalls.Add(new ToolCallModel(
                        arguments: tc.Arguments,
                        id: tc.Id,
                        name: tc.Name));
                }
            }

            models.Add(new ChatMessageModel(
                content: msg.Content,
                contentParts: ConvertContentParts(msg.ContentParts),
                role: msg.Role,
                timestampUtc: null,
                toolCallId: msg.ToolCallId,
                toolCalls: toolCalls));
        }
        return models;
    }

    /// <summary>
    /// Convert proxy content parts to SDK ContentPartModel list.
    /// </summary>
    private static ICollection<ContentPartModel>? ConvertContentParts(
        IReadOnlyList<ProxyContentPart>? parts)
    {
        if (parts is null || parts.Count == 0) return null;

        var models = new List<ContentPartModel>(parts.Count);
        foreach (var part in parts)
        {
            models.Add(new ContentPartModel(
                imageBase64: part.ImageBase64,
                mediaType: part.MediaType,
                text: part.Text,
                type: part.Type));
        }
        return models;
    }

    /// <summary>
    /// Convert proxy tool definitions to SDK ToolDefinitionModel list.
    /// </summary>
    private static ICollection<ToolDefinitionModel>? ConvertTools(
        IReadOnlyList<ProxyToolDefinition>? tools)
    {
        if (tools is null || tools.Count == 0) return null;

        var models = new List<ToolDefinitionModel>(tools.Count);
        foreach (var tool in tools)
        {
            models.Add(new ToolDefinitionModel(
                description: tool.Description,
                name: tool.Name,
                parametersSchema: tool.ParametersSchema));
        }
        return models;
    }

    /// <summary>
    /// Convert a proxy chat request to the SDK's ChatRequestModel,
    /// preserving all fields including tools, contentParts, and history.
    /// </summary>
    public static ChatRequestModel ToSdkChatRequest(ProxyChatRequest request)
    {
        return new ChatRequestModel(
            clientTools: ConvertTools(request.ClientTools),
            enabledPlugins: null,
            history: ConvertHistory(request.History),
            maxTokens: request.MaxTokens,
            metadata: null,
            prompt: request.Prompt,
            promptContentParts: ConvertContentParts(request.PromptContentParts),
            sessionId: request.SessionId,
            temperature: request.Temperature.HasValue ? (float)request.Temperature.Value : null,
            toolChoice: ToSdkToolChoice(request.ToolChoice));
    }

    /// <summary>
    /// Convert a proxy chat request to the SDK's StreamRequestModel.
    /// </summary>
    public static StreamRequestModel ToSdkStreamRequest(ProxyChatRequest request)
    {
        // This mirrors ToSdkChatRequest field for field, so a field added to one of them needs the
        // same change in the other.
        return new StreamRequestModel(
            clientTools: ConvertTools(request.ClientTools),
            enabledPlugins: null,
            history: ConvertHistory(request.History),
            maxTokens: request.MaxTokens,
            metadata: null,
            prompt: request.Prompt,
            promptContentParts: ConvertContentParts(request.PromptContentParts),
            sessionId: request.SessionId,
            temperature: request.Temperature.HasValue ? (float)request.Temperature.Value : null,
            toolChoice: ToSdkToolChoice(request.ToolChoice));
    }

    public static ToolChoiceModel? ToSdkToolChoice(string? toolChoice)
    {
        if (string.IsNullOrWhiteSpace(toolChoice))
            return null;

        // Matching ignores case and surrounding whitespace, so " Auto " maps to Auto. Any
        // unrecognised value yields null, the same result as passing no tool choice at all.
        return toolChoice.Trim().ToLowerInvariant() switch
        {
            "none" => ToolChoiceModel.None,
            "auto" => ToolChoiceModel.Auto,
            "required" => ToolChoiceModel.Required,
            _ => null
        };
    }
}
