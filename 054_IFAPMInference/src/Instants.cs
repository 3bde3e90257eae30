using System;

namespace IF.APM.Inference
{
    /// <summary>
    /// Instant arithmetic that saturates at <see cref="DateTimeOffset"/>'s calendar edges.
    /// </summary>
    internal static class Instants
    {
        /// <summary>Adds <paramref name="by"/>, saturating rather than leaving the calendar.</summary>
        public static DateTimeOffset Plus(DateTimeOffset at, TimeSpan by)
        {
            // Both the local and the UTC ticks must stay in range; the larger of the two decides
            // the room left before DateTimeOffset would throw.
            return by.Ticks <= DateTime.MaxValue.Ticks - Math.Max(at.Ticks, at.UtcTicks) ? at + by : DateTimeOffset.MaxValue;
        }

        /// <summary>Removes <paramref name="by"/>, saturating rather than leaving the calendar.</summary>
        public static DateTimeOffset Minus(DateTimeOffset at, TimeSpan by)
        {
            // The smaller of the local and UTC ticks decides how far the value can go back before
            // it would fall below the minimum.
            return by.Ticks <= Math.Min(at.Ticks, at.UtcTicks) - DateTime.MinValue.Ticks ? at - by : DateTimeOffset.MinValue;
        }
    }
}
