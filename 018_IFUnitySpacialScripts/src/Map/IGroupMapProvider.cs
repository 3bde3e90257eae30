/*
 * Adds a position request keyed by a Guid that also returns a count.
 */
using System;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts.Map
{
    public interface IGroupMapProvider : IMapProvider
    {
        Vector3 GetNextAvailablePosition(Guid correlationId, out int count, int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null);
    }
}
