/*
 * Decides when the client may send its next layout request and allows only one in flight. Callers
 * record wishes with Request and poll TryStart. When TryStart returns a purpose, the caller sends
 * the request and reports it with Started, and Answer, Expire or Dropped later closes it. A failed
 * request is re-queued with its purpose and held back by a growing, jittered backoff, while an
 * answer resets the backoff. A periodic reconcile is queued by TryStart once the time set in
 * Started has passed.
 */
namespace IF.Unity.Diagnostics.Scripts.Layout
{
    public sealed class LayoutRequestBudget
    {
        private readonly LayoutClientOptions _options;
        private readonly ILayoutJitter _jitter;
        private string _outstandingId;
        private IF.APM.Layout.Messages.LayoutRequestPurpose _outstandingPurpose;
        private long _outstandingSinceMs;
        private System.Nullable<IF.APM.Layout.Messages.LayoutRequestPurpose> _pending;
        private long _pendingDueMs;
        private System.Nullable<long> _lastStartMs;
        private long _backoffMs;
        private long _notBeforeMs;
        /// <summary>
        /// Starts at long.MaxValue, so no reconcile fires until Started schedules one or
        /// BringReconcileForward pulls it in.
        /// </summary>
        private long _nextReconcileMs = 9223372036854775807L;

        public LayoutRequestBudget(LayoutClientOptions options, ILayoutJitter jitter)
        {
            _options = options ?? throw new System.ArgumentNullException(nameof(options));
            _jitter = jitter ?? throw new System.ArgumentNullException(nameof(jitter));
        }

        public bool HasOutstanding => _outstandingId != null;
        public string OutstandingRequestId => _outstandingId;
        public System.Nullable<IF.APM.Layout.Messages.LayoutRequestPurpose> Pending => _pending;
        public int ConsecutiveUnanswered { get; private set; }
        public long BackoffMs => _backoffMs;
        public long NextReconcileMs => _nextReconcileMs;

        /// <summary>
        /// At most one request is pending; a second call keeps the higher-ranked purpose and the
        /// earlier due time. A pending Reconcile due at 5000 plus an Initial due at 7000 leaves
        /// Initial due at 5000.
        /// </summary>
        public void Request(IF.APM.Layout.Messages.LayoutRequestPurpose purpose, long nowMs, long delayMs = default(long))
        {
            long dueMs = nowMs + System.Math.Max(0L, delayMs);
            if (!_pending.HasValue)
            {
                _pending = purpose;
                _pendingDueMs = dueMs;
                return;
            }
            if (Rank(purpose) > Rank(_pending.Value))
            {
                _pending = purpose;
            }
            if (dueMs < _pendingDueMs)
            {
                _pendingDueMs = dueMs;
            }
        }

        public void BringReconcileForward(long nowMs)
        {
            if (_nextReconcileMs > nowMs)
            {
                _nextReconcileMs = nowMs;
            }
        }

        public void Expire(long nowMs)
        {
            if (_outstandingId != null && nowMs - _outstandingSinceMs >= _options.ReplyTimeoutMs)
            {
                Fail(nowMs);
            }
        }

        public void Dropped(string requestId, long nowMs)
        {
            if (IsOutstanding(requestId))
            {
                Fail(nowMs);
            }
        }

        /// <summary>
        /// Returns null in any of these cases: a request is outstanding, nothing is due, the
        /// minimum gap since the last start has not passed, or the backoff window is still open.
        /// Only when every gate passes is the pending purpose handed out and cleared, so the caller
        /// must follow with Started or the purpose is lost.
        /// </summary>
        public System.Nullable<IF.APM.Layout.Messages.LayoutRequestPurpose> TryStart(long nowMs)
        {
            if (_outstandingId != null)
            {
                return null;
            }
            if (!_pending.HasValue && nowMs >= _nextReconcileMs)
            {
                _pending = IF.APM.Layout.Messages.LayoutRequestPurpose.Reconcile;
                _pendingDueMs = nowMs;
            }
            if (!_pending.HasValue || nowMs < _pendingDueMs)
            {
                return null;
            }
            if (_lastStartMs.HasValue && nowMs - _lastStartMs.Value < _options.MinRequestGapMs)
            {
                return null;
            }
            if (nowMs < _notBeforeMs)
            {
                return null;
            }
            var purpose = _pending.Value;
            _pending = null;
            return purpose;
        }

        public void Started(string requestId, IF.APM.Layout.Messages.LayoutRequestPurpose purpose, long nowMs)
        {
            _outstandingId = requestId ?? throw new System.ArgumentNullException(nameof(requestId));
            _outstandingPurpose = purpose;
            _outstandingSinceMs = nowMs;
            _lastStartMs = nowMs;
            // Each start pushes the next reconcile out by the interval plus a jittered share of
            // ReconcileJitterMs.
            _nextReconcileMs = nowMs + _options.ReconcileIntervalMs + (long)(_jitter.NextUnit() * _options.ReconcileJitterMs);
        }

        public bool IsOutstanding(string requestId) =>
            requestId != null && _outstandingId != null && string.Equals(requestId, _outstandingId, System.StringComparison.Ordinal);

        public bool Answer(string requestId)
        {
            if (!IsOutstanding(requestId))
            {
                return false;
            }
            _outstandingId = null;
            _backoffMs = 0L;
            _notBeforeMs = 0L;
            ConsecutiveUnanswered = 0;
            return true;
        }

        private void Fail(long nowMs)
        {
            var purpose = _outstandingPurpose;
            _outstandingId = null;
            ConsecutiveUnanswered++;
            // The first failure uses MinRequestGapMs, and later ones double up to MaxBackoffMs;
            // jitter then trims up to a quarter. With a gap of 1000 and NextUnit 0.5, the backoff
            // is 1000, jittered to 875 and raised back to 1000. The next failure gives 2000,
            // jittered to 1750.
            _backoffMs = _backoffMs == 0L ? _options.MinRequestGapMs : System.Math.Min(_backoffMs * 2L, _options.MaxBackoffMs);
            long jittered = _backoffMs - (long)(_backoffMs * 0.25 * _jitter.NextUnit());
            _notBeforeMs = nowMs + System.Math.Max(_options.MinRequestGapMs, jittered);
            // Re-queues the failed purpose as due now; TryStart still waits out the backoff
            // window.
            Request(purpose, nowMs);
        }

        private static int Rank(IF.APM.Layout.Messages.LayoutRequestPurpose purpose)
        {
            switch (purpose)
            {
                case IF.APM.Layout.Messages.LayoutRequestPurpose.Initial:
                    return 3;
                case IF.APM.Layout.Messages.LayoutRequestPurpose.Recovery:
                    return 2;
                default:
                    return 1;
            }
        }
    }
}
