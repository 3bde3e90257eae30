using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts.Map
{
    /// <summary>
    /// Hands out spots along a straight line from the start, each step adding the grow rates per
    /// axis.
    /// </summary>
    public class StackedMapProvider : IMapProvider
    {
        public float StackGrowXRate; // Grows the X axis by this amount for each claim.
        public float StackGrowZRate; // Grows the Z axis by this amount for each claim.

        /// <summary>
        /// Not locked itself; GetNextAvailablePosition calls it while holding the _grid lock.
        /// </summary>
        private bool TryClaimPosition(Vector3 position)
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

        public void Reset()
        {
            // Clears without taking the _grid lock, unlike claims and releases.
            _grid.Clear();

        }

        public Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null)
        {
            lock (_grid)
            {
                // With the default gap of 1, tries 100 steps before throwing.
                float gridWidth = 100 * StackGridRowAndColumnGap;

                for (int i = 0; i < gridWidth; i++)
                {
                    // With all three rates at zero every step lands on the start, so one claim
                    // fills the stack.
                    float x = xs + i * StackGrowXRate;
                    float y = ys + i * StackGrowYRate;
                    float z = zs + i * StackGrowZRate;

                    var pos = new Vector3(x, y, z);

                    if (TryClaimPosition(pos))
                    {
                        return pos;
                    }
                }
            }

            throw new ArgumentOutOfRangeException();
        }

        public float StackGrowYRate = 1f;
        public float StackGridRowAndColumnGap = 1f;

        public void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        {
            lock (_grid)
            {
                if (timeBeforePositionAvailableSeconds == 0)
                {
                    _grid.TryRemove(key, out _);
                    return;
                }
                // Only a spot still held with MaxValue gets a delayed release; others are left
                // unchanged.
                _grid.TryUpdate(key, DateTime.UtcNow + TimeSpan.FromSeconds(timeBeforePositionAvailableSeconds), DateTime.MaxValue);
            }
        }

        private readonly ConcurrentDictionary<Vector3, DateTime> _grid = new ConcurrentDictionary<Vector3, DateTime>();
    }
}
