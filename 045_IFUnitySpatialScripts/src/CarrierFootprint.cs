using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// Where a carrier's surface is, in its own space.
    /// </summary>
    public class CarrierFootprint
    {
        private readonly Vector3 _localCenter;

        private readonly Vector3 _localSize;

        public CarrierFootprint(Vector3 localCenter, Vector3 localSize)
        {
            _localCenter = localCenter;
            _localSize = localSize;
        }

        /// <summary>
        /// An expanded AABB test: the point must not be below the bottom of the
        /// footprint, and must lie within its X and Z extents widened by radius.
        /// </summary>
        public bool Contains(Vector3 localPoint, float radius)
        {
            // Catches below-the-floor exit.
            if (localPoint.y < _localCenter.y - _localSize.y * 0.5f)
            {
                return false;
            }

            // The X and Z bounds are centred on the local centre, like Y.
            if (localPoint.x - radius <= _localCenter.x + _localSize.x * 0.5f
                && localPoint.x + radius >= _localCenter.x - _localSize.x * 0.5f
                && localPoint.z - radius <= _localCenter.z + _localSize.z * 0.5f
                && localPoint.z + radius >= _localCenter.z - _localSize.z * 0.5f)
            {
                return true;
            }

            return false;
        }
    }
}
