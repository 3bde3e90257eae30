using System;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// The backoff for the bus tunnel's token requests.
    ///
    /// A refusal holds later requests back for a delay that doubles with each refusal, up to
    /// <see cref="MaxDelay"/>, and a success clears the backoff again.
    /// </summary>
    public sealed class BusTunnelTokenGate
    {
        /// <summary>
        /// How long one request keeps waiting for a token before giving up.
        /// </summary>
        public static readonly TimeSpan DefaultTokenWait = TimeSpan.FromSeconds(20);

        /// <summary>
        /// How long the first refusal holds for. Doubles with each one, up to the maximum.
        /// </summary>
        public static readonly TimeSpan DefaultBaseDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The longest the gate holds.
        /// </summary>
        public static readonly TimeSpan DefaultMaxDelay = TimeSpan.FromMinutes(2);

        // Where the wait for a token actually sleeps. Short, so the cancel token is what
        // usually ends a wait rather than the clock.
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Asked before the backoff check passes and again after each poll slice; it must be
        /// callable off the main thread.
        /// </summary>
        private readonly Func<bool> _hasValidToken;
        /// <summary>
        /// Injected so tests can drive the backoff clock; every deadline is computed from this,
        /// never from the system clock directly.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Injected so tests can skip the real sleep; the gate still adds the full slice to its
        /// tally whether or not the wait ended early.
        /// </summary>
        private readonly Action<TimeSpan, System.Threading.CancellationToken> _wait;

        /// <summary>
        /// Saturates at int.MaxValue rather than wrapping, so a long refusal streak never turns the
        /// count negative.
        /// </summary>
        private int _failures;
        /// <summary>
        /// Null means no backoff is running; a past value also lets attempts through, as the check
        /// is strictly "now is before it".
        /// </summary>
        private DateTime? _blockedUntilUtc;

        public BusTunnelTokenGate(Func<bool> hasValidToken, Func<DateTime> utcNow = null,
            Action<TimeSpan, System.Threading.CancellationToken> wait = null,
            TimeSpan? tokenWait = null, TimeSpan? baseDelay = null, TimeSpan? maxDelay = null)
        {
            _hasValidToken = hasValidToken ?? throw new ArgumentNullException(nameof(hasValidToken));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);

            // The real wait blocks on the request's own cancel token, so a cancelled request
            // does not sleep out the rest of the slice.
            _wait = wait ?? ((delay, ct) => ct.WaitHandle.WaitOne(delay));

            TokenWait = tokenWait ?? DefaultTokenWait;
            BaseDelay = baseDelay ?? DefaultBaseDelay;
            MaxDelay = maxDelay ?? DefaultMaxDelay;

            // A zero base would make every doubling stay zero and the backoff never hold anything.
            if (BaseDelay <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(baseDelay));
            // Checked after defaults are applied, so a custom base above the default two-minute
            // max is refused unless a max is passed too.
            if (MaxDelay < BaseDelay)
                throw new ArgumentOutOfRangeException(nameof(maxDelay));
        }

        public TimeSpan TokenWait { get; }
        public TimeSpan BaseDelay { get; }

        public TimeSpan MaxDelay { get; }


        /// <summary>How many refusals are on the books; only a success clears them.</summary>
        public int Failures
        {
            get { lock (_lock) return _failures; }
        }

        /// <summary>When the next attempt is allowed, in utc; <c>null</c> when attempts may run at once.</summary>
        public DateTime? BlockedUntilUtc
        {
            get { lock (_lock) return _blockedUntilUtc; }
        }

        /// <summary>
        /// Called by the transport before each token request, on the worker thread. Returns
        /// when one may go out.
        ///
        /// While the backoff is running the call throws <see cref="BusTunnelDeferredException"/>
        /// at once. Otherwise it returns if a token is in hand, or waits for one to arrive or
        /// the deadline to pass, and throws <see cref="BusTunnelDeferredException"/> when it
        /// has not, recording that as a refusal.
        /// </summary>
        public void BeforeTokenRequest(System.Threading.CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                var now = _utcNow();

                // The lock covers only this check; the token wait below runs outside it so a slow
                // wait never blocks OnSucceeded or OnRefused.
                if (_blockedUntilUtc.HasValue && now < _blockedUntilUtc.Value)
                {
                    // Throws rather than sleeps, so no worker is left holding a thread.
                    throw new BusTunnelDeferredException(
                        "backing off after a refusal",
                        _blockedUntilUtc.Value - now);
                }
            }

            // The backoff check comes first, so even a request with a token in hand is deferred
            // while a refusal clock runs.
            if (_hasValidToken())
                return;

            // Polls the token in short slices until it arrives or the wait runs out.
            var waited = TimeSpan.Zero;

            while (waited < TokenWait)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The last slice is trimmed to what is left; with a 20 s wait and 500 ms slices
                // that is 40 full slices and no remainder.
                var slice = TokenWait - waited < PollInterval ? TokenWait - waited : PollInterval;
                _wait(slice, cancellationToken);
                waited += slice;

                if (_hasValidToken())
                    return;
            }

            // A cancel during the final slice ends as cancellation, not as a refusal that would
            // lengthen the backoff.
            cancellationToken.ThrowIfCancellationRequested();

            // Running out of wait counts as a refusal, so an absent sign-in backs off the same as
            // a server refusal.
            throw new BusTunnelDeferredException("no signed-in token", RecordFailure());
        }

        /// <summary>
        /// Called by the transport when the server says no. Sets the clock the next attempt
        /// has to wait out, and says how long that is.
        /// </summary>
        public TimeSpan OnRefused() => RecordFailure();

        /// <summary>
        /// Called when a token request comes back with one. The backoff is cleared with it.
        /// </summary>
        public void OnSucceeded()
        {
            lock (_lock)
            {
                _failures = 0;
                _blockedUntilUtc = null;
            }
        }

        /// <summary>
        /// How long after n refusals.
        /// </summary>
        public TimeSpan DelayAfter(int failures)
        {
            if (failures <= 0)
                return TimeSpan.Zero;

            // Worked in ticks so the doubling stays integral: with the defaults, 5, 10, 20, 40, 80
            // s, then the two-minute cap from the sixth refusal.
            var delay = BaseDelay.Ticks;

            // Stops at the max rather than letting the doubling run on.
            for (var i = 1; i < failures && delay < MaxDelay.Ticks; i++)
                delay *= 2;

            return TimeSpan.FromTicks(Math.Min(delay, MaxDelay.Ticks));
        }

        private TimeSpan RecordFailure()
        {
            lock (_lock)
            {
                if (_failures < int.MaxValue)
                    _failures++;

                var delay = DelayAfter(_failures);
                // The deadline is set from now on each refusal, replacing any earlier one rather
                // than adding to it.
                _blockedUntilUtc = _utcNow() + delay;

                return delay;
            }
        }

        private readonly object _lock = new object();
    }

    /// <summary>
    /// Thrown by <see cref="BusTunnelTokenGate"/> when a request has been held back, so it can
    /// be told apart from a real transport failure: this one means the request never went.
    /// </summary>
    public sealed class BusTunnelDeferredException : Exception
    {
        public BusTunnelDeferredException(string reason, TimeSpan retryIn)
            : base($"Bus tunnel token request deferred: {reason}; next request in {retryIn.TotalSeconds:F0} s")
        {
            Reason = reason;
            RetryIn = retryIn;
        }

        /// <summary>Why the request was held back, for the status line.</summary>
        public string Reason { get; }

        /// <summary>How long until the next one is allowed.</summary>
        public TimeSpan RetryIn { get; }
    }
}
