/*
 * Gets an access token by posting the API key to the token endpoint found through discovery, then
 * keeps the token in memory until it comes within a refresh margin of its expiry. A fresh token is
 * returned through a lock-free read. A stale or missing token makes callers queue on a one-slot
 * semaphore. Each caller re-checks the cache once it holds the slot and exchanges the key only if
 * the token is still stale. The HttpClient and discovery helper are built once in the constructor
 * and shared by every exchange, and Dispose releases the client and the semaphore.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.Client;
using IF.Auth.Abstractions;
using IF.Auth.Provider.Broker.Discovery;

namespace IF.Auth.Provider.Broker;

/// <summary>
/// Exchanges an API key for access tokens with the broker, caching them so the key is never on the
/// hot request path. Safe for concurrent use: only one caller at a time performs an exchange.
/// </summary>
public sealed class ApiKeyAccessTokenProvider : IAccessTokenProvider, IDisposable
{
    private readonly ApiKeyClientOptions _options;
    private readonly HttpClient _http;
    private readonly BrokerDiscovery _discovery;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CachedToken? _cached;

    /// <param name="options">The options to use.</param>
    /// <exception cref="ArgumentException">The options are malformed.</exception>
    public ApiKeyAccessTokenProvider(ApiKeyClientOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Validation runs before the client is built, so malformed options throw without
        // allocating an HttpClient.
        _options.Validate();

        // With disposeHandler set to false, the supplied handler stays usable after this provider
        // is disposed, and the caller keeps ownership of it.
        _http = options.BackchannelHandler is not null
            ? new HttpClient(options.BackchannelHandler, disposeHandler: false)
            : new HttpClient();
        _http.Timeout = options.BackchannelTimeout;

        _discovery = new BrokerDiscovery(options.Issuer!, _http, options.UtcNow, default);
    }

    /// <inheritdoc />
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // This read pairs with the Volatile.Write below, so a caller outside the gate sees a fully
        // constructed CachedToken or none at all.
        var cached = Volatile.Read(ref _cached);
        if (cached is not null && IsFresh(cached))
        {
            return cached.AccessToken;
        }

        // If cancellation fires while waiting, the exception is thrown before the try block, so
        // Release is never called for a slot that was not acquired.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A concurrent caller may have refreshed while this one waited for the gate.
            if (_cached is { } current && IsFresh(current))
            {
                return current.AccessToken;
            }

            var metadata = await _discovery.GetAsync(cancellationToken, false).ConfigureAwait(false);

            var request = new TokenRequest
            {
                Address = metadata.TokenEndpoint,
                ClientId = _options.ClientId,
                ClientCredentialStyle = ClientCredentialStyle.PostBody,
                GrantType = "urn:ralvitor:params:oauth:grant-type:api_key",
            };
            request.Parameters.Add("api_key", _options.ApiKey);

            if (!string.IsNullOrWhiteSpace(_options.Scope))
            {
                request.Parameters.Add("scope", _options.Scope);
            }

            var response = await _http.RequestTokenAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsError)
            {
                throw BrokerAccessTokenProvider.Failure(response, "The API-key exchange failed.", cancellationToken);
            }

            if (string.IsNullOrEmpty(response.AccessToken))
            {
                throw new BrokerAuthenticationException("invalid_response", "The broker returned no access token.");
            }

            var expiresAt = BrokerAccessTokenProvider.AccessTokenExpiry(response.AccessToken, response.ExpiresIn, _options.UtcNow());
            Volatile.Write(ref _cached, new CachedToken(response.AccessToken, expiresAt));
            return response.AccessToken!;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// For example, a token expiring at 12:10:00 with the default 60-second margin counts as fresh
    /// until just before 12:09:00; the next call after that performs a new exchange.
    /// </summary>
    private bool IsFresh(CachedToken token) => token.ExpiresAt - _options.RefreshBeforeExpiry > _options.UtcNow();

    /// <inheritdoc />
    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }

    private sealed class CachedToken
    {
        public CachedToken(string accessToken, DateTimeOffset expiresAt)
        {
            AccessToken = accessToken;
            ExpiresAt = expiresAt;
        }

        public string AccessToken { get; }

        public DateTimeOffset ExpiresAt { get; }
    }
}
