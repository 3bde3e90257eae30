/*
 * Helpers for circle placement: turn an angle in degrees and a radius into x and z offsets on the
 * horizontal plane, and step an angle up to an optional cap.
 */
using System;

namespace IF.Unity.Spacial.Scripts.Map
{
    public static class CircleMath
    {
        public static (float, float) GetPositionOnCircle(int degrees, float radius)
        {
            double radians = degrees * Math.PI / 180.0;
            var x = (float)(Math.Cos(radians) * radius);
            var z = (float)(Math.Sin(radians) * radius);
            return (x, z);
        }

        public static int GetNextDegree(int currentDegree, int turnDegree, int maxTurnDegrees)
        {
            int newDegree = currentDegree + turnDegree;
            // A cap of zero or less means no limit. With step 15 and cap 90, the sixth call
            // reaches 90 and the seventh throws.
            if (maxTurnDegrees > 0 && newDegree > maxTurnDegrees)
            {
                throw new InvalidOperationException("Max degrees reached");
            }

            return newDegree;
        }
    }
}
