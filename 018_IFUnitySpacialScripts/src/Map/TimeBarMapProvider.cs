/*
 * Hands out unique positions in a bar keyed by the seconds field of a supplied time. The X
 * coordinate is that second (0–59), and the first free index becomes Z, or Y when UseYAxis is set.
 * Claims are kept in a dictionary from position to the time it becomes free again, where
 * DateTime.MaxValue means held. Each claim check and update runs under a lock on that dictionary.
 * ReleasePosition either removes the entry or stamps a future time, after which a later claim can
 * reuse the spot.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts.Map
{
    public class TimeBarMapProvider : MapProviderControl
    {
        public bool UseYAxis;

        private readonly ConcurrentDictionary<Vector3, DateTime> _grid = new ConcurrentDictionary<Vector3, DateTime>();

        public int StackGridRowAndColumnGap = 2;

        private bool TryClaimPosition(Vector3 position)
        {
            lock (_grid)
            {
                // If position is not taken, claim it for this transient
                if (!_grid.TryGetValue(position, out DateTime currentDate))
                {
                    _grid.TryAdd(position, DateTime.MaxValue);
                    return true;
                }

                // Check if position is available based on its current date
                if (currentDate > DateTime.UtcNow)
                {
                    return false;
                }

                // Position is available, claim it for this transient and mark it as taken indefinitely
                _grid.TryUpdate(position, DateTime.MaxValue, currentDate);
                return true;
            }
        }

        public override void Reset()
        {
            lock (_grid)
            {
                _grid.Clear();
            }
        }

        public override Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null)
        {
            // The time is required because its seconds pick the column.
            if (dt == null)
            {
                throw new ArgumentOutOfRangeException(nameof(dt));
            }

            var seconds = dt.Value.Second;
            // With the default gap of 2 this gives 2000 slots per second column.
            var gridWidth = 1000 * StackGridRowAndColumnGap;

            for (var i = 0; i < gridWidth; i++)
            {
                // For example, at 12:00:07 with UseYAxis off and ys 3, the first tries are
                // (7,3,0), then (7,3,1), and so on.
                var pos = UseYAxis
                    ? new Vector3(seconds, i, zs)
                    : new Vector3(seconds, ys, i);

                if (TryClaimPosition(pos))
                {
                    return pos;
                }
            }

            throw new ArgumentOutOfRangeException();
        }

        public override void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        {
            lock (_grid)
            {
                if (timeBeforePositionAvailableSeconds == 0)
                {
                    _grid.TryRemove(key, out _);
                    return;
                }
                // TryUpdate succeeds only while the entry is held at MaxValue, so an absent or
                // already-delayed entry keeps its state.
                _grid.TryUpdate(key, DateTime.UtcNow + TimeSpan.FromSeconds(timeBeforePositionAvailableSeconds), DateTime.MaxValue);
            }
        }

    }
}
