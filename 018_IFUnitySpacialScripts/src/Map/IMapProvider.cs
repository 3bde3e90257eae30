/*
 * Contract for claiming positions from start offsets and an optional time, and releasing them,
 * optionally after a delay.
 */
using System;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts.Map
{
    public interface IMapProvider
    {
        void Reset();
        Vector3 GetNextAvailablePosition(int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null);
        void ReleasePosition(Vector3 key, int timeBeforePositionAvailableSeconds = 0);
    }
}
