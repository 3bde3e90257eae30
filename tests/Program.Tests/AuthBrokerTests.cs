/*
 * These tests drive the broker sign-in client end to end and check the pieces it relies on. A
 * token provider is built over a file token store in a per-test temp folder, and each use of
 * `Store` re-reads that folder, so a saved session carries across provider instances like separate
 * runs. Interactive sign-in goes through `UserAtBrowser`, which posts the sign-in form and
 * captures the loopback redirect. The ID-token validator is built by reflection against a local
 * key source and clock. Option parsing and validation and the parsed-JWT token holder are also
 * checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient;
using IF.Auth.Abstractions;
using IF.Auth.Provider.Broker;
using IF.Auth.Provider.Broker.Discovery;
using IF.Auth.Provider.Broker.Storage;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Program.Tests
{
    public class AuthBrokerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "auth-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each read builds a new store over the same folder, so a load sees only what reached
        /// disk, not state held by an earlier instance.
        /// </summary>
        private FileTokenStore Store => new(_folder);

        public void Dispose()
        {
            // `DirectoryNotFoundException` derives from `IOException`, so a folder a test never
            // created, or one still held open, does not fail teardown.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// `ahead` shifts the provider's clock forward; for example
        /// `Options(TimeSpan.FromHours(2))` makes a token saved now look two hours old, which
        /// forces a refresh.
        /// </summary>
        private static BrokerClientOptions Options(TimeSpan? ahead = null) => new()
        {
            Issuer = new Uri(StandIns.SignIn.Address), ClientId = StandIns.Client,
            UtcNow = () => DateTimeOffset.UtcNow + (ahead ?? TimeSpan.Zero)
        };

        private static string Subject(string token) => new JsonWebToken(token).Subject;

        /// <summary>The user at the system browser: submits the sign-in form, which redirects to the loopback listener.</summary>
        private sealed class UserAtBrowser : IAuthChallengeHandler
        {
            private readonly string _action;
            /// <summary>
            /// `action` is posted as the form's `action` field: "signin" completes the sign-in, and
            /// "cancel" is expected to come back as `access_denied`.
            /// </summary>
            public UserAtBrowser(string action = "signin") => _action = action;

            public Task<Uri> HandleChallengeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
            {
                // The callback starts the form post in the background and returns a completed task
                // at once, so `CaptureAsync` can go on to receive the redirect the post leads to.
                // The 30-second token bounds the wait if no redirect arrives.
                return LoopbackRedirectListener.CaptureAsync(redirectUri, () =>
                {
                    _ = Task.Run(async () =>
                    {
                        using var browser = new HttpClient();
                        await browser.PostAsync(authorizationUri, new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["username"] = "alice", ["password"] = "alice", ["action"] = _action
                        }));
                    });
                    return Task.CompletedTask;
                }, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            }
        }

        [Fact]
        public async Task InteractiveSignInIsSavedResumedByTheNextRunAndRefreshedWhenStale()
        {
            string token;
            // First run: no session is stored, so the challenge handler signs in through the
            // browser and the result is saved.
            using (var first = new BrokerAccessTokenProvider(Options(), Store, new UserAtBrowser()))
                token = await first.GetAccessTokenAsync();
            Assert.Equal(StandIns.Alice, Subject(token));

            // Relaunch without a challenge handler: the token comes back silently from the store,
            // unchanged.
            using (var relaunch = new BrokerAccessTokenProvider(Options(), Store))
                Assert.Equal(token, await relaunch.TryGetAccessTokenSilentlyAsync());

            // With the clock two hours ahead, the saved token counts as stale, so the silent call
            // refreshes it. The new token must differ, keep the same subject, and be written back
            // to the store.
            using var later = new BrokerAccessTokenProvider(Options(TimeSpan.FromHours(2)), Store);
            var refreshed = await later.TryGetAccessTokenSilentlyAsync();
            Assert.NotEqual(token, refreshed);
            Assert.Equal(StandIns.Alice, Subject(refreshed));
            Assert.Equal(refreshed, (await Store.LoadAsync(default)).AccessToken);
        }

        [Fact]
        public async Task CancelledSignInPageIsARefusalAndSavesNothing()
        {
            using var provider = new BrokerAccessTokenProvider(Options(), Store, new UserAtBrowser("cancel"));
            var ex = await Assert.ThrowsAsync<BrokerAuthenticationException>(() => provider.SignInInteractiveAsync());
            Assert.Equal("access_denied", ex.Error);
            Assert.Null(await Store.LoadAsync(default));
        }

        [Fact]
        public async Task RefusedRefreshClearsTheSessionAndOnlyInteractionCanHelp()
        {
            // Stores an access token that expired a minute ago, paired with a refresh token the
            // server does not know, so the silent path must attempt a refresh that is refused.
            await Store.SaveAsync(new StoredTokens("stale", DateTimeOffset.UtcNow.AddMinutes(-1), "unknown-refresh-token"), default);
            using var provider = new BrokerAccessTokenProvider(Options(), Store);
            // A refused refresh yields null rather than an exception and deletes the stored
            // session.
            Assert.Null(await provider.TryGetAccessTokenSilentlyAsync());
            Assert.Null(await Store.LoadAsync(default));
            // With no challenge handler and nothing stored, the non-silent call can only fail with
            // `InteractionRequiredException`.
            await Assert.ThrowsAsync<InteractionRequiredException>(() => provider.GetAccessTokenAsync());
        }

        [Theory]
        [InlineData("76561190000000001", null)]
        [InlineData("76561190000000999", "invalid_grant")]
        public async Task SteamTicketSignInAndSignOut(string steamId, string error)
        {
            using var provider = new BrokerAccessTokenProvider(Options(), Store);
            // The ticket is the uppercase hex of the ID's UTF-8 bytes; the second inline ID is
            // expected to be rejected by the server with `invalid_grant`.
            var ticket = Convert.ToHexString(Encoding.UTF8.GetBytes(steamId));
            if (error != null)
            {
                Assert.Equal(error, (await Assert.ThrowsAsync<BrokerAuthenticationException>(() => provider.SignInWithSteamTicketAsync(ticket))).Error);
                return;
            }
            Assert.Equal(StandIns.Alice, Subject(await provider.SignInWithSteamTicketAsync(ticket)));
            Assert.NotNull(await Store.LoadAsync(default));
            // A "0x" prefix makes the ticket invalid hex, and the provider rejects it with
            // `ArgumentException`.
            await Assert.ThrowsAsync<ArgumentException>(() => provider.SignInWithSteamTicketAsync("0x" + ticket));

            // Sign-out deletes the stored tokens, so a later silent request finds nothing and
            // returns null.
            await provider.SignOutAsync();
            Assert.Null(await Store.LoadAsync(default));
            Assert.Null(await provider.TryGetAccessTokenSilentlyAsync());
        }

        [Fact]
        public async Task ApiKeyIsExchangedOnceForACachedToken()
        {
            ApiKeyClientOptions Key(string key) => new()
            {
                Issuer = new Uri(StandIns.SignIn.Address), ClientId = "program-service", ApiKey = key
            };
            using var machine = new ApiKeyAccessTokenProvider(Key("stand-in-api-key-1"));
            var token = await machine.GetAccessTokenAsync();
            Assert.Equal("svc-telemetry", Subject(token));
            // Equal tokens on the second call show it was served from the cache, not from a second
            // exchange.
            Assert.Equal(token, await machine.GetAccessTokenAsync()); // each exchange mints a token of its own

            using var wrong = new ApiKeyAccessTokenProvider(Key("not-a-key"));
            Assert.Equal("invalid_grant", (await Assert.ThrowsAsync<BrokerAuthenticationException>(() => wrong.GetAccessTokenAsync())).Error);
        }

        // --- ID-token validation (keys and clock local) --------------------------------------------------------

        private const string Issuer = "https://broker.example/";
        /// <summary>
        /// Two RSA keys simulate rotation: tokens are normally signed with `OldKey`, and `NewKey`
        /// is only published after a forced refetch.
        /// </summary>
        private static readonly RsaSecurityKey OldKey = new(RSA.Create(2048)) { KeyId = "old" };
        private static readonly RsaSecurityKey NewKey = new(RSA.Create(2048)) { KeyId = "new" };
        private static readonly SymmetricSecurityKey Shared = new(new byte[32]) { KeyId = "shared" };

        /// <summary>
        /// A forced refresh swaps `OldKey` for `NewKey`, so a token signed with `NewKey` validates
        /// only if the validator retries with `forceRefresh` after a key miss. `Shared` is in both
        /// sets, so the "hmac" case is rejected even though its key is present.
        /// </summary>
        private sealed class Keys : IBrokerKeySource
        {
            public Task<IReadOnlyList<SecurityKey>> GetSigningKeysAsync(bool forceRefresh, CancellationToken cancellationToken)
                => Task.FromResult<IReadOnlyList<SecurityKey>>(forceRefresh ? new SecurityKey[] { NewKey, Shared } : new SecurityKey[] { OldKey, Shared });
        }

        [Theory]
        [InlineData("valid", null)]
        [InlineData("rotated", null)]                        // signed with a key only a refetched key set has
        [InlineData("expiredWithinSkew", null)]
        [InlineData("expired", "invalid_token: the ID token has expired.")]
        [InlineData("notYet", "invalid_token: the ID token is not valid yet.")]
        [InlineData("issuer", "invalid_token: wrong issuer.")]
        [InlineData("slash", null)]                          // pinned with a path, issued with a trailing slash
        [InlineData("audience", "invalid_token: wrong audience.")]
        [InlineData("nonce", "invalid_nonce: the ID token's nonce does not match the sign-in request.")]
        [InlineData("hmac", "invalid_signature")]            // a shared-secret signature never passes
        public async Task IdTokenValidation(string variant, string error)
        {
            var now = DateTime.UtcNow;
            // With the five-minute skew passed to the validator, a token expired 4 minutes ago
            // still passes, while one expired 6 minutes ago fails. Likewise `notYet` starts 6
            // minutes ahead, past the skew.
            var expires = variant switch { "expired" => now.AddMinutes(-6), "expiredWithinSkew" => now.AddMinutes(-4), _ => now.AddMinutes(10) };
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = variant == "issuer" ? "https://other.example" : variant == "slash" ? Issuer + "tenant/" : Issuer.TrimEnd('/'),
                Audience = variant == "audience" ? "other-client" : "client",
                IssuedAt = now.AddMinutes(-20),
                NotBefore = variant == "notYet" ? now.AddMinutes(6) : now.AddMinutes(-20),
                Expires = variant == "notYet" ? now.AddMinutes(20) : expires,
                Claims = new Dictionary<string, object> { ["sub"] = "user-1", ["nonce"] = variant == "nonce" ? "other" : "n1" },
                SigningCredentials = variant == "hmac" ? new SigningCredentials(Shared, SecurityAlgorithms.HmacSha256)
                    : new SigningCredentials(variant == "rotated" ? NewKey : OldKey, SecurityAlgorithms.RsaSha256)
            });
            // The validator is looked up by full name in the broker assembly and created by
            // reflection. Its arguments are the key source, the pinned issuer, the client ID, the
            // expected nonce, a clock and the allowed skew.
            var type = typeof(BrokerClientOptions).Assembly.GetType("IF.Auth.Provider.Broker.Validation.JwksIdentityTokenValidator");
            var validator = (IIdentityTokenValidator)Activator.CreateInstance(type, new Keys(), new Uri(variant == "slash" ? Issuer + "tenant" : Issuer), "client", "n1",
                (Func<DateTimeOffset>)(() => DateTimeOffset.UtcNow), TimeSpan.FromMinutes(5));

            var result = await validator.ValidateAsync(token, new OidcClientOptions { ClientId = "client" });
            Assert.Equal(error, result.Error);
            // On success, the `sub` claim must reach the resulting principal.
            if (error == null) Assert.Equal("user-1", result.User.FindFirst("sub").Value);
        }

        // --- options ----------------------------------------------------------------------------------------

        [Theory]
        [InlineData("https://broker.example", "http://127.0.0.1/", true)]
        [InlineData("http://127.0.0.1:5081", "http://127.0.0.1:4321/", true)]
        [InlineData("https://broker.example", "com.example.app:/signed-in", true)]
        [InlineData("http://broker.example", "http://127.0.0.1/", false)]           // plain http off loopback
        [InlineData("https://broker.example/?tenant=a", "http://127.0.0.1/", false)]
        [InlineData("https://broker.example", "http://app.example/signed-in", false)]
        public void OptionsValidation(string issuer, string redirect, bool valid)
        {
            // `Scope` is whitespace, which must fall back to `DefaultScope`. Issuers must be
            // https, except loopback http, and carry no query; redirects must be loopback http or
            // a custom scheme.
            var options = BrokerClientOptions.FromConfiguration(new ConfigurationBuilder().AddInMemoryCollection(
                new Dictionary<string, string> { ["Issuer"] = issuer, ["ClientId"] = "client", ["Scope"] = " ", ["RedirectUri"] = redirect }).Build());
            Assert.Equal(BrokerClientOptions.DefaultScope, options.Scope);
            var error = Record.Exception(options.Validate);
            // The message argument shows the actual validation error when an expected-valid case
            // fails.
            Assert.True(valid ? error == null : error is ArgumentException, error?.Message);
        }

        [Fact]
        public void OptionsRejectAMissingClientAndNonPositiveLockTimeout()
        {
            // With no `ClientId`, validation throws. With a client set, a zero lock timeout is
            // rejected but null is accepted.
            var options = new BrokerClientOptions { Issuer = new Uri("https://broker.example") };
            Assert.Throws<ArgumentException>(options.Validate);
            options.ClientId = "client";
            options.TokenStoreLockTimeout = TimeSpan.Zero;
            Assert.Throws<ArgumentException>(options.Validate);
            options.TokenStoreLockTimeout = null;
            options.Validate();
        }
    }

    public class TokenHolderTests : EngineTest
    {
        [Fact]
        public void HoldsAParsedJwtUntilItExpiresOrIsInvalidated()
        {
            Make<LoggerFactoryControl>();
            var holder = Make<TokenStorageControl>();
            // The token has a ten-minute lifetime, so it expires within 15 minutes but not within
            // 5.
            var token = StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "api", TimeSpan.FromMinutes(10));
            holder.AccessToken = token;
            Assert.True(holder.IsValid);
            Assert.False(holder.ExpiresWithin(TimeSpan.FromMinutes(5)));
            Assert.True(holder.ExpiresWithin(TimeSpan.FromMinutes(15)));

            // A value that does not parse as a JWT throws `SecurityException` and leaves the
            // previously held token in place.
            Assert.Throws<System.Security.SecurityException>(() => holder.AccessToken = "opaque-token");
            Assert.Equal(token, holder.AccessToken);

            // The token starts five minutes ago with a one-minute lifetime, so it is stored but
            // already expired.
            holder.AccessToken = StandIns.SignIn.MintAccessToken(StandIns.Alice, StandIns.Client, "api", TimeSpan.FromMinutes(1), DateTime.UtcNow.AddMinutes(-5));
            Assert.False(holder.IsValid);
            holder.Invalidate();
            // After `Invalidate` there is no expiry time, and `ExpiresWithin` treats a missing
            // expiry as expiring within any span, even zero.
            Assert.Null(holder.ValidTo);
            Assert.True(holder.ExpiresWithin(TimeSpan.Zero));
        }
    }
}
