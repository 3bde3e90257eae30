using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts.Map
{
    /// <summary>
    /// Places items in a bar whose x is the second of the given time, so items get a column from 0
    /// to 59.
    /// </summary>
    public class TimeBarMapProvider : MapProviderControl
    {
        /// <summary>
        /// Maps a claimed position to a release time. MaxValue means held, and a past time means
        /// reusable.
        /// </summary>
        private readonly ConcurrentDictionary<Vector3, DateTime> _grid = new ConcurrentDictionary<Vector3, DateTime>();

        /// <summary>
        /// The gap between the rows (and columns) at the center [0,0,0]
        /// </summary>
        public int StackGridRowAndColumnGap = 2;

        /// <summary>
        /// Base Spiral on 3rd axis (x,z) otherwise 2nd Yx,z,(x,y -0,0)
        /// </summary>
        public bool UseYAxis = false;

        private bool TryClaimPosition(Vector3 position)
        {
            // While this dictionary is concurrent; this operation is not atomic.
            lock (_grid)
            {
                // Lookup and claim happen under one lock, so one free position goes to a single
                // caller.
                if (!_grid.TryGetValue(position, out DateTime entry))
                {
                    _grid.TryAdd(position, DateTime.MaxValue);
                    return true;
                }

                if (entry > DateTime.UtcNow) return false;

                _grid.TryUpdate(position, DateTime.MaxValue, entry);
                return true;
            }
        }

        /// <summary>
        /// Clears out the map allowing you to start again.
        /// </summary>
        public override void Reset()
        {
            lock (_grid)
            {
                _grid.Clear();
            }
        }

        public override Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null)
        {
            // This provider needs a time. Calling without dt throws instead of using the current
            // clock.
            if (!dt.HasValue) throw new ArgumentOutOfRangeException(nameof(dt));
            // Only the seconds part is used, so the same second in any minute picks the same
            // column.
            int x = dt.Value.Second;

            // With the default gap of 2, up to 2000 slots are tried along the bar.
            int maxDistance = 1000 * StackGridRowAndColumnGap;
            //snake through the points and return one on the first pass
            for (int z = 0; z < maxDistance; z++)
            {
                // In the y-axis mode the bar grows up in y with z fixed at zs. Otherwise it grows
                // along z with y fixed at ys.
                Vector3 position = UseYAxis ? new Vector3(x, z, zs) : new Vector3(x, ys, z); //swap Z out for Y
                if (TryClaimPosition(position)) return position;
            }
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Marks a position as available again after a given timeframe.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="timeBeforePositionAvailableSeconds"></param>
        public override void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        {
            lock (_grid)
            {
                // Zero frees the slot now. Other values delay reuse, but only for an entry still
                // held at MaxValue.
                if (timeBeforePositionAvailableSeconds == 0)
                {
                    _grid.TryRemove(key, out _);
                }
                else
                {
                    _grid.TryUpdate(key, DateTime.UtcNow + TimeSpan.FromSeconds(timeBeforePositionAvailableSeconds), DateTime.MaxValue);
                }
            }
        }
    }
}
