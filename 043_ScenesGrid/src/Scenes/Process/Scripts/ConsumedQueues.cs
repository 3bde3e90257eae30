/*
 * Keeps a bounded list of queue keys, ordered by how recently each was added, behind one lock. Add
 * moves a repeated key to the end, and Keys hands out a snapshot array.
 */
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// The twenty most recently consumed queues, most recent last, each name recorded once.
    /// </summary>
    public sealed class ConsumedQueues
    {
        public const int Max = 20;

        private readonly object _gate = new object();
        private readonly List<string> _keys = new List<string>();

        public IReadOnlyList<string> Keys
        {
            get
            {
                lock (_gate)
                {
                    return _keys.ToArray();
                }
            }
        }

        public void Add(string queueKey)
        {
            if (string.IsNullOrEmpty(queueKey))
                return;

            lock (_gate)
            {
                // Keys match ordinally: with [a, b, c], Add("a") yields [b, c, a] and nothing is
                // evicted, while a new key at 20 entries drops index 0, the oldest.
                var existing = _keys.FindIndex(k => string.Equals(k, queueKey, System.StringComparison.Ordinal));
                if (existing >= 0)
                    _keys.RemoveAt(existing);
                else if (_keys.Count >= Max)
                    _keys.RemoveAt(0);

                _keys.Add(queueKey);
            }
        }
    }
}
