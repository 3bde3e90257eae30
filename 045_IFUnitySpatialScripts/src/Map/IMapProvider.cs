/*
 * Sets out the position-allocation contract used by the map providers and an abstract base that
 * leaves every member to subclasses. The simplest implementation returns the caller's offsets as
 * the position itself, so a call with no offsets always gives the zero vector, and it has nothing
 * to reset or release.
 */
using System;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts.Map
{
    public interface IMapProvider
    {
        void Reset();
        Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null);
        void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0);
    }

    public abstract class MapProviderControl : IMapProvider
    {
        public abstract void Reset();

        public abstract Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null);

        public abstract void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0);
    }

    public class SingleLocationMapProvider : MapProviderControl
    {
        public override void Reset()
        { }

        public override Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null)
        {
            // The offsets are the whole answer, and no state is kept between calls.
            return new Vector3(xs, ys, zs);
        }

        public override void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        { }
    }
}
