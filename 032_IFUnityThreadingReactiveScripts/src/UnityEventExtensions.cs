/*
 * Turns a listener on a UnityEvent or UnityEvent<T> into an IDisposable subscription. Subscribe
 * builds a wrapper whose constructor adds the action at once, and Dispose removes that same
 * action. Each wrapper keeps both the event and the delegate, so disposing it needs no other
 * state.
 */
using UnityEngine.Events;

namespace IF.Unity.Threading.Reactive.Scripts
{
    public static class UnityEventExtensions
    {
        public static global::System.IDisposable Subscribe(this UnityEvent evt, UnityAction action)
        {
            return new UnityEventSubscriptionWrapper(evt, action);
        }

        public static global::System.IDisposable Subscribe<T>(this UnityEvent<T> evt, UnityAction<T> action)
        {
            return new UnityEventSubscriptionWrapper<T>(evt, action);
        }

        private class UnityEventSubscriptionWrapper :global::System.IDisposable
        {
            private readonly UnityEvent _evt;
            private readonly UnityAction _action;

            public UnityEventSubscriptionWrapper(UnityEvent evt, UnityAction action)
            {
                _evt = evt;
                _action = action;
                // Listening starts inside the constructor, so the action is attached as soon as
                // Subscribe returns, not on a later call.
                _evt.AddListener(action);
            }

            public void Dispose()
            {
                _evt.RemoveListener(_action);
            }
        }

        /// <summary>
        /// Same wrapper as above, for events that pass one argument of type T.
        /// </summary>
        private class UnityEventSubscriptionWrapper<T> : global::System.IDisposable
        {
            private readonly UnityEvent<T> _evt;
            private readonly UnityAction<T> _action;

            public UnityEventSubscriptionWrapper(UnityEvent<T> evt, UnityAction<T> action)
            {
                _evt = evt;
                _action = action;
                _evt.AddListener(action);
            }

            public void Dispose()
            {
                _evt.RemoveListener(_action);
            }
        }
    }
}
