using System;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     The global end of a two-level rate limit on node/edge add/remove growls: growls are at least
    ///     <see cref="MinIntervalMs"/> apart, and each sent growl adds one to a pending count that drains
    ///     by one every <see cref="DrainMs"/>; none is allowed while the count is at <see cref="MaxPending"/>.
    /// </summary>
    public sealed class LayoutGrowlGate
    {
        public const long MinIntervalMs = 5000;
        public const int MaxPending = 8;
        public const long DrainMs = 2000;

        private long? _lastMs;
        /// <summary>
        /// Fractional count so the drain is continuous. Example: 8 pending drops to 7 after 2000 ms
        /// and to 6.5 after 3000 ms.
        /// </summary>
        private double _pending;
        private long _pendingAtMs;

        public long Dropped { get; private set; }

        /// <param name="nowMs">Real time, not Time.time — Time.time is zero in EditMode tests.</param>
        public bool Allow(long nowMs)
        {
            if (!CanAllow(nowMs))
            {
                Dropped++;
                return false;
            }
            Commit(nowMs);
            return true;
        }

        /// <summary>Test the gate without spending the token, for callers that must also pass a per-key
        /// gate first. Each consult drains the pending count, so it is NOT idempotent — consult once per
        /// candidate growl, then <see cref="Commit"/> only when the growl is actually sent.</summary>
        public bool CanAllow(long nowMs)
        {
            // Draining mutates state, so time going backwards would raise the count.
            _pending = Math.Max(0, _pending - (nowMs - _pendingAtMs) / (double)DrainMs);
            _pendingAtMs = nowMs;
            // Both limits must pass: 5000 ms since the last send, and fewer than 8 pending.
            return (!_lastMs.HasValue || nowMs - _lastMs.Value >= MinIntervalMs) && _pending < MaxPending;
        }

        public void Commit(long nowMs)
        {
            _lastMs = nowMs;
            _pending++;
        }

        /// <summary>Count a suppression made by a different gate in the same total.</summary>
        public void CountDrop() { Dropped++; }
    }

    /// <summary>
    ///     The two growl gates applied around a layout churn notification: <see cref="LayoutGrowlGate"/>
    ///     bounds how often anything of this kind is shown, <see cref="GrowlLimiter"/> bounds how often the
    ///     same key is shown. Pure, so the composition is testable without Unity or the growl sink.
    /// </summary>
    public sealed class LayoutGrowlPolicy
    {
        public LayoutGrowlGate Gate { get; } = new LayoutGrowlGate();
        public GrowlLimiter Limiter { get; } = new GrowlLimiter();

        /// <returns>Whether the caller may send the growl. Consults the gate without spending it, checks
        /// the per-key limiter, and spends the token only when the growl will actually go out.</returns>
        public bool AllowChurn(string key, long nowMs)
        {
            // A gate refusal is counted in Dropped, while a per-key refusal is counted only in the
            // limiter's Suppressed.
            if (!Gate.CanAllow(nowMs))
            {
                Gate.CountDrop();
                return false;
            }
            // A null key skips the per-key limiter, unlike GrowlLimiter.Allow, which maps null to
            // an empty key.
            if (key != null && !Limiter.Allow(key, nowMs)) return false;
            // The token is spent only after both gates pass, so a per-key suppression uses no
            // global budget.
            Gate.Commit(nowMs);
            return true;
        }

        /// <summary>Health growls are rate-limited elsewhere; this never suppresses.</summary>
        public bool AllowHealth() { return true; }
    }

    /// <summary>
    ///     Bounded retry of a failed record apply: a record that fails <see cref="MaxAttempts"/> times in
    ///     a row is retired.
    /// </summary>
    public sealed class RecordApplyRetry
    {
        /// <summary>Consecutive failures that retire a record. The count restarts whenever a different record
        /// fails, so a burst of superseded records cannot starve the current one.</summary>
        public const int MaxAttempts = 3;

        private object? _record;
        private int _failures;

        /// <summary>Applies that were retired after exhausting the budget — the replica did NOT converge on
        /// that record.</summary>
        public long DroppedRecords { get; private set; }

        /// <returns>True to apply the record again on a later frame, false when the budget is exhausted
        /// and it has been retired.</returns>
        public bool OnFailure(object record)
        {
            // Records are compared by reference, so an equal but distinct record starts a fresh
            // count.
            if (record != _record)
            {
                _record = record;
                _failures = 0;
            }
            _failures++;
            // With MaxAttempts 3, the first two failures retry and the third retires the record.
            if (_failures < MaxAttempts) return true;

            // Each further failure of an already-retired record counts again in DroppedRecords.
            DroppedRecords++;
            return false;
        }

        /// <summary>True once this record has been retired.</summary>
        public bool IsDropped(object record) => record == _record && _failures >= MaxAttempts;

        public void OnSuccess(object record)
        {
            // Success for a record that is not the one being tracked leaves the count alone.
            if (record == _record)
            {
                _record = null;
                _failures = 0;
            }
        }

        public void Reset()
        {
            _record = null;
            _failures = 0;
        }
    }
}
