/*
 * Wraps another provider so that callers sharing a correlation id share one raw position. Each
 * group keeps a count of its users and frees its raw position only when the count drops to zero.
 * Positions handed out through a correlation id have the origin added, but the stored positions
 * are raw. ReleasePosition removes the origin again to find the group. Both grouped paths run
 * under the same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts.Map
{
    public class GroupMapProvider<TProvider> : IGroupMapProvider, IMapProvider
        where TProvider : IMapProvider
    {
        /// <summary>
        /// Maps each correlation id to its shared raw position and the number of outstanding users.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, GroupPositionUsage> _groups = new ConcurrentDictionary<Guid, GroupPositionUsage>();
        private readonly Vector3 _origin;
        public TProvider RawProvider { get; }

        public GroupMapProvider(TProvider rawProvider, Vector3 origin)
        {
            _origin = origin;
            RawProvider = rawProvider;
        }

        public void Reset()
        {
            _groups.Clear();
            RawProvider.Reset();
        }

        /// <summary>
        /// This overload skips grouping and the origin offset and passes straight through to the
        /// wrapped provider.
        /// </summary>
        public Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null) => RawProvider.GetNextAvailablePosition(xs, ys, zs, dt);

        public Vector3 GetNextAvailablePosition(Guid correlationId, out int count, int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null)
        {
            // The lock keeps the add-or-update and the count read together, and stops it
            // interleaving with a release. Without the lock, ConcurrentDictionary could run the
            // factory more than once and take extra raw positions.
            lock (_groups)
            {
                // The first call for an id takes a new raw position with count 1. Later calls keep
                // that position and add one, so calling id A twice returns the same point with
                // counts 1 and then 2.
                var x = _groups.AddOrUpdate(correlationId,
                    _cid => new GroupPositionUsage(RawProvider.GetNextAvailablePosition(xs, ys, zs, dt), 1),
                    (guid, kvp) => new GroupPositionUsage(kvp.Position, kvp.Count + 1));
                count = x.Count;
                return x.Position + _origin;
            }
        }

        private class GroupPositionUsage
        {
            public int Count { get; set; }
            public Vector3 Position { get; set; }

            public GroupPositionUsage(Vector3 position, int count)
            {
                Position = position;
                Count = count;
            }
        }

        public void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        {
            lock (_groups)
            {
                // Strips the origin added on the way out, so the key can be compared with the
                // stored raw positions.
                var wopKey = key - _origin;
                var normalizedKey = wopKey;
                // Matches the stored raw position (Vector3 ==, within float rounding of the origin
                // offset). SingleOrDefault throws if two groups hold the same position; an unknown
                // key returns null and is ignored.
                var usage = _groups
                    .Where(g => g.Value.Position == normalizedKey)
                    .Select(g => g.Value)
                    .SingleOrDefault();

                if (usage == null)
                {
                    return;
                }

                // Each release undoes one grouped request. For example, two requests followed by
                // two releases bring the count to 0.
                usage.Count -= 1;
                if (usage.Count != 0)
                {
                    return;
                }

                // Finds the id that owns this position and drops its group, so the next request
                // with that id takes a fresh raw position.
                _groups.TryRemove(
                   _groups
                   .Where(g => g.Value.Position == normalizedKey)
                   .Select(g => g.Key)
                   .SingleOrDefault(), out var removed);
                // The wrapped provider gets the raw position back with no delay.
                RawProvider.ReleasePosition(usage.Position, 0);
            }
        }
    }
}
