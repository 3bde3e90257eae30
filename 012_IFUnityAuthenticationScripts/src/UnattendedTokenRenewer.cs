/*
 * Performs one silent token acquisition per call under a timeout and feeds the result into a
 * shared TokenRenewalPolicy. Callers are expected to check IsDue before calling RenewOnceAsync,
 * which does not check it itself. Timestamps given to the policy come from the injectable clock,
 * not directly from the system time. Cancellation by the caller returns a cancelled outcome and
 * leaves the policy untouched.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace IF.Unity.Authentication.Scripts;

public sealed class UnattendedRenewalOutcome
{
    internal UnattendedRenewalOutcome(
        string? accessToken,
        TokenFailureReport? failure,
        TokenRenewalDecision decision,
        bool cancelled)
    {
        AccessToken = accessToken;
        Failure = failure;
        Decision = decision;
        Cancelled = cancelled;
    }

    /// <summary>
    /// Success is judged only by a non-empty token; Failure and Decision are set only on failure.
    /// </summary>
    public bool Succeeded => !string.IsNullOrEmpty(AccessToken);
    public bool Cancelled { get; }

    public string? AccessToken { get; }

    public TokenFailureReport? Failure { get; }

    public TokenRenewalDecision Decision { get; }
}

public sealed class UnattendedTokenRenewer
{
    private readonly TokenRenewalPolicy _policy;
    /// <summary>
    /// An empty or null result with no exception is treated as having no session.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _silentAcquire;
    private readonly Func<DateTime> _utcNow;
    private readonly ILogger? _logger;

    public UnattendedTokenRenewer(
        TokenRenewalPolicy policy,
        Func<CancellationToken, Task<string?>> silentAcquire,
        ILogger? logger = null,
        Func<DateTime>? utcNow = null)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _silentAcquire = silentAcquire ?? throw new ArgumentNullException(nameof(silentAcquire));
        _logger = logger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public TokenRenewalPolicy Policy => _policy;

    public bool IsDue => _policy.CanAttempt(_utcNow());

    public async Task<UnattendedRenewalOutcome> RenewOnceAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Suspension only logs; the attempt still runs.
        if (_policy.IsSuspended)
        {
            // The sequence never gives up: hitting the limit only announces that
            // renewal now waits at its cap, and resets on success or scene reload.
            _logger?.LogWarning("Token failed to get acquired too many times ({Count}); still renewing unattended, next wait up to {MaxDelay}", _policy.CountedFailures, _policy.MaxDelay);
        }

        using CancellationTokenSource timeoutCts = new CancellationTokenSource(timeout);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        string? accessToken = null;
        Exception? exception = null;
        try
        {
            // The linked token fires on caller cancellation or when the timeout elapses, and
            // UntilCancelled returns early on either.
            accessToken = await UntilCancelled(_silentAcquire(linked.Token), linked.Token);
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        // Checks the caller's token, not the linked one, so a timeout falls through as a failure;
        // a token obtained just as the caller cancelled is discarded.
        if (cancellationToken.IsCancellationRequested)
        {
            _logger?.LogDebug("[Auth] Unattended token renewal cancelled");
            return new UnattendedRenewalOutcome(accessToken: null, failure: null, default, cancelled: true);
        }

        if (!string.IsNullOrEmpty(accessToken))
        {
            // Read before RecordSuccess resets it.
            if (_policy.ConsecutiveFailures > 0)
            {
                _logger?.LogInformation("[Auth] Token renewed unattended after {Failures} failed attempt(s); failure count reset", _policy.ConsecutiveFailures);
            }

            _policy.RecordSuccess(_utcNow());
            return new UnattendedRenewalOutcome(accessToken, failure: null, default, cancelled: false);
        }

        // The inner timeout alone is "the refresh endpoint isn't answering" — an outage.
        bool gaveUp = timeoutCts.IsCancellationRequested;

        // A timeout wins over any exception, which is then dropped; with neither, the empty result
        // is tagged "no_session".
        TokenFailureReport failure = TokenFailureClassifier.Describe(
            "unattended",
            gaveUp ? null : exception,
            _utcNow(),
            gaveUp,
            (exception == null && !gaveUp) ? "no_session" : null);

        // Uses the report's own time rather than a fresh clock read.
        TokenRenewalDecision decision = _policy.RecordFailure(failure.Kind, failure.AtUtc);

        // attempt is ConsecutiveFailures after this failure was added.
        _logger?.LogWarning("[Auth] {Report} attempt={Attempt} counted={Counted} ({Count}/{Max}) next_try_in={Delay}", failure.Describe(), _policy.ConsecutiveFailures, decision.Counted, _policy.CountedFailures, _policy.MaxCountedFailures, decision.Delay);

        if (failure.Detail != null)
        {
            _logger?.LogDebug("[Auth] Unattended token renewal failure detail: {Detail}", failure.Detail);
        }

        if (decision.JustSuspended)
        {
            _logger?.LogWarning("Token failed to get acquired too many times ({Count}); renewal keeps trying every {MaxDelay} at most and resets on success or scene reload", _policy.CountedFailures, _policy.MaxDelay);
        }

        return new UnattendedRenewalOutcome(null, failure, decision, cancelled: false);
    }

    /// <summary>
    /// Completes when <paramref name="work"/> completes OR when
    /// <paramref name="cancellationToken"/> is signalled, whichever comes first.
    ///
    /// On cancellation this throws so the renewer can treat the failure as a
    /// timeout; the underlying call may still be running and any exception it
    /// later produces is observed here and discarded, never as an unobserved
    /// task exception.
    /// </summary>
    internal static async Task<T> UntilCancelled<T>(Task<T> work, CancellationToken cancellationToken)
    {
        // An already finished task skips registration and is awaited directly, so its result or
        // exception passes through.
        if (!work.IsCompleted)
        {
            TaskCompletionSource<bool> cancelled = new TaskCompletionSource<bool>();

            using CancellationTokenRegistration _ = cancellationToken.Register(() => cancelled.TrySetResult(true));

            // Completes on whichever finishes first.
            Task winner = await Task.WhenAny(work, cancelled.Task);
            if (!ReferenceEquals(winner, work))
            {
                // Reading Exception observes a later fault of the abandoned work.
                work.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

                throw new OperationCanceledException(cancellationToken);
            }
        }

        // When work won, this returns its result or rethrows its exception.
        return await work;
    }
}
