using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts.Map
{
    /// <summary>
    /// Map Provider for a stacked, growing 3D map to be used for packed stacked items.
    /// </summary>
    public class StackedMapProvider : IMapProvider
    {
        /// <summary>
        /// Maps a claimed position to a release time. MaxValue means held, and a past time means
        /// reusable.
        /// </summary>
        private readonly ConcurrentDictionary<Vector3, DateTime> _grid = new ConcurrentDictionary<Vector3, DateTime>();

        /// <summary>
        /// The gap between the rows (and columns) at the center [0,0,0]
        /// </summary>
        public float StackGridRowAndColumnGap = 1;

        /// <summary>
        /// The rate to increment stacking for the Y axis
        /// </summary>
        public float StackGrowYRate = 1;

        /// <summary>
        /// The rate to increment stacking for the X axis
        /// </summary>
        public float StackGrowXRate = 0;

        /// <summary>
        /// The rate to increment stacking for the Z axis
        /// </summary>
        public float StackGrowZRate = 0;

        /// <summary>
        /// The caller must hold the lock on _grid. The check and the write here are not atomic by
        /// themselves.
        /// </summary>
        private bool TryClaimPosition(Vector3 position)
        {
            // While this dictionary is concurrent; this operation is not atomic.
            if (!_grid.TryGetValue(position, out DateTime entry))
            {
                _grid.TryAdd(position, DateTime.MaxValue);
                return true;
            }

            if (entry > DateTime.UtcNow) return false;

            _grid.TryUpdate(position, DateTime.MaxValue, entry);
            return true;
        }

        /// <summary>
        /// Clears out the map allowing you to start again.
        /// </summary>
        public void Reset()
        {
            // Unlike the other providers, Reset does not take the lock here, so it can run during
            // a claim.
            _grid.Clear();
        }

        public Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null)
        {
            lock (_grid)
            {
                // This is used as a count of steps, not as a distance. With the default gap of 1
                // only 100 steps are tried.
                float maxDistance = 100 * StackGridRowAndColumnGap;
                //snake through the points and return one on the first pass

                for (int dist = 0; dist < maxDistance; dist++)
                {
                    // Each step moves along the grow rates. With the defaults (0,1,0) and start
                    // (2,0,3), step 4 is (2,4,3).
                    float x = xs + dist * StackGrowXRate;
                    float y = ys + dist * StackGrowYRate;
                    float z = zs + dist * StackGrowZRate;

                    Vector3 position = new Vector3(x, y, z);

                    // If all grow rates are 0, every step tests the same point, so only the first
                    // step can claim it.
                    if (TryClaimPosition(position)) return position;
                }

                // Reached when every step position is held, and also when maxDistance is 0 or
                // less.
                throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Marks a position as available again after a given timeframe.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="timeBeforePositionAvailableSeconds"></param>
        public void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        {
            lock (_grid)
            {
                if (timeBeforePositionAvailableSeconds == 0)
                {
                    _grid.TryRemove(key, out _);
                }
                else
                {
                    // A delay only applies to a held (MaxValue) entry. A key already on a timer
                    // keeps its old release time.
                    _grid.TryUpdate(key, DateTime.UtcNow + TimeSpan.FromSeconds(timeBeforePositionAvailableSeconds), DateTime.MaxValue);
                }
            }
        }
    }
}
