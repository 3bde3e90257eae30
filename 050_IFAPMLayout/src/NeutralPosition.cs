using System;

namespace IF.APM.Layout
{
    /// <summary>A node's neutral position: one axis order for every backend, quantised once.</summary>
    /// <example>
    /// <code language="csharp">
    /// var p = new IF.APM.Layout.NeutralPosition("a", 1, 2, 3);
    /// System.Console.WriteLine(p.Id);
    /// System.Console.WriteLine(p.East);
    /// // a
    /// // 1
    /// </code>
    /// </example>
    public sealed class NeutralPosition
    {
        /// <summary>The quanta in one unit: a dyadic number, every one of which has an exact binary representation.</summary>
        public const int QuantaPerUnit = 1024;

        /// <summary>Creates a position.</summary>
        public NeutralPosition(string id, int east, int north, int up)
        {
            // The id is required, matching LayoutNode, so each position can be matched back to its
            // node.
            Id = !System.String.IsNullOrEmpty(id) ? id : throw new ArgumentException("A node id is required.", "id");
            East = east; North = north; Up = up;
        }

        /// <summary>The node's id.</summary>
        public string Id { get; }
        /// <summary>East, in quanta.</summary>
        public int East { get; }
        /// <summary>North, in quanta.</summary>
        public int North { get; }
        /// <summary>Up, in quanta.</summary>
        public int Up { get; }

        /// <summary>Quantises a floating point position, for a test fixture that states its
        /// expected coordinate in units: the one place a floating point number becomes a count
        /// of quanta, rounded half to even so it is as deterministic as a finance rounding.</summary>
        public static NeutralPosition FromUnits(string id, double east, double north, double up)
        {
            return new NeutralPosition(id, Quantise(east), Quantise(north), Quantise(up));
        }

        /// <summary>A unit count quantised to whole quanta, rounded half to even.</summary>
        public static int Quantise(double units)
        {
            if (Double.IsNaN(units) || Double.IsInfinity(units)) throw new ArgumentOutOfRangeException("units", units, "A coordinate must be finite.");
            // Scaling happens before rounding, and halves go to the even count: 0.5 / 1024 units
            // gives 0 quanta, not 1.
            var scaled = Math.Round(units * QuantaPerUnit, MidpointRounding.ToEven);
            // The range is checked on the rounded double before the cast, because casting an
            // out-of-range double to int does not give a dependable result.
            if (scaled < Int32.MinValue || scaled > Int32.MaxValue) throw new ArgumentOutOfRangeException("units", units, "A coordinate must fit an int32 count of quanta.");
            return (int)scaled;
        }

        /// <summary>Id and the three coordinates, for a failing test's message.</summary>
        public override string ToString() => Id + " (" + East + ", " + North + ", " + Up + ")";
    }
}
