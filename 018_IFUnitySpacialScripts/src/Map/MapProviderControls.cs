/*
 * Defines the abstract base that position providers override, plus a provider that returns the
 * caller's coordinates unchanged on every call. That provider keeps no state and ignores resets
 * and releases.
 */
using System;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts.Map
{
    public abstract class MapProviderControl : IMapProvider
    {
        public abstract void Reset();
        public abstract Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0,
            DateTime? dt = default);

        public abstract void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0);
    }

    public class SingleLocationMapProvider : MapProviderControl
    {
        public override void Reset()
        {
            
        }

        public override Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0,
            DateTime? dt = default) => new Vector3(xs, ys, zs);

        public override void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0)
        {
        }
    }
}
