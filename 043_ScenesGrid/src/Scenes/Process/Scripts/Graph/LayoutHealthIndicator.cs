using IF.Unity.Diagnostics.Scripts.Layout;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Tracks layout health from the queue state, the hold flag and record readiness, and reports
    ///     each change once. A queue that returns to idle straight from a fault recovers silently.
    /// </summary>
    public sealed class LayoutHealthIndicator
    {
        private bool _holding;
        private bool _queueDown;
        private bool _recordReady;
        private bool _silentReset;
        private LayoutQueueState _queue;

        public Health Current { get; private set; }

        public void SetHolding(bool holding)
        {
            _holding = holding;
        }

        public void OnQueueState(LayoutQueueState state)
        {
            _queue = state;
            // A fault only sets the flag; the reported health changes on the next TakeTransition.
            if (state == LayoutQueueState.Faulted)
            {
                _queueDown = true;
                return;
            }

            // Idle right after a fault clears the fault and marks the next Ok transition to go
            // unreported.
            if (state == LayoutQueueState.Idle && _queueDown)
            {
                _queueDown = false;
                _silentReset = true;
            }
        }

        public void OnRecordReady(bool ready)
        {
            _recordReady = ready;
        }

        /// <summary>Returns the new health when it changed since the last call, otherwise null.</summary>
        public Health? TakeTransition()
        {
            // The queue counts as recovered once it is open again and a record is ready.
            if (_queueDown && _queue == LayoutQueueState.Open && _recordReady)
                _queueDown = false;

            // The queue fault outranks holding, and holding outranks Ok.
            var health = _queueDown ? Health.QueueDown : _holding ? Health.Holding : Health.Ok;
            if (health == Current)
            {
                // The silent flag lasts only until the next call, so a later Ok reached another
                // way is still reported.
                _silentReset = false;
                return null;
            }

            Current = health;
            var silent = _silentReset && health == Health.Ok;
            _silentReset = false;
            // The state is still updated when silent, so the next change compares against Ok.
            return silent ? (Health?) null : health;
        }

        public enum Health
        {
            Ok = 0,
            Holding = 1,
            QueueDown = 2
        }
    }
}
