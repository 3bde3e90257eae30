namespace IF.Unity.Engine.Scripts
{
    using System;
    using System.Collections.Concurrent;

    using UnityEngine;

    /// <summary>
    /// Drains main-thread work that background tasks queue up.
    /// </summary>
    [DisallowMultipleComponent]
    public class PendingActionsControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        /// <summary>
        /// Enqueued from any thread and drained only on the main thread in Update.
        /// </summary>
        private readonly ConcurrentQueue<Action> _pending = new ConcurrentQueue<Action>();

        /// <summary>Actions still waiting for the next frame.</summary>
        public int Count
        {
            get { return _pending.Count; }
        }

        /// <summary>
        /// Queues an action to run on the next frame. Safe to call from any thread.
        /// </summary>
        public void Enqueue(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");

            _pending.Enqueue(action);
        }

        /// <summary>
        /// With N actions queued, the last one runs N frames later; an exception from an action
        /// propagates out of this Update.
        /// </summary>
        public void Update()
        {
            Action next;

            // One per frame, so a burst of queued work cannot stall a single frame.
            if (_pending.TryDequeue(out next))
            {
                next();
            }
        }

        protected override void OnDestroy()
        {
            // Drop whatever had not run yet; there is nothing left to run it against.
            Action discarded;
            // Emptying the queue releases the delegates and whatever they capture.
            while (_pending.TryDequeue(out discarded))
            {
            }

            base.OnDestroy();
        }
    }
}
