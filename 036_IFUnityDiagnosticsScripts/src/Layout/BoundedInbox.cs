#nullable enable

using System;
using System.Collections.Generic;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// Thread-safe queue of bounded size: pushing past capacity drops the oldest
    /// items rather than growing.
    /// </summary>
    public sealed class BoundedInbox<T>
    {
        private readonly object _gate = new object();
        private readonly Queue<T> _items = new Queue<T>();

        /// <summary>
        /// A capacity of zero or less throws, because an inbox with no room would drop every item
        /// pushed to it.
        /// </summary>
        public BoundedInbox(int capacity)
        {
            if (capacity < 1)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            Capacity = capacity;
        }

        public int Capacity { get; }

        /// <summary>Items discarded to make room since construction.</summary>
        public long Dropped { get; private set; }

        public int Count
        {
            get
            {
                lock (_gate) return _items.Count;
            }
        }

        /// <returns>Whether older items were dropped to make room.</returns>
        public bool Enqueue(T item)
        {
            lock (_gate)
            {
                bool dropped = false;
                // A loop rather than a single dequeue, so the queue is trimmed to capacity minus
                // one before each add. Example: capacity 8 with 8 items drops 1 and ends with 8.
                while (_items.Count >= Capacity)
                {
                    _items.Dequeue();
                    Dropped++;
                    dropped = true;
                }
                _items.Enqueue(item);
                return dropped;
            }
        }

        /// <summary>Moves at most <paramref name="max"/> items, oldest first, into <paramref name="into"/>.</summary>
        public int Take(int max, List<T> into)
        {
            lock (_gate)
            {
                int taken = 0;
                while (taken < max && _items.Count > 0)
                {
                    into.Add(_items.Dequeue());
                    taken++;
                }
                return taken;
            }
        }

        public void Clear()
        {
            // Dropped is not reset, so it keeps counting across clears.
            lock (_gate) _items.Clear();
        }
    }
}
