using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Inference
{
    /// <summary>
    /// Keeps the current verdict for each subject in memory.
    /// </summary>
    /// <remarks>
    /// The current state lives in the process memory and is lost when the process
    /// restarts, unless a <see cref="StateSnapshot"/> taken before is used to
    /// <see cref="Rehydrate"/> a new store.
    /// </remarks>
    public sealed class InMemoryStateStore : IStateStore, IStateView
    {
        /// <summary>
        /// Ordinal ordering keeps the subject list stable across cultures and matches the order the
        /// snapshot writes.
        /// </summary>
        private readonly SortedDictionary<string, CurrentState> _states =
            new SortedDictionary<string, CurrentState>(StringComparer.Ordinal);

        // The subjects held with not-consuming/v1.
        private readonly SortedSet<string> _stoppedConsumers =
            new SortedSet<string>(StringComparer.Ordinal);

        /// <summary>Gets the subjects held with <c>not-consuming/v1</c>.</summary>
        internal IReadOnlyCollection<string> StoppedConsumers => _stoppedConsumers;

        /// <summary>Gets the subjects held, in order.</summary>
        public IReadOnlyList<string> Subjects => _states.Keys.ToArray();

        /// <summary>Gets the state held for the subject.</summary>
        public bool TryGet(string subject, out CurrentState state)
        {
            if (subject != null && _states.TryGetValue(subject, out var held))
            {
                state = held;
                return true;
            }

            state = null;
            return false;
        }

        /// <summary>
        /// Applies transitions and returns how many changed what is held.
        /// </summary>
        /// <remarks>
        /// A transition at an instant earlier than the one the held state is from is not
        /// applied. A transition at the same instant or a later one replaces the held state.
        /// </remarks>
        public int Apply(IEnumerable<StateTransition> transitions)
        {
            if (transitions == null)
            {
                throw new ArgumentNullException(nameof(transitions));
            }

            var changed = 0;

            foreach (var transition in transitions)
            {
                if (transition == null)
                {
                    throw new ArgumentException("Transitions cannot contain null.", nameof(transitions));
                }

                // A late transition never overwrites a newer verdict. One with the same instant
                // does replace it, so the last one applied for an instant wins.
                if (_states.TryGetValue(transition.Subject, out var held) && transition.At < held.Since)
                {
                    continue;
                }

                // Every state change goes through Set, so the stopped-consumer set stays in step
                // with what is held.
                Set(transition.Subject, new CurrentState(
                    transition.To,
                    transition.PhantomReason,
                    transition.IndeterminateReason,
                    transition.Inputs.RuleId,
                    transition.At,
                    transition.Witness,
                    transition.Inputs.ExpectedFrom));
                changed++;
            }

            return changed;
        }

        /// <summary>Rebuilds a store from a snapshot of one.</summary>
        public static InMemoryStateStore Rehydrate(StateSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            var store = new InMemoryStateStore();
            foreach (var subject in snapshot.Subjects)
            {
                // The snapshot lists only subjects it holds, so this lookup always succeeds.
                snapshot.TryGet(subject, out var state);
                store.Set(subject, state);
            }

            return store;
        }
        // Keeps the states and the set of stopped consumers in step.
        private void Set(string subject, CurrentState state)
        {
            _states[subject] = state;
            // A subject is in the set only while its state is an absence reached by the
            // not-consuming rule. Any other state for it takes it out.
            if (state.IsAbsence && string.Equals(
                    state.RuleId,
                    Rules.NotConsuming,
                    StringComparison.Ordinal))
            {
                _stoppedConsumers.Add(subject);
            }
            else
            {
                _stoppedConsumers.Remove(subject);
            }
        }

        /// <summary>
        /// Removes the subject's held state, if it has any, and reports whether it did.
        /// </summary>
        public bool Remove(string subject)
        {
            if (subject == null)
            {
                return false;
            }

            // Removed from the set first, so the set never names a subject the store no longer
            // holds.
            _stoppedConsumers.Remove(subject);
            return _states.Remove(subject);
        }
    }
}
