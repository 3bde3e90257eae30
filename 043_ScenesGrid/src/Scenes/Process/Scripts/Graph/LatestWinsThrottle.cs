namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Rate-limits a signal that can flap.
    ///     <para>
    ///     LATEST wins: when a signal flips repeatedly within the interval, the value taken is the most
    ///     recent one, not the one at the start of the burst.
    ///     </para>
    ///     <para>
    ///     Pure so the cadence and the drop count are testable without a clock or Unity.
    ///     </para>
    /// </summary>
    public sealed class LatestWinsThrottle<T> where T : class
    {
        private readonly long _intervalMs;
        private T? _pending;
        private bool _hasPending;
        private long? _lastTakenMs;

        public LatestWinsThrottle(long intervalMs)
        {
            _intervalMs = intervalMs;
        }

        /// <summary>True while a value is waiting to be taken.</summary>
        public bool HasPending => _hasPending;

        /// <summary>
        ///     How many values were REPLACED before they could be taken. Counted because dropping them
        ///     silently would make a flapping signal indistinguishable from a single event.
        /// </summary>
        public long Coalesced { get; private set; }

        public void Offer(T value)
        {
            // Offering over an unread value counts one coalesced drop; the first offer after a
            // take does not.
            if (_hasPending) Coalesced++;
            _pending = value;
            _hasPending = true;
        }

        /// <summary>
        ///     Takes the pending value once the interval since the last take has elapsed. Call each frame,
        ///     so a value that arrived late in a burst is still released.
        /// </summary>
        /// <param name="force">Takes immediately, regardless of the interval.</param>
        public bool TryTake(long nowMs, out T? value, bool force = false)
        {
            value = null;
            if (!_hasPending) return false;
            // The first take is never delayed. After that, values wait until intervalMs has passed
            // since the last take.
            if (!force && _lastTakenMs.HasValue && nowMs - _lastTakenMs.Value < _intervalMs) return false;
            value = _pending;
            _pending = null;
            _hasPending = false;
            // A forced take also restarts the interval.
            _lastTakenMs = nowMs;
            return true;
        }

        /// <summary>
        ///     Puts a value taken but NOT delivered back as the pending value, unless a newer value is
        ///     already pending, in which case the newer one wins.
        /// </summary>
        public void Requeue(T value)
        {
            // Requeue does not touch _lastTakenMs, so the value waits out the interval begun by
            // the failed take.
            if (_hasPending) return;
            _pending = value;
            _hasPending = true;
        }

        /// <summary>Drops anything pending without taking it, for an explicit reset at a phase boundary.</summary>
        public void Clear()
        {
            _pending = null;
            _hasPending = false;
        }
    }
}
