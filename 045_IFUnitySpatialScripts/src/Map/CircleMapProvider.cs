/*
 * Hands out positions on a horizontal circle: CircleMath.GetNextDegree advances the shared angle
 * counter by a fixed step, and CircleMath.GetPositionOnCircle turns that angle into X and Z
 * offsets. GetNextAvailablePosition then adds the caller's offsets and the constructor offset.
 * Reset rewinds the angle to zero, and positions are never reclaimed.
 */
using System;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts.Map
{
    public class CircleMapProvider : MapProviderControl
    {
        /// <summary>
        /// Angle step per call, in degrees. It is added before the position is computed, so the
        /// first call lands at this angle, not at 0.
        /// </summary>
        private readonly int _turnDegree;
        private int _nextDegree;
        /// <summary>
        /// A value of 0 or less means no limit. The angle then keeps growing past 360, which still
        /// lands on the circle because cosine and sine repeat.
        /// </summary>
        private readonly int _maxTurnDegrees;
        private readonly float _distanceFromCenter;
        private Vector3 _offset = Vector3.zero;

        public CircleMapProvider(float distanceFromCenter, int turnDegree = 15, int maxTurnDegrees = 0, Vector3? offset = null)
        {
            _distanceFromCenter = distanceFromCenter;
            _turnDegree = turnDegree;
            _maxTurnDegrees = maxTurnDegrees;
            if (offset != null)
            {
                _offset = offset.Value;
            }
        }

        public override void Reset()
        {
            _nextDegree = 0;
        }

        public override Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null)
        {
            // The counter is only stored after GetNextDegree returns. With step 15 and max 90,
            // calls 1 to 6 give 15 to 90, and call 7 and every later call throw until Reset.
            _nextDegree = CircleMath.GetNextDegree(_nextDegree, _turnDegree, _maxTurnDegrees);
            // Example: degree 15 and radius 10 give roughly (9.66, 2.59), which become X and Z.
            var offset = CircleMath.GetPositionOnCircle(_nextDegree, _distanceFromCenter);

            var x = offset.Item1 + xs;
            // The circle has no height, so Y comes only from the caller's ys.
            var y = ys;
            var z = offset.Item2 + zs;

            var result = new Vector3(x, y, z) + _offset;
            
            return result;
        }

        /// <summary>
        /// Positions are not tracked, so releasing one has no effect.
        /// </summary>
        public override void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        { }
    }

    public static class CircleMath
    {
        public static (float, float) GetPositionOnCircle(int degrees, float radius)
        {
            // Converts degrees to radians, so 180 becomes pi.
            var radians = degrees * Math.PI / 180;
            var xOffset = (float)(Math.Cos(radians) * radius);
            var yOffset = (float)(Math.Sin(radians) * radius);

            return (xOffset, yOffset);
        }

        public static int GetNextDegree(int currentDegree, int turnDegree, int maxTurnDegrees)
        {
            var nextDegree = currentDegree + turnDegree;
            if (maxTurnDegrees > 0 && nextDegree > maxTurnDegrees)
            {
                throw new InvalidOperationException("Max degrees reached");
            }

            return nextDegree;
        }
    }
}
