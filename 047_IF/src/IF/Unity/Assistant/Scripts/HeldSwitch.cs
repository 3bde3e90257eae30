using System;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Controller to hold a switch that was called while a turn was running.
    ///
    /// The held switch runs after the running turn finishes
    /// and is dropped when that turn aborts.
    /// Thread safe holds no Unity types - the caller decides what each callback does.
    /// </summary>
    public sealed class HeldSwitch
    {
        // At most one switch waits; a second held switch replaces it
        private readonly object _gate = new();
        private Held _held;

        /// <summary>
        /// Checks whether a turn is running or not.
        /// If not, runs the switch now; otherwise holds it until the turn ends.
        /// </summary>
        /// <param name="turnRunning">true when a turn is running</param>
        /// <param name="run">the switch itself, called exactly once, now or after the running turn</param>
        /// <param name="dropped">called exactly once instead, when a newer switch replaces this one or the turn aborts</param>
        public void RunOrHold(bool turnRunning, Action run, Action dropped)
        {
            if (run == null) throw new ArgumentNullException(nameof(run));
            if (dropped == null) throw new ArgumentNullException(nameof(dropped));

            // Any switch already held is taken first, so it is dropped whether the new one runs
            // now or is held.
            var superseded = Take();

            if (turnRunning)
            {
                lock (_gate)
                {
                    _held = new Held { Run = run, Dropped = dropped };
                }
            }

            // Dropped runs outside the lock, after the new switch is stored, so the callback can
            // call back into this instance.
            superseded?.Dropped();

            if (!turnRunning)
            {
                // Nothing is held when the switch runs immediately.
                run();
            }
        }

        /// <summary>
        /// Runs the held switch; call only after a turn that has ended normally.
        /// </summary>
        public void Release()
        {
            // Does nothing when no switch is held.
            Take()?.Run();
        }

        /// <summary>
        /// For a turn that aborted: the held switch gets its dropped callback instead of running.
        /// </summary>
        public void Discard()
        {
            Take()?.Dropped();
        }

        /// <summary>
        /// Empties the slot atomically, so each held switch's callbacks run at most once.
        /// </summary>
        private Held Take()
        {
            lock (_gate)
            {
                var held = _held;
                _held = null;

                return held;
            }
        }

        private sealed class Held
        {
            public Action Run;
            public Action Dropped;
        }
    }
}
