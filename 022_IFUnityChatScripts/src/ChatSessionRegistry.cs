/*
 * Maps each train id to its browser bridge in a ConcurrentDictionary with ordinal, case-sensitive
 * keys, so callers on several threads need no outside locking. Register throws on a blank id or a
 * null bridge. Unregister and TryGet treat a blank id as simply absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace IF.Unity.Chat.Scripts
{
    public sealed class ChatSessionRegistry : IChatSessionRegistry
    {
        private readonly ConcurrentDictionary<string, IBrowserBridge> _sessions =
            new ConcurrentDictionary<string, IBrowserBridge>(StringComparer.Ordinal);

        /// <summary>
        /// Returns a snapshot array, so later registrations or removals do not change a collection
        /// that was already handed out.
        /// </summary>
        public IReadOnlyCollection<string> ActiveTrainIds => _sessions.Keys.ToArray();

        public void Register(string trainId, IBrowserBridge bridge)
        {
            if (string.IsNullOrWhiteSpace(trainId)) throw new ArgumentException("Train id required.", nameof(trainId));
            if (bridge == null) throw new ArgumentNullException(nameof(bridge));
            // Registering an id that already exists replaces its bridge without raising an error.
            _sessions[trainId] = bridge;
        }

        public bool Unregister(string trainId)
        {
            if (string.IsNullOrWhiteSpace(trainId)) return false;
            return _sessions.TryRemove(trainId, out _);
        }

        public bool TryGet(string trainId, out IBrowserBridge bridge)
        {
            if (string.IsNullOrWhiteSpace(trainId))
            {
                bridge = null;
                return false;
            }
            return _sessions.TryGetValue(trainId, out bridge);
        }
    }
}
