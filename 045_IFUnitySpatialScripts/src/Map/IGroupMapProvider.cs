/*
 * Adds a position request keyed by a correlation id that also hands back a count.
 */
using System;
using UnityEngine;
using Microsoft.Extensions.Logging;

namespace IF.Unity.Spatial.Scripts.Map
{
    public interface IGroupMapProvider : IMapProvider
    {
        Vector3 GetNextAvailablePosition(Guid correlationId, out int count, int xs = 0, int ys = 0, int zs = 0, DateTime? dt = null);
    }
}
