/*
 * Fetches a broker's OpenID discovery document and its JSON Web Key Set, checks the document's
 * issuer against the configured one, and serves both from a time-limited cache. Both public calls
 * go through GetAsync. When the cache is fresh, it is returned without locking; otherwise one
 * caller at a time runs FetchAsync under a semaphore and publishes the result. FetchAsync reads
 * the document, fetches jwks_uri, parses the keys twice and stamps the result with the injected
 * clock. Transport, JSON and timeout failures come out as BrokerDiscoveryException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient;
using IF.Auth.Provider.Broker;
using Microsoft.IdentityModel.Tokens;
using DuendeKeySet = Duende.IdentityModel.Jwk.JsonWebKeySet;

namespace IF.Auth.Provider.Broker.Discovery
{
    /// <summary>The signing keys ID tokens are checked against.</summary>
    public interface IBrokerKeySource
    {
        Task<IReadOnlyList<SecurityKey>> GetSigningKeysAsync(bool forceRefresh, CancellationToken cancellationToken);
    }

    /// <summary>What discovery found: the endpoints and keys, in the form each consumer takes.</summary>
    public sealed class BrokerMetadata
    {
        /// <summary>
        /// Built only inside this assembly. FetchedAt is the injected clock's reading once the
        /// fetch has finished, and it drives cache expiry.
        /// </summary>
        internal BrokerMetadata(ProviderInformation providerInformation, IReadOnlyList<SecurityKey> signingKeys, DateTimeOffset fetchedAt)
        {
            ProviderInformation = providerInformation;
            SigningKeys = signingKeys;
            FetchedAt = fetchedAt;
        }

        public string TokenEndpoint => ProviderInformation.TokenEndpoint;
        public ProviderInformation ProviderInformation { get; }
        public IReadOnlyList<SecurityKey> SigningKeys { get; }
        public DateTimeOffset FetchedAt { get; }
    }

    /// <summary>
    /// Reads <c>{issuer}/.well-known/openid-configuration</c> and its JWKS, checks that the document
    /// names the pinned issuer, and caches both for <c>cacheDuration</c> (default one hour).
    /// </summary>
    public sealed class BrokerDiscovery : IBrokerKeySource
    {
        private static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromHours(1);
        private readonly Uri _issuer;
        private readonly HttpClient _http;
        private readonly Func<DateTimeOffset> _utcNow;
        private readonly TimeSpan _cacheDuration;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced as a whole, never changed in place, and read and written with Volatile so the
        /// lock-free fast path sees a complete object.
        /// </summary>
        private BrokerMetadata _cached;

        public BrokerDiscovery(Uri issuer, HttpClient http, Func<DateTimeOffset> utcNow, TimeSpan cacheDuration = default)
        {
            _issuer = issuer ?? throw new ArgumentNullException(nameof(issuer));
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
            // A zero (the default) or negative duration falls back to one hour, and a null clock
            // uses the system UTC clock.
            _cacheDuration = cacheDuration > TimeSpan.Zero ? cacheDuration : DefaultCacheDuration;
        }

        public async Task<BrokerMetadata> GetAsync(CancellationToken cancellationToken, bool forceRefresh = false)
        {
            var cached = Volatile.Read(ref _cached);
            // Fresh means age strictly below the duration. With one hour, a result fetched 59
            // minutes ago is returned, while one fetched exactly 60 minutes ago is refetched.
            if (!forceRefresh && cached != null && _utcNow() - cached.FetchedAt < _cacheDuration) return cached;

            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A concurrent caller may have fetched it meanwhile (a forced refresh still fetches).
                if (!forceRefresh && _cached != null && !ReferenceEquals(_cached, cached) &&
                    _utcNow() - _cached.FetchedAt < _cacheDuration)
                    return _cached;
                // Reached on a forced refresh or a stale or missing cache. If the fetch throws,
                // the previous cache stays in place and the finally still releases the semaphore.
                var fetched = await FetchAsync(cancellationToken).ConfigureAwait(false);
                Volatile.Write(ref _cached, fetched);
                return fetched;
            }
            finally { _gate.Release(); }
        }

        public async Task<IReadOnlyList<SecurityKey>> GetSigningKeysAsync(bool forceRefresh, CancellationToken cancellationToken)
            => (await GetAsync(cancellationToken, forceRefresh).ConfigureAwait(false)).SigningKeys;

        private async Task<BrokerMetadata> FetchAsync(CancellationToken cancellationToken)
        {
            var address = BrokerIssuer.Normalize(_issuer.AbsoluteUri) + "/.well-known/openid-configuration";
            JsonElement doc;
            string jwks;
            try
            {
                doc = JsonDocument.Parse(await GetStringAsync(address, cancellationToken).ConfigureAwait(false)).RootElement;
                var issuer = Text(doc, "issuer");
                // An issuer mismatch, a non-success status or a missing jwks_uri each throw
                // BrokerDiscoveryException from inside this try.
                if (!BrokerIssuer.Matches(_issuer, issuer))
                    throw new BrokerDiscoveryException($"The discovery document names issuer '{issuer}', not the configured '{_issuer}'.");
                jwks = await GetStringAsync(Required(doc, "jwks_uri"), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is JsonException ||
                                       (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // Only HTTP and JSON failures are wrapped here, plus a cancellation the caller did
                // not ask for, such as the HttpClient timing out. The caller's own cancellation
                // propagates as is.
                throw new BrokerDiscoveryException($"Discovery at {address} failed: {ex.Message}", ex);
            }

            IReadOnlyList<SecurityKey> keys;
            DuendeKeySet keySet;
            try
            {
                // The same JWKS text is read twice. The Microsoft.IdentityModel set yields the
                // SecurityKey list for checking ID tokens, and the Duende set goes into
                // ProviderInformation for OidcClient.
                keys = new JsonWebKeySet(jwks).GetSigningKeys().ToList();
                keySet = JsonSerializer.Deserialize<DuendeKeySet>(jwks);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is JsonException)
            {
                throw new BrokerDiscoveryException("The broker's key set could not be read.", ex);
            }

            // The authorization and token endpoints are required; the end-session and userinfo
            // endpoints become null when absent.
            var info = new ProviderInformation
            {
                IssuerName = Text(doc, "issuer"),
                AuthorizeEndpoint = Required(doc, "authorization_endpoint"),
                TokenEndpoint = Required(doc, "token_endpoint"),
                EndSessionEndpoint = Text(doc, "end_session_endpoint"),
                UserInfoEndpoint = Text(doc, "userinfo_endpoint"),
                KeySet = keySet
            };
            return new BrokerMetadata(info, keys, _utcNow());
        }

        private async Task<string> GetStringAsync(string address, CancellationToken cancellationToken)
        {
            using var response = await _http.GetAsync(address, cancellationToken).ConfigureAwait(false);
            // Any non-success status fails discovery, with the address and numeric status in the
            // message; the using disposes the response either way.
            if (!response.IsSuccessStatusCode)
                throw new BrokerDiscoveryException($"{address} answered {(int)response.StatusCode}.");
            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when the root is not an object, the property is missing, or it is not a
        /// JSON string, so a number or a JSON null counts as absent.
        /// </summary>
        private static string Text(JsonElement doc, string name)
            => doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static string Required(JsonElement doc, string name)
            => Text(doc, name) ?? throw new BrokerDiscoveryException($"The discovery document has no {name}.");
    }
}
