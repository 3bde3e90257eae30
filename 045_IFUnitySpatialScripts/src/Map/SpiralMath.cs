using System;
using System.Collections.Generic;

namespace IF.Unity.Spatial.Scripts.Map
{
    /// <summary>
    /// Shared geometry for the spiral map: the centre-gap test and the ring walk.
    /// </summary>
    public static class SpiralMath
    {
        /// <summary>
        /// The comparison is strict, so with gapSize 2 the points from -1.9 to 1.9 on both axes are
        /// inside and a point at exactly 2 is outside.
        /// </summary>
        public static bool IsInCenterGap(float x, float z, float gapSize = 2)
            => Math.Abs(x) < gapSize && Math.Abs(z) < gapSize;

        /// <summary>
        /// Provide the maxDistance as safety check for memory management
        /// </summary>
        /// <param name="startX"></param>
        /// <param name="startY"></param>
        /// <param name="startZ"></param>
        /// <param name="useYAxis"></param>
        /// <param name="maxDistance"></param>
        /// <returns></returns>
        public static IEnumerable<Position3D> GenerateSpiralPositions(
           int startX, int startY, int startZ,
           bool useYAxis,
           int maxDistance)
        {
            // Ring d holds the grid points at a step distance of d from the start,
            // walked as four quarters.

            for (int d = 0; d < maxDistance; d++)
            {
                // The first loop yields two points per step. At d = 0 both are the start point, so
                // callers can see the same position twice.
                for (int i = 0; i < d + 1; i++)
                {
                    // Top row in local n
                    var top = GeneratePos(startX - d + i, startZ - i);
                    yield return top;

                    // Bottom row
                    var bottom = GeneratePos(startX + d - i, startZ + i);
                    yield return bottom;
                }

                // At d = 1 this loop does not run, and at d = 3 it adds i = 1 and i = 2, two
                // points each.
                for (int i = 1; i < d; i++)
                {
                    // Left column
                    var left = GeneratePos(startX - i, startZ + d - i);
                    yield return left;

                    // Right column
                    var right = GeneratePos(startX + d - i, startZ - i);
                    yield return right;
                }
            }

            // ----------------------------------------------------------------
            // Local function that places a planar (x, z) point on the chosen axes.
            // ----------------------------------------------------------------
            Position3D GeneratePos(int x, int z)
            {
                // In the y-axis mode the planar z becomes y, and the Z coordinate is taken from
                // startZ, not startY.
                return useYAxis
                        ? new Position3D(x, z - startZ + startY, startZ) // z => y
                        : new Position3D(x, startY, z); // z => z
            }
        }

        /// <summary>
        /// Equals uses a 0.0001 tolerance, but GetHashCode hashes exact values, so two nearly equal
        /// positions can hash differently.
        /// </summary>
        public readonly struct Position3D : IEquatable<Position3D>
        {
            public float X { get; }
            public float Y { get; }
            public float Z { get; }

            public Position3D(float x, float y, float z)
            {
                X = x; Y = y; Z = z;
            }
            public bool Equals(Position3D other)
                => Math.Abs(X - other.X) < 0.0001f && Math.Abs(Y - other.Y) < 0.0001f && Math.Abs(Z - other.Z) < 0.0001f;

            public override bool Equals(object obj) => obj is Position3D other && Equals(other);

            public override int GetHashCode() => HashCode.Combine(X, Y, Z);

            public override string ToString() => $"({X}, {Y}, {Z})";
        }
    }
}
