using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts.Map
{
    /// <summary>
    /// Map Provider for a growing 2D map to be used for packed, stacked items.
    /// </summary>
    public class SpiralMapProvider : MapProviderControl
    {
        /// <summary>
        /// Each key is a claimed world position. DateTime.MaxValue means held until released, and a
        /// past time means free to claim again.
        /// </summary>
        private readonly ConcurrentDictionary<Vector3, DateTime> _grid = new ConcurrentDictionary<Vector3, DateTime>();

        /// <summary>
        /// The gap between the rows (and columns) at the center [0,0,0]
        /// </summary>
        public int StackGridRowAndColumnGap = 2;

        // spacing between the objects
        private readonly float _spacing = 1f;

        // offset from the origin
        private readonly Vector3 _offset = Vector3.zero;

        /// <summary>
        /// Base Spiral on 3rd axis (x,z) otherwise 2nd Yx,z,(x,y -0,0)]
        /// </summary>
        public bool UseYAxis = false;

        /// <summary>
        /// With no arguments the spacing stays 1 and the offset stays zero, so spiral grid points
        /// are used as world positions unchanged.
        /// </summary>
        public SpiralMapProvider() { }

        /// <summary>
        /// Providing a spacing and offset varies the positions of the map.
        /// Once the map grid is full, and time has progressed,
        /// it will loop back over already used locations which are eligible (auto cleans up).
        /// </summary>
        /// <param name="spacing"></param>
        /// <param name="offset"></param>
        public SpiralMapProvider(float spacing, Vector3? offset = null)
        {
            _spacing = spacing;
            if (offset.HasValue)
            {
                _offset = offset.Value;
            }
        }

        /// <summary>
        /// The centre-gap test uses the world x and z, after spacing and offset, with the default
        /// gap of 2. StackGridRowAndColumnGap is not used here.
        /// </summary>
        private bool TryClaimPosition(Vector3 position)
        {
            if (SpiralMath.IsInCenterGap(position.x, position.z)) return false;
            // While this dictionary is concurrent; this operation isn't atomic.
            lock (_grid)
            {
                // The lookup and the add or update below run under one lock, so two callers cannot
                // both claim the same free position.
                if (!_grid.TryGetValue(position, out DateTime entry))
                {
                    _grid.TryAdd(position, DateTime.MaxValue);
                    return true;
                }

                // A held entry (MaxValue) or a delay that has not run out keeps the position
                // taken.
                if (entry > DateTime.UtcNow) return false;

                // An expired entry is taken back by setting it to MaxValue again.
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
            // This bounds the number of rings searched. With the default gap of 2 that is 200
            // rings before the method gives up.
            int maxDistance = 100 * StackGridRowAndColumnGap;
            //snake through the points and return one on the first pass

            foreach (SpiralMath.Position3D position in SpiralMath.GenerateSpiralPositions(xs, ys, zs, UseYAxis, maxDistance))
            {
                // The spiral yields integer grid steps, so with spacing 0.5 and offset (10,0,0)
                // the step (3,0,-2) maps to (11.5,0,-1).
                Vector3 worldPosition = new Vector3(position.X, position.Y, position.Z) * _spacing + _offset;
                if (TryClaimPosition(worldPosition)) return worldPosition;
            }
            // Reached only when every position in the searched rings is held or lies in the centre
            // gap.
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
                // Zero frees the position at once. Any other value holds it until now plus that
                // many seconds.
                if (timeBeforePositionAvailableSeconds == 0)
                {
                    _grid.TryRemove(key, out _);
                }
                else
                {
                    // This only replaces an entry still held at MaxValue. A key that is unknown,
                    // already freed or already on a timer is left as it is.
                    _grid.TryUpdate(key, DateTime.UtcNow + TimeSpan.FromSeconds(timeBeforePositionAvailableSeconds), DateTime.MaxValue);
                }
            }
        }
    }
}
