/*
 * Keeps a case-insensitive map from peer service names to facility keys in a ConcurrentDictionary,
 * so registration, lookup and removal can run on different threads. Empty names or keys are
 * ignored on every call, and the first mapping registered for a name is kept. Removal goes by
 * facility key and drops every name mapped to it.
 */
using System;
using System.Collections.Concurrent;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Maps peer service names (from span metadata) to facility keys.
    /// Lookups ignore case.
    /// </summary>
    public class PeerServiceIndex
    {
        private readonly ConcurrentDictionary<string, string> _peerToFacilityKey =
            new(StringComparer.OrdinalIgnoreCase);

        public void Register(string peerServiceValue, string facilityKey)
        {
            if (string.IsNullOrEmpty(peerServiceValue) || string.IsNullOrEmpty(facilityKey))
                return;

            // TryAdd keeps the first registration: registering "Orders" after "orders" changes
            // nothing, even with a different facility key.
            _peerToFacilityKey.TryAdd(peerServiceValue, facilityKey);
        }

        public string TryResolve(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName))
                return null;

            // Unknown names resolve to null, the same result as an empty name.
            return _peerToFacilityKey.TryGetValue(serviceName, out var key) ? key : null;
        }
        
        public void RemoveByFacilityKey(string facilityKey)
        {
            if (string.IsNullOrEmpty(facilityKey))
                return;

            // Iterates a snapshot, so entries can be removed while looping. Every peer name mapped
            // to the key is removed, and the key is compared without regard to case.
            foreach (var kvp in _peerToFacilityKey.ToArray())
            {
                if (string.Equals(kvp.Value, facilityKey, StringComparison.OrdinalIgnoreCase))
                    _peerToFacilityKey.TryRemove(kvp.Key, out _);
            }
        }

        public int Count => _peerToFacilityKey.Count;
    }
}
