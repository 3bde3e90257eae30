/*
 * Base class for HTTP API clients. CreateRequest builds the URL, query string, headers and JSON
 * body from the configuration, and SendAsync sends the request and turns the body into T. Failure
 * maps a non-success response to an ApiException, typed with ProblemDetails when the body carries
 * one. GetAsync and PostAsync are thin wrappers over SendAsync; subclasses that stream responses
 * call CreateRequest and Failure themselves through Http.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IF.Api.Http.Abstractions;

namespace IF.APM.App.Http.Api.Client
{
    /// <summary>
    /// The calls every client shares: JSON over the given HttpClient, the bearer token from the
    /// configuration, and an <see cref="ApiException"/> for any non-success status.
    /// </summary>
    public abstract class ApiClientBase
    {
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading. Enums travel as their
        /// names, and null properties are left out of request bodies.
        /// </summary>
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly ApiClientConfiguration _configuration;
        private readonly HttpClient _http;

        protected ApiClientBase(ApiClientConfiguration configuration, HttpClient httpClient)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public string BaseUrl => _configuration.BaseUrl;

        /// <summary>For calls that read the response themselves (streams, files): send with CreateRequest, fail with Failure.</summary>
        protected HttpClient Http => _http;

        protected Task<T> GetAsync<T>(string path, CancellationToken cancellationToken, params (string Name, object Value)[] query)
            => SendAsync<T>(HttpMethod.Get, path, null, query, cancellationToken);

        protected Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken, params (string Name, object Value)[] query)
            => SendAsync<T>(HttpMethod.Post, path, body, query, cancellationToken);

        protected async Task<T> SendAsync<T>(HttpMethod method, string path, object body,
            (string Name, object Value)[] query, CancellationToken cancellationToken)
        {
            using var request = CreateRequest(method, path, body, query);
            // Completing at headers-read returns as soon as the headers arrive. The body is then
            // read in full as text before the status is checked, so a failure can carry it.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            var text = response.Content == null ? null
                : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw Failure(response, text);
            // An empty success body yields default(T): null for reference types, zero for numeric
            // ones.
            if (string.IsNullOrEmpty(text)) return default;
            try { return JsonSerializer.Deserialize<T>(text, Json); }
            catch (JsonException ex)
            {
                // A body that is not valid JSON for T is reported with the status, raw text and
                // headers, keeping the JSON error as the inner exception.
                throw new ApiException("Could not deserialize the response body.", (int)response.StatusCode, text, Headers(response), ex);
            }
        }

        protected HttpRequestMessage CreateRequest(HttpMethod method, string path, object body, (string Name, object Value)[] query)
        {
            if (string.IsNullOrEmpty(_configuration.BaseUrl))
                throw new InvalidOperationException("The API client has no base address.");
            // Trailing slashes on the base are trimmed before one slash is added. For example, a
            // base ending in /api/ with path items and query (page, 2), (q, null), (on, true)
            // becomes .../api/items?page=2&on=true.
            var url = new StringBuilder(_configuration.BaseUrl.TrimEnd('/')).Append('/').Append(path);
            var separator = '?';
            foreach (var (name, value) in query ?? Array.Empty<(string, object)>())
            {
                if (value == null) continue;
                // Booleans are written lowercase, since bool.ToString gives True. Numbers and
                // dates use the invariant culture, so 1.5 never turns into 1,5.
                var text = value is bool b ? (b ? "true" : "false")
                    : value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
                    : value.ToString();
                url.Append(separator).Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(text));
                separator = '&';
            }

            var request = new HttpRequestMessage(method, url.ToString());
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The token is read from the configuration on every request, and the header is left
            // off when the token is null or empty.
            if (!string.IsNullOrEmpty(_configuration.AccessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _configuration.AccessToken);
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json");
            return request;
        }

        protected static ApiException Failure(HttpResponseMessage response, string text)
        {
            var status = (int)response.StatusCode;
            var message = "The HTTP status code of the response was not expected (" + status + ").";
            ProblemDetails problem = null;
            var mediaType = response.Content?.Headers.ContentType?.MediaType;
            // Only a non-empty body whose media type ends in json, such as application/json or
            // application/problem+json, is tried as ProblemDetails. A parse failure is ignored,
            // and the plain exception is used instead.
            if (!string.IsNullOrEmpty(text) && mediaType != null && mediaType.EndsWith("json", StringComparison.OrdinalIgnoreCase))
            {
                try { problem = JsonSerializer.Deserialize<ProblemDetails>(text, Json); }
                catch (JsonException) { }
            }
            return problem != null
                ? new ApiException<ProblemDetails>(problem.Title ?? message, status, text, Headers(response), problem)
                : new ApiException(message, status, text, Headers(response));
        }

        private static IReadOnlyDictionary<string, IEnumerable<string>> Headers(HttpResponseMessage response)
        {
            // Content headers are merged over the response headers under case-insensitive keys, so
            // a name present in both keeps the content value.
            var headers = response.Headers.ToDictionary(h => h.Key, h => h.Value, StringComparer.OrdinalIgnoreCase);
            if (response.Content != null)
                foreach (var h in response.Content.Headers) headers[h.Key] = h.Value;
            return headers;
        }
    }
}
