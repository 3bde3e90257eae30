using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Infrastructure;
using IF.Auth.Abstractions;
using IF.Auth.Provider.Broker.Browser;
using IF.Auth.Provider.Broker.Discovery;
using IF.Auth.Provider.Broker.Storage;
using IF.Auth.Provider.Broker.Validation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace IF.Auth.Provider.Broker
{
    /// <summary>
    /// <see cref="IAccessTokenProvider"/> for clients of the broker's authentication
    /// service: authorization code + PKCE against the broker, tokens persisted through an
    /// <see cref="ITokenStore"/>, <c>refresh_token</c> grant, discovery, and the Steam
    /// ticket exchange.
    ///
    /// One method, <see cref="GetAccessTokenAsync"/>: a fresh persisted access token when
    /// there is one, otherwise a silent refresh, otherwise the interactive flow the
    /// injected <see cref="IAuthChallengeHandler"/> shows. Concurrent callers (threads or
    /// other processes sharing the store) refresh the same session once.
    /// </summary>
    public sealed class BrokerAccessTokenProvider : IAccessTokenProvider, IDisposable
    {
        static BrokerAccessTokenProvider()
        {
            // Turns off Duende's serialization of objects into its log output. This is
            // process-wide and runs once, before the first use of this type.
            LogSerializer.Enabled = false;
        }
        /// <summary>
        /// Lock wait for the opportunistic save of an unsaved session. It is kept tiny so that a
        /// token already in hand is never delayed.
        /// </summary>
        private static readonly TimeSpan PersistLockWait = TimeSpan.FromMilliseconds(1);
        private static readonly TimeSpan PersistBackoffMin = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan PersistBackoffMax = TimeSpan.FromMinutes(1);

        private const string RefreshBusy =
            "Another process kept the token store locked while it refreshed the same session; " +
            "the session is kept, try again.";
        private const string SignOutBusy =
            "Another process kept the token store locked, so signing out did not happen; " +
            "the session is kept, try signing out again.";

        private readonly BrokerClientOptions _options;
        private readonly Uri _issuer;
        private readonly ITokenStore _store;
        private readonly HttpClient _http;
        private readonly BrokerDiscovery _discovery;
        private readonly ILogger _logger;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private IAuthChallengeHandler _challengeHandler;
        private StoredTokens _current;
        // A session the library has in memory but could not persist, with the base it
        // diverged from: re-tried on later token operations and dropped by SignOut.
        private StoredTokens _unsaved;
        private StoredTokens _unsavedBase;
        private TimeSpan _persistBackoff = PersistBackoffMin;
        private bool _degradedLockLogged;
        private long _nextPersistAttempt;
        private bool _loaded;
        private long _sessionGeneration;

        public BrokerAccessTokenProvider(BrokerClientOptions options, ITokenStore tokenStore,
            IAuthChallengeHandler challengeHandler = null)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _options.Validate();
            _issuer = options.Issuer;
            _store = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
            _challengeHandler = challengeHandler;
            _logger = (options.LoggerFactory ?? NullLoggerFactory.Instance).CreateLogger<BrokerAccessTokenProvider>();

            // With disposeHandler false, a handler supplied in the options outlives this provider.
            // Dispose releases only the HttpClient.
            _http = options.BackchannelHandler != null
                ? new HttpClient(options.BackchannelHandler, disposeHandler: false)
                : new HttpClient();
            _http.Timeout = options.BackchannelTimeout;
            _discovery = new BrokerDiscovery(_issuer, _http, options.UtcNow);
        }

        public IAuthChallengeHandler ChallengeHandler
        {
            get => Volatile.Read(ref _challengeHandler);
            set => Volatile.Write(ref _challengeHandler, value);
        }

        public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            // The gate lets one token operation at a time run in this process. Every core method
            // below assumes it is held.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await SilentCoreAsync(cancellationToken).ConfigureAwait(false)
                       ?? await InteractiveCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
        }

        public async Task<string> TryGetAccessTokenSilentlyAsync(CancellationToken cancellationToken = default)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { return await SilentCoreAsync(cancellationToken).ConfigureAwait(false); }
            finally { _gate.Release(); }
        }

        public async Task<string> SignInInteractiveAsync(CancellationToken cancellationToken = default)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { return await InteractiveCoreAsync(cancellationToken).ConfigureAwait(false); }
            finally { _gate.Release(); }
        }

        public async Task<string> SignInWithSteamTicketAsync(string ticketHex,
            CancellationToken cancellationToken = default)
        {
            // A malformed ticket is rejected before waiting for the gate or calling the network.
            ValidateHexTicket(ticketHex);
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
                var metadata = await _discovery.GetAsync(cancellationToken).ConfigureAwait(false);
                var response = await _http.RequestTokenAsync(new TokenRequest
                {
                    Address = metadata.TokenEndpoint,
                    ClientId = _options.ClientId,
                    ClientCredentialStyle = ClientCredentialStyle.PostBody,
                    GrantType = "urn:ralvitor:params:oauth:grant-type:steam_ticket",
                    Parameters =
                    {
                        { "ticket", ticketHex, ParameterReplaceBehavior.None },
                        { "scope", _options.Scope, ParameterReplaceBehavior.None }
                    }
                }, cancellationToken).ConfigureAwait(false);
                if (response.IsError) throw Failure(response, "The Steam ticket exchange failed.", cancellationToken);

                await ValidateGrantIdentityTokenAsync(response, cancellationToken).ConfigureAwait(false);
                // No refresh token is carried forward from an earlier session.
                var tokens = ToStoredTokens(response, previousRefreshToken: null);
                // This path does not hold the store lock, so CommitAsync takes the lock itself.
                await CommitAsync(tokens, storeLockHeld: false, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Signed in with a Steam session ticket.");
                return tokens.AccessToken;
            }
            finally { _gate.Release(); }
        }

        public async Task<string> RefreshAsync(CancellationToken cancellationToken = default)
        {
            // A session that changed while this call waited for the gate is already a
            // newer one than the caller saw; it is handed out instead of refreshing again.
            var generationSeen = Interlocked.Read(ref _sessionGeneration);
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
                // If the generation moved while this call waited for the gate, some other call
                // already changed the session. Its token is returned, and the refresh token is not
                // spent again. When the session was cleared (_current null), the call goes on and
                // throws below.
                if (Interlocked.Read(ref _sessionGeneration) != generationSeen && _current != null)
                    return _current.AccessToken;

                // Exclude other processes while refreshing. Their exclusion means the
                // winner's tokens are already on disk when the lock is taken — waiting
                // for it before loading adopts the winner's fresh session instead of
                // spending their refresh token a second time.
                using (await AcquireStoreLockAsync(cancellationToken, RefreshBusy).ConfigureAwait(false))
                {
                    var known = _current;

                    await ReloadAsync(cancellationToken).ConfigureAwait(false);
                    // Tokens stored by another process are adopted only if they differ from what
                    // this process held before the reload and are still fresh. An unchanged
                    // session goes on to refresh, because the caller asked for a refresh
                    // explicitly.
                    if (_current != null && !SameSession(known, _current) && IsFresh(_current))
                    {
                        _logger.LogDebug("Another process refreshed the session; using the stored tokens.");
                        return _current.AccessToken;
                    }

                    // A missing session and a session without a refresh token both end here.
                    // Neither can be refreshed.
                    if (_current?.RefreshToken == null)
                        throw new InteractionRequiredException("There is no refresh token; sign in again.");

                    // RefreshCoreAsync returns null only when the broker refused the token. That
                    // case has already cleared the session.
                    return await RefreshCoreAsync(cancellationToken).ConfigureAwait(false)
                           ?? throw new InteractionRequiredException(
                               "The broker rejected the refresh token; sign in again.");
                }
            }
            finally { _gate.Release(); }
        }

        public async Task SignOutAsync(CancellationToken cancellationToken = default)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Signing out must see a session another process just stored: were it
                // cleared without that session having come through us, this process would
                // hand it right back on its next call — sign-out silently undone.
                using (await AcquireStoreLockAsync(cancellationToken, SignOutBusy).ConfigureAwait(false))
                    await _store.ClearAsync(cancellationToken).ConfigureAwait(false);

                // Clearing before an unflushed save would resurrect the session on the
                // next reload, so an unsaved one is dropped with it — signing out wins.
                ForgetUnsaved();
                _current = null;
                // _loaded stays true, so the next call does not reload from the store. A cleared
                // session reads as none without another store read.
                _loaded = true;
                Interlocked.Increment(ref _sessionGeneration);
            }
            finally { _gate.Release(); }
        }

        public void Dispose()
        {
            _http.Dispose();
            _gate.Dispose();
        }

        // --- core flows (under the gate) ----------------------------------------

        private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
        {
            // The store is read once per provider. Later reads go through ReloadAsync under the
            // store lock.
            if (_loaded) return;
            _current = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            _loaded = true;
        }

        /// <summary>Silent path: fresh access token, or a refresh if one is on file; null when only interaction can help.</summary>
        private async Task<string> SilentCoreAsync(CancellationToken cancellationToken)
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            if (_current != null && IsFresh(_current))
            {
                // A session still only in memory gets another shot at the disk first.
                if (_unsaved == null) return _current.AccessToken;
                await TryPersistUnsavedAsync(cancellationToken).ConfigureAwait(false);
                // The persist attempt may have adopted another process's session, so freshness is
                // checked again.
                if (_current != null && IsFresh(_current)) return _current.AccessToken;
            }

            using (await AcquireStoreLockAsync(cancellationToken, RefreshBusy).ConfigureAwait(false))
            {
                // Another process may have refreshed the session while the lock was held.
                await ReloadAsync(cancellationToken).ConfigureAwait(false);
                if (_current != null && IsFresh(_current))
                {
                    _logger.LogDebug("Another process refreshed the session; using the stored tokens.");
                    return _current.AccessToken;
                }
                // Null means only an interactive sign-in can help. GetAccessTokenAsync falls
                // through to that; TryGetAccessTokenSilentlyAsync hands the null to its caller.
                return _current?.RefreshToken != null
                    ? await RefreshCoreAsync(cancellationToken).ConfigureAwait(false)
                    : null;
            }
        }

        private async Task<IDisposable> AcquireStoreLockAsync(
            CancellationToken cancellationToken,
            string busyMessage = RefreshBusy)
        {
            try
            {
                return await AcquireRawStoreLockAsync(
                    _options.EffectiveTokenStoreLockTimeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TokenStoreLockTimeoutException ex)
            {
                // A lock timeout turns into BrokerUnavailableException with the operation-specific
                // message, keeping the inner exception.
                throw new BrokerUnavailableException(busyMessage, ex);
            }
        }

        private async Task<IDisposable> AcquireRawStoreLockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // A store without cross-process locking gets a lock that does nothing. Only the
            // in-process gate then keeps refreshes apart.
            if (!(_store is ICrossProcessTokenStore lockable)) return NoLock.Instance;
            var handle = await lockable.AcquireLockAsync(timeout, cancellationToken).ConfigureAwait(false);
            // A handle that reports NotLocked means there is no exclusion between processes. The
            // warning is logged once per provider.
            if (handle is CrossProcessLockHandle { NotLocked: true } && !_degradedLockLogged)
            {
                _degradedLockLogged = true;
                _logger.LogWarning(
                    "The token store's cross-process lock could not be opened (another account or " +
                    "integrity level owns it); refreshing without cross-process exclusion.");
            }
            return handle;
        }

        private async Task ReloadAsync(CancellationToken cancellationToken)
        {
            var loaded = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            _loaded = true;
            if (_unsaved != null)
            {
                // The unsaved session wins only while the store still holds exactly the session it
                // diverged from. Any other content on disk was written by someone else later, so
                // that content is adopted and the unsaved one is dropped.
                if (SameSession(loaded, _unsavedBase))
                {
                    // The store still holds the base: the unsaved session is the newest
                    // one, so it stays and is saved again.
                    Publish(_unsaved);
                    // Saving is not cancelled, so tokens the broker already issued are not lost to
                    // the caller's cancellation. A failure leaves _unsaved set, so a later call
                    // tries again.
                    await TrySaveUnsavedAsync().ConfigureAwait(false);
                    return;
                }
                _logger.LogInformation(
                    "Another process saved a newer session; it replaces the one this process could not save.");
                ForgetUnsaved();
            }
            Publish(loaded);
        }

        private async Task TrySaveUnsavedAsync()
        {
            try
            {
                await _store.SaveAsync(_unsaved, CancellationToken.None).ConfigureAwait(false);
                ForgetUnsaved();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex,
                    "The session still could not be saved; it is kept in memory and saved later.");
            }
        }

        /// <summary>
        /// One persist attempt under the store lock with a short wait. While the session
        /// stays unsaved, further attempts back off (doubling up to a minute), timed by a
        /// stopwatch.
        /// </summary>
        private async Task TryPersistUnsavedAsync(CancellationToken cancellationToken)
        {
            // Until the stamped tick arrives, a fresh in-memory session is handed out without
            // touching the store. This keeps every call from paying for a lock attempt while a
            // save keeps failing.
            if (System.Diagnostics.Stopwatch.GetTimestamp()
                < Interlocked.Read(ref _nextPersistAttempt))
                return;
            try
            {
                // Waits only PersistLockWait (1 ms) for the lock, because this runs on the silent
                // path while a fresh token is already in hand. A busy store surfaces as
                // TokenStoreLockTimeoutException and is skipped below.
                using (await AcquireRawStoreLockAsync(PersistLockWait, cancellationToken).ConfigureAwait(false))
                    await ReloadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (TokenStoreLockTimeoutException) { } // busy right now: keep the session, retry later
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex,
                    "The token store could not be read; the session is kept in memory and saved later.");
            }
            // A successful save, or another process's newer session taking over, resets the
            // backoff. The next failure then starts again at 2 s.
            if (_unsaved == null) _persistBackoff = PersistBackoffMin;
            else
            {
                // The next attempt is stamped in Stopwatch ticks, not wall-clock time, so clock
                // changes cannot move it. With a 2 s backoff and a Frequency of 10,000,000 ticks
                // per second, the attempt lands 20,000,000 ticks ahead.
                Interlocked.Exchange(ref _nextPersistAttempt,
                    System.Diagnostics.Stopwatch.GetTimestamp()
                    + (long)(_persistBackoff.TotalSeconds * System.Diagnostics.Stopwatch.Frequency));
                // Doubles the wait after each failed attempt and caps it at one minute: 2 s, 4 s,
                // 8 s, 16 s, 32 s, then 60 s from there on.
                _persistBackoff = _persistBackoff + _persistBackoff > PersistBackoffMax
                    ? PersistBackoffMax
                    : _persistBackoff + _persistBackoff;
            }
        }

        /// <summary>
        /// When the session is unchanged, Publish keeps the generation and _current as they are, so
        /// an identical reload does not count as a new session.
        /// </summary>
        private void Publish(StoredTokens tokens)
        {
            // An unchanged session keeps its generation: adopting another process's
            // refresh must not make this process spend its own refresh token behind it.
            if (SameSession(_current, tokens))
                return;
            _current = tokens;
            Interlocked.Increment(ref _sessionGeneration);
        }

        private void ForgetUnsaved()
        {
            _unsaved = null;
            _unsavedBase = null;
        }

        /// <summary>
        /// Whether the store could be read. A session the store never saw must not be
        /// stamped as though it came from there.
        /// </summary>
        private async Task<(bool Ok, StoredTokens Tokens)> TryLoadAsync()
        {
            // A cancellation token is not passed, because this read only fixes the unsaved
            // session's base after the broker has answered.
            try { return (true, await _store.LoadAsync(CancellationToken.None).ConfigureAwait(false)); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "The token store could not be read.");
                return (false, null);
            }
        }

        /// <summary>
        /// The persisted session follows the token pair. OIDC refresh responses can omit
        /// refresh-token rotation, so an access-token-only change is still a different
        /// session from the caller's perspective.
        /// </summary>
        private static bool SameSession(StoredTokens a, StoredTokens b)
        {
            // Two sessions are the same only when both the access token and the refresh token
            // match ordinally. Two nulls also count as the same, while null against a session
            // never does.
            if (a != null && b != null)
            {
                return string.Equals(a.AccessToken, b.AccessToken, StringComparison.Ordinal)
                    && string.Equals(a.RefreshToken, b.RefreshToken, StringComparison.Ordinal);
            }

            return a == null && b == null;
        }

        /// <summary>
        /// Refreshes the current (reloaded) session; null = the broker refused it and it
        /// was cleared, so the caller may still run an interactive flow.
        /// </summary>
        private async Task<string> RefreshCoreAsync(CancellationToken cancellationToken)
        {
            // Callers reach this method only after checking that _current and its refresh token
            // are non-null.
            var current = _current!;
            var refreshToken = current.RefreshToken!;

            var metadata = await _discovery.GetAsync(cancellationToken).ConfigureAwait(false);
            var response = await _http.RequestRefreshTokenAsync(new RefreshTokenRequest
            {
                Address = metadata.TokenEndpoint,
                ClientId = _options.ClientId,
                ClientCredentialStyle = ClientCredentialStyle.PostBody,
                RefreshToken = refreshToken
            }, cancellationToken).ConfigureAwait(false);

            if (response.IsError)
            {
                // Only a refusal clears the store and memory. Network and server faults throw
                // below and keep the session for a later retry.
                if (IsRejection(response))
                {
                    _logger.LogInformation("The broker rejected the refresh token ({Error}); the user has to sign in again.", response.Error);
                    await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
                    ForgetUnsaved();
                    _current = null;
                    // Bumping the generation makes a waiting RefreshAsync see that the session
                    // changed. With _current null, that call still goes on to its own checks.
                    Interlocked.Increment(ref _sessionGeneration);
                    return null;
                }
                throw Failure(response, "The refresh failed.", cancellationToken);
            }

            // A refresh carrying an id_token is validated like grant tokens; one without
            // an id_token is accepted.
            await ValidateGrantIdentityTokenAsync(response, cancellationToken).ConfigureAwait(false);

            var tokens = ToStoredTokens(response, previousRefreshToken: refreshToken);
            await CommitAsync(tokens, storeLockHeld: true, cancellationToken).ConfigureAwait(false);
            return tokens.AccessToken;
        }

        // --- interactive flow ----------------------------------------------------

        private async Task<string> InteractiveCoreAsync(CancellationToken cancellationToken)
        {
            var handler = ChallengeHandler
                ?? throw new InteractionRequiredException(
                    "No usable session and no sign-in view (IAuthChallengeHandler) was supplied.");

            var metadata = await _discovery.GetAsync(cancellationToken).ConfigureAwait(false);

            // A random nonce, sent with the authorize request and checked in the ID token.
            var nonce = Base64UrlEncoder.Encode(RandomBytes(32));
            var redirectUri = Browser.LoopbackRedirect.Resolve(_options.RedirectUri);

            var client = new OidcClient(new OidcClientOptions
            {
                // Normalized to the issuer's exact `iss`.
                Authority = BrokerIssuer.Normalize(_issuer.AbsoluteUri),
                ProviderInformation = metadata.ProviderInformation,
                RefreshDiscoveryDocumentForLogin = false,
                ClientId = _options.ClientId,
                Scope = _options.Scope,
                RedirectUri = redirectUri,
                Browser = new ChallengeHandlerBrowser(handler),
                IdentityTokenValidator = new JwksIdentityTokenValidator(
                    _discovery, _issuer, _options.ClientId, nonce, _options.UtcNow, _options.ClockSkew),
                Policy = new Policy { RequireIdentityTokenSignature = true },
                ClockSkew = _options.ClockSkew,
                LoadProfile = false,
                DisablePushedAuthorization = true,
                TokenClientCredentialStyle = ClientCredentialStyle.PostBody,
                HttpClientFactory = _ => _http,
                LoggerFactory = NullLoggerFactory.Instance
            });

            var result = await client.LoginAsync(new LoginRequest
            {
                FrontChannelExtraParameters = new Parameters { { "nonce", nonce, ParameterReplaceBehavior.None } }
            }, cancellationToken).ConfigureAwait(false);

            if (result.IsError)
                throw new BrokerAuthenticationException(result.Error, result.ErrorDescription);
            // A successful login without an ID token is still refused, so every interactive
            // session has a validated identity.
            if (string.IsNullOrEmpty(result.IdentityToken))
                throw new BrokerAuthenticationException("invalid_response", "The broker returned no ID token.");

            // An interactive sign-in starts a new session and inherits no earlier refresh token.
            var tokens = ToStoredTokens(result.TokenResponse, previousRefreshToken: null);
            await CommitAsync(tokens, storeLockHeld: false, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Signed in interactively.");
            return tokens.AccessToken;
        }

        /// <summary>
        /// Keeps a new session in memory — the answer to the call is never riding on
        /// whether a disk is writable right now — then tries to put it in the store.
        /// </summary>
        private async Task CommitAsync(StoredTokens tokens, bool storeLockHeld, CancellationToken cancellationToken)
        {
            // Keep the first memory the store is known to share with us; a chain of
            // failed saves must not move it forward past the bytes on disk.
            var oldBase = _unsaved != null ? _unsavedBase : _current;
            // _unsaved and _current hold the same new session. Until a save succeeds, later
            // reloads compare the store against _unsavedBase to decide which session is newer.
            _unsaved = tokens;
            _unsavedBase = oldBase;
            _current = tokens;
            _loaded = true;
            // Every new session bumps the generation. A RefreshAsync that was queued behind this
            // call then returns the new token instead of refreshing again.
            Interlocked.Increment(ref _sessionGeneration);

            // storeLockHeld is true only when called from RefreshCoreAsync, and that method always
            // runs inside AcquireStoreLockAsync.
            if (storeLockHeld)
            {
                // Already inside the store's refresh lock — save, and let a failure
                // propagate: taking the lock again would time out against our own hold.
                await _store.SaveAsync(tokens, CancellationToken.None).ConfigureAwait(false);
                ForgetUnsaved();
            }
            else
            {
                // Taking the lock and saving are not cancelled: tokens the broker has
                // already issued must not be lost to the caller's cancellation.
                IDisposable held;
                try
                {
                    held = await AcquireRawStoreLockAsync(
                        _options.EffectiveTokenStoreLockTimeout, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (TokenStoreLockTimeoutException)
                {
                    // The login itself succeeded — only the persist lost the race — so
                    // the call must still answer. Another process's newer session on
                    // disk wins; the unsaved one is retried on the next call.
                    var (locked, current) = await TryLoadAsync().ConfigureAwait(false);
                    // The base moves to what the store holds now, but only when the store could
                    // actually be read. A failed read keeps the old base rather than stamping a
                    // null that the store never held.
                    if (locked) _unsavedBase = current;
                    _logger.LogWarning(
                        "Signed in, but another process kept the token store locked; the " +
                        "session is kept in memory and saved on the next call.");
                    // Cancellation is checked only after the session is safe in memory. The caller
                    // can then still see the cancellation without the tokens being lost.
                    cancellationToken.ThrowIfCancellationRequested();
                    return;
                }

                using (held)
                {
                    try { await _store.SaveAsync(tokens, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The base of the unsaved session must be what the store holds
                        // NOW: a later adoption would otherwise mistake some other
                        // process's session for this one's pre-unsaved filesystem state
                        // and put it back.
                        var (locked, current) = await TryLoadAsync().ConfigureAwait(false);
                        // The original save exception is rethrown unchanged after the base is
                        // updated.
                        if (locked) _unsavedBase = current;
                        throw;
                    }
                    ForgetUnsaved();
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>id_token validation against discovery, used where a token response carries one.</summary>
        private async Task ValidateGrantIdentityTokenAsync(TokenResponse response, CancellationToken cancellationToken)
        {
            // A response without an id_token passes unchecked. The validator is given no nonce,
            // because these grants send none.
            if (string.IsNullOrEmpty(response.IdentityToken)) return;
            var validator = new JwksIdentityTokenValidator(
                _discovery, _issuer, _options.ClientId, null, _options.UtcNow, _options.ClockSkew);
            var result = await validator.ValidateAsync(
                response.IdentityToken, new OidcClientOptions { ClientId = _options.ClientId }, cancellationToken)
                .ConfigureAwait(false);
            if (result.IsError)
                throw new BrokerAuthenticationException("invalid_id_token", result.Error);
        }

        // --- tokens & classification ----------------------------------------------

        private StoredTokens ToStoredTokens(TokenResponse response, string previousRefreshToken)
        {
            if (response == null || string.IsNullOrEmpty(response.AccessToken))
                throw new BrokerAuthenticationException("invalid_response", "The broker returned no access token.");

            return new StoredTokens(
                response.AccessToken,
                AccessTokenExpiry(response.AccessToken, response.ExpiresIn, _options.UtcNow()),
                string.IsNullOrEmpty(response.RefreshToken) ? previousRefreshToken : response.RefreshToken);
        }

        /// <summary>
        /// expires_in wins; the JWT exp is the fallback when the response carries none.
        /// A token whose exp says it is already expired keeps that reading — it is stored
        /// stale, and the next call refreshes it.
        /// </summary>
        internal static DateTimeOffset AccessTokenExpiry(string accessToken, int expiresIn, DateTimeOffset now)
        {
            // Example: expires_in 3600 with now at 12:00:00 gives an expiry of 13:00:00. A value
            // of zero or below falls through to the JWT exp claim.
            if (expiresIn > 0) return now.AddSeconds(expiresIn);
            try
            {
                var jwt = new JsonWebToken(accessToken);
                if (jwt.TryGetPayloadValue("exp", out long exp))
                    return DateTimeOffset.FromUnixTimeSeconds(exp);
            }
            catch (ArgumentException) { }
            // An opaque token or a JWT without exp gets expiry = now, so IsFresh is false and the
            // next call refreshes.
            return now; // undetermined expiry: stored stale, refresh on the next call
        }

        /// <summary>
        /// Example: expiry 12:10 with RefreshBeforeExpiry of 5 min is fresh only while now is
        /// before 12:05. At 12:05 exactly, the token is already stale.
        /// </summary>
        private bool IsFresh(StoredTokens tokens) =>
            tokens.AccessTokenExpiresAt - _options.RefreshBeforeExpiry > _options.UtcNow();

        /// <summary>
        /// A protocol error or HTTP 401 counts as a refusal of the refresh token and
        /// clears the session; other HTTP statuses and transport faults do not.
        /// </summary>
        internal static bool IsRejection(ProtocolResponse response) =>
            response.ErrorType == ResponseErrorType.Protocol ||
            (response.ErrorType == ResponseErrorType.Http && response.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized);

        /// <summary>
        /// A caller's cancellation always propagates as the cancellation itself
        /// (OperationCanceledException — shutdown handling must see cancellation, not transport
        /// noise; Duende reports cancelled requests as ResponseErrorType.Exception). A fault
        /// under an expired deadline when the caller did not cancel is NOT cancellation — it
        /// stays transport noise, and tokens are never lost to it.
        /// </summary>
        internal static Exception Failure(ProtocolResponse response, string context, CancellationToken cancellationToken)
        {
            // All three conditions must hold. A request that timed out while the caller's token
            // was not cancelled falls through and is reported as unavailable.
            if (response.ErrorType == ResponseErrorType.Exception &&
                response.Exception is OperationCanceledException oce && cancellationToken.IsCancellationRequested)
                return oce;

            // A refusal surfaces as an authentication error, with "invalid_request" when the
            // broker gave no error code. Everything else becomes BrokerUnavailableException, with
            // the context prefixed to the error.
            return IsRejection(response)
                ? new BrokerAuthenticationException(response.Error ?? "invalid_request",
                      (response as TokenResponse)?.ErrorDescription)
                : new BrokerUnavailableException(context + " " + response.Error, response.Exception);
        }

        private static void ValidateHexTicket(string ticketHex)
        {
            if (string.IsNullOrWhiteSpace(ticketHex))
                throw new ArgumentException("A Steam ticket is required.", nameof(ticketHex));
            // An odd length is refused, because two hex characters encode one byte.
            if (ticketHex.Length % 2 != 0)
                throw new ArgumentException("A hex-encoded Steam ticket has an even number of characters.", nameof(ticketHex));
            foreach (var c in ticketHex)
            {
                // Only ASCII hex digits in either case are accepted. Whitespace and a "0x" prefix
                // are refused.
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex)
                    throw new ArgumentException("The Steam ticket must be hex-encoded (GetAuthTicketForWebApi bytes as hex).", nameof(ticketHex));
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            // A cryptographic RNG is used, because the bytes become a nonce that must not be
            // predictable.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// A lock that does nothing, shared as one instance. Disposing it has no effect, so it can
        /// be reused in every using block.
        /// </summary>
        private sealed class NoLock : IDisposable
        {
            public static readonly NoLock Instance = new NoLock();
            public void Dispose() { }
        }
    }
}
