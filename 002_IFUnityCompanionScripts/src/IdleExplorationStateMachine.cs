namespace IF.Unity.Companion.Scripts
{
    using System;

    /// <summary>
    /// Pure, Unity-free decision brain for Companion's idle exploration (SP-040). Decides when the
    /// autonomous walk-about turns ON and OFF, as a function of user-set state and the user's
    /// idle/active state. The follow MonoBehaviour is a thin adapter that owns the timer, the toggle
    /// binding, and the <see cref="ICompanionMover"/> seizure; this class owns every decision so no
    /// test needs a GameObject.
    /// </summary>
    /// <remarks>
    /// <para>
    /// PRECEDENCE: an explicit <see cref="SetToggle"/> ON wins over the idle timer. The timer can
    /// only ACTIVATE on its own; it never suppresses an explicit request.
    /// </para>
    /// <para>
    /// ENTRY rule: going idle starts exploration only after the user has interacted at least once.
    /// Once running, exploration keeps going while the toggle is on or the user stays idle.
    /// </para>
    /// <para>
    /// EXIT rule: with the toggle off, exploration ENDS the instant the user becomes active
    /// (<see cref="SetIdle"/>(false)). <see cref="SetSuppressed"/>(true) ends it regardless.
    /// </para>
    /// </remarks>
    public sealed class IdleExplorationStateMachine
    {
        /// <summary>Whether exploration is currently running.</summary>
        public enum State
        {
            /// <summary>Companion holds still and follows normally.</summary>
            Inactive,

            /// <summary>Autonomous walk-about running (mover seized by the adapter).</summary>
            Active,
        }

        /// <summary>
        /// Read on every Evaluate. Changing only the field without Evaluate would not change the
        /// state.
        /// </summary>
        private bool _toggleOn;
        private bool _idle;

        // SP-040 seals the idle entry on USER INTERACTION. Booting idle with no prior input does NOT
        // start exploration; it must wait until the user touches something. Latching: MarkUserInteracted
        // and SetIdle(false) set this; it never unsets (the "unlocked" state holds for the session, so
        // after the first interaction idling does start exploring).
        private bool _userInteracted;

        // While set, exploration never runs, whatever the toggle and idle state.
        private bool _suppressed;

        /// <summary>Current state.</summary>
        public State Current { get; private set; } = State.Inactive;

        /// <summary>True while exploration is running.</summary>
        public bool IsActive => Current == State.Active;

        /// <summary>
        /// Enter the exploring state. The adapter wires this to seize the mover. The class itself
        /// only decides; it never touches Unity.
        /// </summary>
        public Action? OnEnter;

        /// <summary>
        /// Leave the exploring state. The adapter wires this to release the mover and resume normal
        /// follow/gaze. Called exactly once per Active->Inactive edge.
        /// </summary>
        public Action? OnExit;

        /// <summary>
        /// Record that the user actually interacted with the Companion. Until this has fired at
        /// least once (or the user went active via <see cref="SetIdle"/>), going idle will NOT start
        /// autonomous exploration. Once fired it stays set for the session.
        /// </summary>
        public void MarkUserInteracted() => _userInteracted = true;

        /// <summary>
        /// Suppress or release exploration. While suppressed, exploration stops and never starts;
        /// releasing it re-evaluates from the current inputs.
        /// </summary>
        public void SetSuppressed(bool suppressed)
        {
            // Entering suppression while Active fires OnExit once. Releasing it may fire OnEnter
            // if the inputs still want exploration.
            _suppressed = suppressed;
            Evaluate();
        }

        /// <summary>
        /// The user toggled exploration ON/OFF in the Settings panel. An explicit ON is a
        /// dominant override: it starts exploration even if the user is not idle.
        /// </summary>
        public void SetToggle(bool on)
        {
            _toggleOn = on;
            Evaluate();
        }

        /// <summary>
        /// The user's derived idle/active state. Setting active (false) while exploring stops
        /// exploration unless the toggle is on; setting idle (true) enters exploration once the user
        /// has interacted.
        /// </summary>
        public void SetIdle(bool idle)
        {
            // Going active IS user interaction; this unseals idle entry for the rest of the session.
            if (!idle)
            {
                // This is set before Evaluate, so one SetIdle(false) both unseals entry and, with
                // the toggle off, ends exploration.
                _userInteracted = true;
            }

            _idle = idle;
            Evaluate();
        }

        /// <summary>Recompute the state from the inputs and fire the matching edge callback.</summary>
        private void Evaluate()
        {
            bool want;
            if (_suppressed)
            {
                want = false;
            }
            else if (Current == State.Inactive)
            {
                // Entry needs a prior interaction, but staying Active does not. MarkUserInteracted
                // does not evaluate, so an already-idle user starts exploring only at the next Set
                // call.
                want = _toggleOn || (_userInteracted && _idle);
            }
            else
            {
                want = _toggleOn || _idle;
            }

            State next = want ? State.Active : State.Inactive;
            if (next == Current)
            {
                // An unchanged state fires no callback, so repeated identical calls are harmless.
                return;
            }

            // Current is updated before the callback runs, so a callback that calls back in
            // evaluates against the new state.
            Current = next;
            if (next == State.Active)
            {
                OnEnter?.Invoke();
            }
            else
            {
                OnExit?.Invoke();
            }
        }
    }
}
