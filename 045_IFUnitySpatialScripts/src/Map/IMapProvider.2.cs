/*
 * Hands out positions from a grid; callers claim one, later release it, and Reset clears all
 * claims.
 */
using System;
using UnityEngine;
using Microsoft.Extensions.Logging;

namespace IF.Unity.Spatial.Scripts.Map
{
    public interface IMapProvider
    {
        void Reset();

        Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null);

        void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0);
    }
}
