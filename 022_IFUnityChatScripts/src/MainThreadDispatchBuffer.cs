using System;
using System.Collections.Concurrent;

namespace IF.Unity.Chat.Scripts
{
    /// <summary>
    /// Thread-safe buffer drained on the main thread. Items may be
    /// enqueued from any thread; the owner drains them on the thread
    /// that is allowed to touch the UI.
    /// </summary>
    public sealed class MainThreadDispatchBuffer<T>
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();

        public int Count => _queue.Count;

        public void Enqueue(T item) => _queue.Enqueue(item);

        /// Drains everything enqueued to the handler, on the calling thread.
        public int DrainTo(Action<T> handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            int drained = 0;
            // Items enqueued by other threads while draining are also handled in this call, so the
            // loop can run longer than Count suggested at the start.
            while (_queue.TryDequeue(out var item))
            {
                // A throwing handler stops the drain; items after it stay queued for the next
                // call, and the item that threw is not retried.
                handler(item);
                drained++;
            }
            return drained;
        }
    }
}
