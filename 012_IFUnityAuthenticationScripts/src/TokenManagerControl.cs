using System;
using System.Threading;
using System.Threading.Tasks;

using IF.Auth.Abstractions;
using IF.Auth.Provider.Broker;
using IF.Unity.Engine.Scripts;
using IF.Unity.SceneManager.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using IOPath = System.IO.Path;

namespace IF.Unity.Authentication.Scripts
{
   using Environment = System.Environment;

   /// <summary>
   /// Keeps one access token valid for the signed-in user. All token acquisition, resume, silent
   /// renewal and sign-out go through _semaphore, so only one of them touches token storage or the
   /// provider at a time.
   /// </summary>
   public class TokenManagerControl : StrictMonoBehaviour
   {

      /// <summary>
      /// Seconds of validity left at which the monitor stops trusting the token and renews it.
      /// </summary>
      [Range(60, 300)]
      public int MaxRemainingTokenValiditySeconds = 240;

      /// <summary>
      /// Number of counted failures after which the renewal policy suspends token acquisition.
      /// </summary>
      public int MaxTokenAcquireFailCount = 3;

      // Wall-clock budget for an interactive sign-in.
      [Range(60, 600)]
      public int InteractiveAuthTimeoutSeconds = 300;

      // Upper bound for one silent renewal attempt.
      [Range(10, 180)]
      public int HeadlessRenewTimeoutSeconds = 60;

      public UnityEvent OnTokenInvalidated = new UnityEvent();

      public UnityEvent OnTokenAcquiring = new UnityEvent();
      public UnityEvent OnTokenAcquired = new UnityEvent();

      public TokenAcquireFailedEvent OnTokenAcquireFailed = new TokenAcquireFailedEvent();

      public UnityEvent TokenAcquireSuspended = new UnityEvent();

      private CloudDetails _currentCloud;
      public CloudDetails CloudDetails
      {
         get { return _currentCloud; }
         set
         {
            _currentCloud = value;
            // Dropping the provider makes the next GetOrCreateTokenProvider build one for the new
            // cloud. This happens even when the same value is assigned again.
            _tokenProvider = null;
         }
      }

      // Selects the embedded browser instead of the default browser for interactive sign-in.
      private bool _useEmbeddedBrowser;
      public bool UseEmbeddedBrowser
      {
         get { return _useEmbeddedBrowser; }
         set
         {
            if (_useEmbeddedBrowser == value) return;
            _useEmbeddedBrowser = value;
            _tokenProvider = null;                // next GetOrCreateTokenProvider() builds the handler again
         }
      }

      // Builds the challenge handler the embedded provider uses.
      // When unset, UseEmbeddedBrowser = true fails instead of silently falling back.
      public Func<IAuthChallengeHandler> EmbeddedChallengeHandlerFactory { get; set; }

      // Ticket source for the Steam sign-in path.
      public ISteamTicketSource SteamTickets { get; set; }

      private UnattendedTokenRenewer _unattendedRenewer;
      private CancellationTokenSource _unattendedCts;
      private bool _unattendedRenewalInFlight;
      internal TokenRenewalPolicy RenewalPolicy
      {
         get
         {
            if (_renewalPolicy == null)
            {
               _renewalPolicy = new TokenRenewalPolicy(MaxTokenAcquireFailCount);
            }
            // Reapplied on every read, so a change to MaxTokenAcquireFailCount at runtime (for
            // example in the Inspector) takes effect without rebuilding the policy and losing its
            // counts.
            _renewalPolicy.MaxCountedFailures = MaxTokenAcquireFailCount;
            return _renewalPolicy;
         }
      }
      private TokenRenewalPolicy _renewalPolicy;

      // Set when the process was launched unattended — see UnattendedLaunch.
      public bool Unattended { get; set; }

      private IAccessTokenProvider _tokenProvider;
      private TokenStorageControl _tokenStorage;
      private ILogger _logger;

      protected override void OnEnable()
      {
         base.OnEnable();

         _logger = this.GetLogger<TokenManagerControl>();
         _tokenStorage = this.GetSingleInstanceComponent<TokenStorageControl>(true, true);

         // Never go back to false once true.
         if (!Unattended && new UnattendedLaunch().IsUnattended)
         {
            Unattended = true;
            _logger.LogInformation("[Auth] Unattended launch (--unattended): token renewal is silent-only, no sign-in page");
         }

         // Removing before adding keeps one subscription when OnEnable runs repeatedly. Delegate
         // removal of a handler not present is a no-op.
         UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
         UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
      }

      protected override void OnDisable()
      {
         UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
         CancelUnattendedRenewal();
         base.OnDisable();
      }

      private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, LoadSceneMode mode)
      {
         // Only Single loads reset the failure count; additive scene loads keep it.
         if (mode != LoadSceneMode.Single)
            return;

         if (RenewalPolicy.ConsecutiveFailures > 0)
            _logger?.LogInformation("[Auth] Scene {Scene} loaded; token renewal failure count ({Count}) reset", scene.name, RenewalPolicy.CountedFailures);
         RenewalPolicy.Reset();
      }

      private IAccessTokenProvider GetOrCreateTokenProvider()
      {
         if (_tokenProvider != null)
         {
            return _tokenProvider;
         }

         // The loopback port is picked once per provider construction. Every rebuild (cloud
         // change, browser switch, sign-out) listens on a freshly chosen free port.
         _tokenProvider = CloudDetails.CreateTokenProvider(
            CreateChallengeHandler(),
            $"http://127.0.0.1:{LoopbackRedirectListener.FreePort()}"
         );
         return _tokenProvider;
      }

      // One handler per provider construction — see GetOrCreateTokenProvider.
      private IAuthChallengeHandler CreateChallengeHandler()
      {
         if (_useEmbeddedBrowser)
         {
            if (EmbeddedChallengeHandlerFactory == null)
            {
               // This fails loudly rather than falling back to the default browser, so a missing
               // factory is noticed.
               throw new InvalidOperationException("Embedded browser sign-in was selected but no embedded challenge handler factory was supplied.");
            }
            return EmbeddedChallengeHandlerFactory();
         }

         // When the file is absent the handler gets null for the signed-in result.
         string signedInPath = IOPath.Combine(Application.streamingAssetsPath, "ChatUI", "signed-in.html");
         return new DefaultBrowserChallengeHandler(
            log: msg => _logger.LogDebug("Auth challenge: {Message}", msg),
            readSignedInResult: () => System.IO.File.Exists(signedInPath) ? System.IO.File.ReadAllText(signedInPath) : null);
      }

      public void MonitorTokenValidity()
      {
         // Restarting stops the previous coroutine first, so at most one monitor loop runs.
         StopMonitoringTokenValidity();
         _monitorCoroutine = StartCoroutine(TokenValidityMonitorCoroutine());
      }

      public void StopMonitoringTokenValidity()
      {
         if (_monitorCoroutine != null)
         {
            StopCoroutine(_monitorCoroutine);
            _monitorCoroutine = null;
         }
         CancelUnattendedRenewal();
      }

      private System.Collections.IEnumerator TokenValidityMonitorCoroutine()
      {
         // The loop ends only through the component's cancellation token or
         // StopMonitoringTokenValidity. Disabled periods just idle frame by frame.
         while (!CancellationToken.IsCancellationRequested)
         {
            // Never touch token state while the component is disabled.
            if (!EnabledEx)
            {
               yield return null;
               continue;
            }

            // If the semaphore is not available, wait for a few seconds in case the token is acquired/refreshed
            if (_semaphore.CurrentCount == 0)
            {
               _logger.LogDebug("Token is being acquired/refreshed, waiting...");
               yield return WaitConstants.WaitFiveSeconds;
            }

            // We currently have a valid token
            if (_tokenStorage.IsValid)
            {
               // If it is about to expire, invalidate it
               if (_tokenStorage.ExpiresWithin(TimeSpan.FromSeconds(MaxRemainingTokenValiditySeconds)))
               {
                  _logger.LogWarning("Token should be refreshed");
                  InvalidateToken();
                  yield return WaitConstants.WaitForEndOfFrame;
                  continue;
               }

               _logger.LogDebug("Token expiration at {ValidTo} ({TimeRemaining})", _tokenStorage.ValidTo, _tokenStorage.ValidTo - DateTime.UtcNow);
               double secondsUntilRenewal = (_tokenStorage.ValidTo.Value - DateTime.UtcNow).TotalSeconds - MaxRemainingTokenValiditySeconds;
               if (secondsUntilRenewal < TimeSpan.FromMinutes(5).TotalSeconds)
               {
                  yield return new WaitForSecondsRealtime((float)Math.Max(0, secondsUntilRenewal));
               }
               else
               {
                  yield return WaitConstants.WaitFiveMinutes;
               }
               continue;
            }

            // Token is invalid: renew silently or authenticate interactively, as the policy decides
            if (_semaphore.CurrentCount == 1 && !_unattendedRenewalInFlight && GetOrCreateUnattendedRenewer().IsDue)
            {
               _logger.LogInformation("Authenticating");
               if (RenewalPolicy.RenewSilently(Unattended))
               {
                  RenewUnattended();
               }
               else
               {
                  Authenticate();
               }
               yield return WaitConstants.WaitFiveSeconds;
               continue;
            }

            yield return WaitConstants.WaitFiveSeconds;
         }
      }

      // Rebuilt whenever the renewal policy instance changes, so the renewer always works on the current policy.
      private UnattendedTokenRenewer GetOrCreateUnattendedRenewer()
      {
         TokenRenewalPolicy policy = RenewalPolicy;
         // The renewer is bound to one policy instance; comparing by reference rebuilds it only if
         // RenewalPolicy ever returns a different object.
         if (_unattendedRenewer == null || _unattendedRenewer.Policy != policy)
         {
            _unattendedRenewer = new UnattendedTokenRenewer(policy, RenewSilentlyAsync, _logger);
         }
         return _unattendedRenewer;
      }

      private void RenewUnattended()
      {
         CancelUnattendedRenewal();
         // The local copy lets the coroutine later compare against its own source by reference,
         // since the field can be swapped or nulled while it waits.
         CancellationTokenSource unattendedCts = _unattendedCts = new CancellationTokenSource();
         _unattendedRenewalInFlight = true;
         StartCoroutine(UnattendedRenewer(unattendedCts));
      }

      private void CancelUnattendedRenewal()
      {
         if (_unattendedCts == null)
         {
            return;
         }
         _unattendedCts.Cancel();
         _unattendedCts.Dispose();
         _unattendedCts = null;
         _unattendedRenewalInFlight = false;
      }

      private System.Collections.IEnumerator UnattendedRenewer(CancellationTokenSource unattendedCts)
      {
         using CancellationTokenSource unattendedTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken, unattendedCts.Token);
         UnattendedTokenRenewer renewer = GetOrCreateUnattendedRenewer();

         OnTokenAcquiring?.Invoke();

         UnattendedRenewalOutcome outcome = null;
         Exception unexpected = null;
         yield return this.RunAsyncInCoroutine(
            renewer.RenewOnceAsync(TimeSpan.FromSeconds(HeadlessRenewTimeoutSeconds), unattendedTimeoutCts.Token),
            o => { outcome = o; },
            ex => { unexpected = ex; });

         // A newer RenewUnattended or a CancelUnattendedRenewal has replaced or cleared
         // _unattendedCts since this coroutine started. This run is stale and must not reset
         // _unattendedRenewalInFlight or raise events over the newer state.
         if (_unattendedCts != unattendedCts)
         {
            // Sign-out or sign-in cancelled this renewer and owns the lifecycle state now, so leave it be.
            yield break;
         }

         _unattendedRenewalInFlight = false;

         if (unexpected != null)
         {
            _logger.LogError("[Auth] Unattended token renewal faulted: {Detail}", SecretRedactor.Redact(unexpected.ToString()));
            yield break;
         }
         if (outcome == null || outcome.Cancelled)
         {
            yield break;
         }
         if (outcome.Succeeded)
         {
            OnTokenAcquired?.Invoke();
            _logger.LogInformation("Authentication process finished. Token expiration at {ValidTo} ({TimeRemaining})", _tokenStorage.ValidTo, _tokenStorage.ValidTo - DateTime.UtcNow);
            yield break;
         }

         // Silent renewal failed. Tell the host when renewal has just been suspended, and report the failure
         // unless renewal was already suspended before this attempt.
         TokenRenewalDecision decision = outcome.Decision;
         if (decision.JustSuspended)
         {
            TokenAcquireSuspended?.Invoke();
         }
         // Once renewal was already suspended before this attempt, further failures stay quiet.
         // The host hears about the suspension once, through TokenAcquireSuspended, instead of
         // getting a failure report every cycle.
         if (RenewalPolicy.IsSuspended && !decision.JustSuspended)
         {
            yield break;
         }
         OnTokenAcquireFailed?.Invoke("Time out occurred while getting credentials. Try again or contact support");
      }

      private async Task<string> RenewSilentlyAsync(CancellationToken cancellationToken)
      {
         await _semaphore.WaitAsync(cancellationToken);
         try
         {
            if (_tokenStorage.IsValid)
            {
               return _tokenStorage.AccessToken;
            }
            if (GetOrCreateTokenProvider() is not BrokerAccessTokenProvider provider)
            {
               return null;
            }

            string acce = await provider.TryGetAccessTokenSilentlyAsync(cancellationToken);
            // Never store a renewed token once the user has signed out.
            if (cancellationToken.IsCancellationRequested || SignedOut)
            {
               return null;
            }
            if (!string.IsNullOrEmpty(acce))
            {
               _tokenStorage.AccessToken = acce;
            }
            return acce;
         }
         finally
         {
            _semaphore.Release();
         }
      }

      public void InvalidateToken()
      {
         _tokenStorage.Invalidate();
         OnTokenInvalidated?.Invoke();
      }

      public void InvalidateTokenAcquireFailCount()
      {
         RenewalPolicy.Reset();
      }

      // True between a deliberate sign-out and the next interactive sign-in. A launcher that resumes a saved session checks
      // this so the user who just clicked Sign Out is not silently signed back in.
      public bool SignedOut { get; private set; }

      // Explicit user-triggered authentication: shows the sign-in page and waits for the user (with a timeout).
      // The overall timeout avoids hanging the game when authentication fails without any feedback to the user.
      public void Authenticate()
      {
         // Clearing SignedOut here is what allows TryResumeSession to resume silently again in
         // later calls.
         SignedOut = false;
         // This also cancels any running silent renewal, so an interactive sign-in never races a
         // background one.
         CancelPendingAuthentication();
         _authenticateCts = new CancellationTokenSource();
         StartCoroutine(Authenticator(CancellationToken, _authenticateCts));
      }

      // Relaunch continuity, never explicit: use a cached login if one exists, stay silent if there is none.
      public void TryResumeSession(Action<bool> onDone)
      {
         if (SignedOut)
         {
            _logger.LogInformation("[Auth] Signed out in this run; waiting for the user to sign in");
            onDone?.Invoke(false);
            return;
         }

         CancelPendingAuthentication();
         _authenticateCts = new CancellationTokenSource();
         StartCoroutine(Resumer(_authenticateCts.Token, onDone));
      }

      private System.Collections.IEnumerator Resumer(CancellationToken cancellationToken, Action<bool> onDone)
      {
         string accessToken = null;
         yield return this.RunAsyncInCoroutine(ResumeSessionAsync(cancellationToken), t => { accessToken = t; });

         // When resume is cancelled, onDone is never invoked; a newer TryResumeSession or
         // Authenticate owns the outcome.
         if (cancellationToken.IsCancellationRequested)
         {
            yield break;
         }

         if (!string.IsNullOrEmpty(accessToken))
         {
            // A resumed session counts as a success for the renewal policy, the same as an
            // interactive sign-in.
            RenewalPolicy.RecordSuccess(DateTime.UtcNow);
         }
         onDone?.Invoke(!string.IsNullOrEmpty(accessToken));
      }

      // Try a cached login without showing anything. Returns null when there is nothing to resume — the caller then waits for sign-in.
      private async Task<string> ResumeSessionAsync(CancellationToken cancellationToken)
      {
         await _semaphore.WaitAsync(cancellationToken);
         try
         {
            if (_tokenStorage.IsValid)
            {
               return _tokenStorage.AccessToken;
            }
            if (GetOrCreateTokenProvider() is not BrokerAccessTokenProvider provider)
            {
               return null;
            }

            // A Steam ticket is tried first; without one, the stored login is tried silently.
            string accessToken = await new SteamSignIn(SteamTickets, provider.SignInWithSteamTicketAsync, _logger).TrySignInAsync(cancellationToken);
            if (accessToken == null)
            {
               accessToken = await provider.TryGetAccessTokenSilentlyAsync(cancellationToken);
            }
            if (!string.IsNullOrEmpty(accessToken))
            {
               _tokenStorage.AccessToken = accessToken;
            }
            return accessToken;
         }
         catch (Exception e) when (!cancellationToken.IsCancellationRequested)
         {
            // A cached login is an optimisation. A failure reading it is logged for diagnosis, and the user signs in instead.
            TokenFailureReport report = TokenFailureClassifier.Describe("resume", e, DateTime.UtcNow);
            _logger.LogWarning("[Auth] {Report}; the user signs in instead{NewLine}{Detail}", report.Describe(), Environment.NewLine, report.Detail);
            return null;
         }
         catch (Exception)
         {
            // Cancelled: the user signs in instead.
            return null;
         }
         finally
         {
            _semaphore.Release();
         }
      }

      public void CancelPendingAuthentication()
      {
         CancelUnattendedRenewal();
         if (_authenticateCts == null)
         {
            return;
         }
         _authenticateCts.Cancel();
         _authenticateCts.Dispose();
         _authenticateCts = null;
      }

      private System.Collections.IEnumerator Authenticator(CancellationToken cancellationToken, CancellationTokenSource authenticateCts)
      {
         using CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(InteractiveAuthTimeoutSeconds));
         using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token, authenticateCts.Token);
         CancellationToken linkedToken = linkedCts.Token;

         OnTokenAcquiring?.Invoke();

         Exception exception = null;
         yield return this.RunAsyncInCoroutine(GetAccessTokenOrChallengeAsync(linkedToken), _ => { }, ex => { exception = ex; });

         // A cancelled linked token counts as failure even when the call returned normally. This
         // covers the timeout, a newer Authenticate, and the component's own cancellation.
         if (exception != null || linkedToken.IsCancellationRequested)
         {
            // The last argument lets the report tell a timeout from other cancellations.
            TokenFailureReport report = TokenFailureClassifier.Describe("interactive", exception, DateTime.UtcNow, timeoutCts.IsCancellationRequested);
            _logger.LogError("[Auth] Authentication failed. {Report}{NewLine}{Detail}", report.Describe(), Environment.NewLine, report.Detail);
            OnTokenAcquireFailed?.Invoke("Time out occurred while getting credentials. Try again or contact support");
         }
         else
         {
            OnTokenAcquired?.Invoke();
         }

         // Logged on success and failure alike; after a failure the token has been invalidated, so
         // ValidTo reflects that state.
         _logger.LogInformation("Authentication process finished. Token expiration at {ValidTo} ({TimeRemaining})", _tokenStorage.ValidTo, _tokenStorage.ValidTo - DateTime.UtcNow);
      }

      // Erase the stored session BEFORE loading the login page, so a relaunch opens signed out.
      public void LogOut()
      {
         // SignedOut is set first so that any silent renewal still running sees it and discards
         // its result.
         SignedOut = true;
         CancelPendingAuthentication();
         StopMonitoringTokenValidity();
         InvalidateToken();

         // Hand the current provider to the sign-out coroutine and drop it, so the next sign-in builds a fresh one.
         IAccessTokenProvider provider = _tokenProvider;
         _tokenProvider = null;
         StartCoroutine(ForgetSessionThenLoadLogin(provider));
      }

      private System.Collections.IEnumerator ForgetSessionThenLoadLogin(IAccessTokenProvider provider)
      {
         yield return this.RunAsyncInCoroutine(ForgetSessionAsync(provider));
         // The login scene loads whether or not erasing the stored session succeeded;
         // ForgetSessionAsync logs failures and does not rethrow.
         this.GetSingleInstanceComponent<BasicSceneManagerControl>(true, true).LoadScene("Scenes/Login");
      }

      private async Task ForgetSessionAsync(IAccessTokenProvider provider)
      {
         if (provider is not BrokerAccessTokenProvider broker)
         {
            return; // only the broker provider keeps a stored session to erase
         }

         // Serialise with sign-in, but wait at most ten seconds.
         bool held = await _semaphore.WaitAsync(TimeSpan.FromSeconds(10));
         try
         {
            await broker.SignOutAsync(CancellationToken.None);
         }
         catch (Exception e)
         {
            // The login page still loads; the failure is logged so it can be diagnosed.
            TokenFailureReport report = TokenFailureClassifier.Describe("sign-out", e, DateTime.UtcNow);
            _logger.LogError("[Auth] Could not clear the stored session on sign-out. {Report}{NewLine}{Detail}", report.Describe(), Environment.NewLine, report.Detail);
         }
         finally
         {
            if (held)
            {
               _semaphore.Release();
            }
         }
      }

      // Returns the stored token, or acquires one through the provider, which may show a sign-in challenge.
      public async Task<string> GetAccessTokenOrChallengeAsync(CancellationToken cancellationToken)
      {
         await _semaphore.WaitAsync(cancellationToken);
         try
         {
            if (_tokenStorage.IsValid)
            {
               return _tokenStorage.AccessToken;
            }

            IAccessTokenProvider tokenProvider = GetOrCreateTokenProvider();
            string accessToken = await tokenProvider.GetAccessTokenAsync(cancellationToken);
            _tokenStorage.AccessToken = accessToken;
            if (!string.IsNullOrEmpty(accessToken))
            {
               RenewalPolicy.RecordSuccess(DateTime.UtcNow);
            }
            return accessToken;
         }
         catch (Exception e)
         {
            // Record the failure with the policy, then invalidate the token.
            TokenRenewalDecision disposition = RenewalPolicy.RecordFailure(TokenFailureClassifier.Classify(e, cancellationToken.IsCancellationRequested), DateTime.UtcNow, cancellationToken.IsCancellationRequested);
            if (disposition.JustSuspended)
            {
               _logger.LogWarning("Token failed to get acquired too many times ({Count})", RenewalPolicy.CountedFailures);
               TokenAcquireSuspended?.Invoke();
            }
            InvalidateToken();
            // A bare throw keeps the original exception and stack for the coroutine's error
            // callback in Authenticator.
            throw;
         }
         finally
         {
            _semaphore.Release();
         }
      }

      [Serializable]
      public class TokenAcquireFailedEvent : UnityEvent<string> { }

      /// <summary>
      /// Initial and maximum count are both 1, so CurrentCount is 1 when free and 0 while any
      /// acquisition, resume, renewal or sign-out holds it. The monitor reads CurrentCount only as
      /// a hint and never takes the semaphore.
      /// </summary>
      private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
      private CancellationTokenSource _authenticateCts;
      private Coroutine _monitorCoroutine;
   }
}
