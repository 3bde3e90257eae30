/*
 * Shares one position among all requests that carry the same correlation id. The first request for
 * an id takes a position from the wrapped provider; later requests reuse it and raise a usage
 * count. Stored positions are kept relative and returned shifted by the origin, so callers release
 * with the shifted value. When a release brings a group's count to zero, the group is removed and
 * its position goes back to the wrapped provider. The plain overload passes straight through
 * without grouping.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts.Map
{
    public class GroupMapProvider<TProvider> : IGroupMapProvider, IMapProvider where TProvider : IMapProvider
    {
        private readonly ConcurrentDictionary<Guid, GroupPositionUsage> _groups = new();
        private readonly Vector3 _origin;

        public GroupMapProvider(TProvider rawProvider, Vector3 origin)
        {
            _origin = origin;
            RawProvider = rawProvider;
        }

        public TProvider RawProvider { get; }

        public void Reset()
        {
            // Groups are cleared before the wrapped provider resets, so no group keeps a position
            // that the provider may hand out again.
            _groups.Clear();
            RawProvider.Reset();
        }

        public Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = default)
        {
            return RawProvider.GetNextAvailablePosition(xs, ys, zs, dt);
        }

        public Vector3 GetNextAvailablePosition(Guid correlationId, out int count, int xs = 0, int ys = 0, int zs = 0,
            DateTime? dt = default)
        {
            // The lock serialises callers, so the count update and any call into the wrapped
            // provider happen together for each id.
            lock (_groups)
            {
                GroupPositionUsage kvp = _groups.AddOrUpdate(correlationId,
                    guid => new GroupPositionUsage(RawProvider.GetNextAvailablePosition(xs, ys, zs, dt), 1),
                    (guid, kvp) => new GroupPositionUsage(kvp.Position, kvp.Count + 1));
                count = kvp.Count;
                return kvp.Position + _origin;
            }
        }

        public void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        {
            lock (_groups)
            {
                // The key is expected to be shifted by _origin and y is zeroed on both sides, so with
                // origin (5,0,5) a key of (7,3,5) matches a stored (2,0,0) or (2,1,0).
                Vector3 origin = key - _origin;
                Vector3 normalizedKey = new Vector3(origin.x, 0, origin.z);
                // Matching uses x and z only, and at most one group may match, because
                // SingleOrDefault throws when several do.
                GroupPositionUsage value = _groups.Where(g => new Vector3(g.Value.Position.x, 0, g.Value.Position.z) == normalizedKey)
                    .Select(g => g.Value).SingleOrDefault();
                if (value == null)
                    return;
                value.Count--;
                if (value.Count == 0)
                {
                    _groups.TryRemove(_groups.Where(g => g.Value == value).Select(g => g.Key)
                        .SingleOrDefault(), out GroupPositionUsage _);
                    RawProvider.ReleasePosition(value.Position);
                }
            }
        }

        private class GroupPositionUsage
        {
            public GroupPositionUsage(Vector3 position, int count)
            {
                Position = position;
                Count = count;
            }

            public int Count { get; set; }
            public Vector3 Position { get; set; }
        }
    }
}
