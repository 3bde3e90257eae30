using System;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     A node position in the neutral coherent grid space, quantised so it can cross a boundary as an
    ///     exact value.
    ///     <para>
    ///     Float equality decides whether a re-applied position is "the same", and two observers are not
    ///     guaranteed byte-identical floats. Quantising once at the boundary makes the comparison exact.
    ///     </para>
    ///     <para>
    ///     1/1024 m (about 1 mm) is well inside what the display can show, so nothing visible is lost.
    ///     </para>
    /// </summary>
    public readonly struct NeutralLayoutPosition : IEquatable<NeutralLayoutPosition>
    {
        public const int QuantaPerUnit = 1024;

        public readonly int East;
        public readonly int North;
        public readonly int Up;

        public NeutralLayoutPosition(int east, int north, int up)
        {
            East = east;
            North = north;
            Up = up;
        }

        /// <summary>
        ///     The display position. Neutral (East, North, Up) -> Unity (x, y, z): x = East, y = Up,
        ///     z = North.
        /// </summary>
        public Vector3 ToUnity()
        {
            // Each quantum is 1/1024 m. Example: East 2048 becomes x = 2.0.
            return new Vector3(East / (float) QuantaPerUnit, Up / (float) QuantaPerUnit, North / (float) QuantaPerUnit);
        }

        public static NeutralLayoutPosition FromUnity(Vector3 unity)
        {
            // The argument order is East, North, Up, so Unity z goes to the second parameter and y
            // to the third.
            return new NeutralLayoutPosition(
                Quantise(unity.x), // Unity x = East
                Quantise(unity.z), // Unity z = North
                Quantise(unity.y)); // Unity y = Up
        }

        // Rounds to nearest, ties away from zero, and saturates rather than wrapping: a pathological
        // position must clamp to a bound, not overflow into one on the far side of the space.
        private static int Quantise(float metres)
        {
            // Example: 0.0009765625 m × 1024 = 1.0 gives 1 quantum; 1.5/1024 m rounds to 2 and
            // -1.5/1024 m rounds to -2.
            var metresInQuanta = Math.Round(metres * QuantaPerUnit, MidpointRounding.AwayFromZero);
            // The range is about ±2,097,151 m before saturating; NaN fails both tests and reaches
            // the cast.
            if (metresInQuanta >= int.MaxValue) return int.MaxValue;
            if (metresInQuanta <= int.MinValue) return int.MinValue;
            return (int) metresInQuanta;
        }

        public bool Equals(NeutralLayoutPosition other)
        {
            return East == other.East && North == other.North && Up == other.Up;
        }

        public override bool Equals(object? obj)
        {
            return obj is NeutralLayoutPosition other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked keeps overflowing multiplication from throwing in checked builds;
                // equal positions still hash equally.
                return ((East * 397) ^ North) * 397 ^ Up;
            }
        }

        public static bool operator ==(NeutralLayoutPosition left, NeutralLayoutPosition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(NeutralLayoutPosition left, NeutralLayoutPosition right)
        {
            return !left.Equals(right);
        }

        public override string ToString() => $"(E {East}, N {North}, U {Up} quanta)";
    }
}
