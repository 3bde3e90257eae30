/*
 * Places items on a circle around a caller-given point. Each call advances a stored angle by a
 * fixed step through CircleMath and returns the point at that angle and radius. That point keeps
 * the caller's y and is shifted by an optional offset. Reset sets the angle back to zero, and
 * released positions are not tracked.
 */
using System;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts.Map
{
    public class CircleMapProvider : MapProviderControl
    {
        private readonly float _distanceFromCenter;
        private readonly int _maxTurnDegrees;
        private readonly int _turnDegree;
        private Vector3 _offset = Vector3.zero;
        private int _nextDegree;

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

        public override Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = default)
        {
            // The angle is advanced before it is used, so with the default step of 15 the first
            // call returns the point at 15 degrees; once a positive cap is passed, this call
            // throws.
            _nextDegree = CircleMath.GetNextDegree(_nextDegree, _turnDegree, _maxTurnDegrees);
            (float positionOnCircleX, float positionOnCircleZ) = CircleMath.GetPositionOnCircle(
                _nextDegree,
                _distanceFromCenter);
            return new Vector3(xs + positionOnCircleX, ys, zs + positionOnCircleZ) + _offset;
        }

        public override void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        {
            // no-op
        }
    }
}
