using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts.Map
{
    /// <summary>
    /// Hands out grid spots along an outward spiral, scaled by the spacing and shifted by the
    /// offset, skipping a square gap around the origin.
    /// </summary>
    public class SpiralMapProvider : MapProviderControl
    {
        public bool UseYAxis;

        /// <summary>
        /// Maps each claimed position to the time it frees up; DateTime.MaxValue means held until
        /// released.
        /// </summary>
        private readonly ConcurrentDictionary<Vector3, DateTime> _grid = new ConcurrentDictionary<Vector3, DateTime>();

        public int StackGridRowAndColumnGap = 2;

        private readonly float _spacing = 1f; // Distance between objects
        private readonly Vector3 _offset = Vector3.zero; // Center offset

        // Constructor
        public SpiralMapProvider()
        {

        }

        /// <summary>
        /// A null offset keeps Vector3.zero.
        /// </summary>
        public SpiralMapProvider(float spacing, Vector3? offset = null)
        {
            _spacing = spacing;
            if (offset != null) _offset = (Vector3)offset;
        }

        private bool TryClaimPosition(Vector3 position)
        {
            // The gap test uses the final scaled and offset position, so spots within 2 units of
            // the world origin on X and Z are never handed out.
            if (SpiralMath.IsInCenterGap(position.x, position.z, 2f))
            {
                return false;
            }

            // Locking makes the lookup and the claim one step, so two callers cannot both claim
            // the same position.
            lock (_grid)
            {
                // Try to retrieve the current date stored for this position
                if (!_grid.TryGetValue(position, out DateTime currentDate))
                {
                    // If position is not taken, claim it for this transient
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
            // Default gap of 2 gives 200 rings, each yielding about 4 times its index in
            // candidates, before giving up.
            int maxRadius = 100 * StackGridRowAndColumnGap;

            foreach (SpiralMath.Position3D pos in SpiralMath.GenerateSpiralPositions(xs, ys, zs, this.UseYAxis, maxRadius))
            {
                var unityPos = new Vector3(pos.X, pos.Y, pos.Z) * _spacing + _offset;
                if (TryClaimPosition(unityPos))
                {
                    return unityPos;
                }
            }

            // Thrown when every spiral candidate is taken or inside the center gap.
            throw new ArgumentOutOfRangeException();

        }

        public override void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        {

            lock (_grid)
            {
                // Zero frees the spot at once; any other value only updates a spot still held with
                // MaxValue, so releasing an unclaimed or already delayed key does nothing.
                if (timeBeforePositionAvailableSeconds == 0)
                {
                    _grid.TryRemove(key, out _);
                    return;
                }
                _grid.TryUpdate(key, DateTime.UtcNow + TimeSpan.FromSeconds(timeBeforePositionAvailableSeconds), DateTime.MaxValue);


            }
        }

    }


    public static class SpiralMath
    {
        public readonly struct Position3D : IEquatable<Position3D>
        {
            public float X { get; }
            public float Y { get; }
            public float Z { get; }

            public Position3D(float x, float y, float z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public bool Equals(Position3D other)
            {
                // Equality allows a 0.0001 tolerance, but the hash uses exact values, so
                // near-equal positions may hash apart.
                const float epsilon = 0.0001f;
                return Math.Abs(X - other.X) < epsilon &&
                       Math.Abs(Y - other.Y) < epsilon &&
                       Math.Abs(Z - other.Z) < epsilon;
            }

            public override bool Equals(object obj)
            {
                return obj is Position3D other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(X, Y, Z);
            }

            public override string ToString() => $"({X}, {Y}, {Z})";
        }

        /// <summary>
        /// Check if coordinates are in gap for spiral placement
        /// </summary>
        public static bool IsInCenterGap(float x, float z, float gapSize = 2f)
        {
            // Strict comparison: with gap 2, x = 2 is outside the gap while x = 1.9 is inside.
            return Math.Abs(x) < gapSize && Math.Abs(z) < gapSize;
        }

        /// <summary>
        /// Generate all positions in an expanding spiral starting from center.
        /// </summary>
        public static IEnumerable<Position3D> GenerateSpiralPositions(
            int startX, int startY, int startZ,
            bool useYAxis,
            int maxDistance)
        {
            // Start from center and expand outward in rings
            for (int distance = 0; distance < maxDistance; distance++)
            {
                // For each ring, go around in a square pattern
                for (int i = 0; i <= distance; i++)
                {
                    // Top edge of square
                    int x = startX - distance + i;
                    // Ring 0 yields the center twice because both edges start at the same point; a
                    // later claim check rejects the repeat.
                    int z = startZ - i;
                    // With the Y axis on, the ring's z offset goes into Y around startY and Z is
                    // fixed at startZ, so the spiral lies in the X-Y plane.
                    yield return useYAxis
                        ? new Position3D(x, z - startZ + startY, startZ)
                        : new Position3D(x, startY, z);

                    // Right edge of square
                    x = startX + distance - i;
                    z = startZ + i;
                    yield return useYAxis
                        ? new Position3D(x, z - startZ + startY, startZ)
                        : new Position3D(x, startY, z);
                }

                // Left and bottom edges (skip corners already done)
                for (int i = 1; i < distance; i++)
                {
                    // Left edge
                    int x = startX - i;
                    // Runs only when distance is at least 2, so ring 1 yields just its four top
                    // and right edge points.
                    int z = startZ + distance - i;
                    yield return useYAxis
                        ? new Position3D(x, z - startZ + startY, startZ)
                        : new Position3D(x, startY, z);

                    // Bottom edge
                    x = startX + distance - i;
                    z = startZ - i;
                    yield return useYAxis
                        ? new Position3D(x, z - startZ + startY, startZ)
                        : new Position3D(x, startY, z);
                }
            }

        }

    }

}
