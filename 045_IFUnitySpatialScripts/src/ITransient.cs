/*
 * Contract for a movable object: teleport it to a pose through entry and exit transforms, and read
 * its position.
 */
using UnityEngine;
using Microsoft.Extensions.Logging;
using IF.Unity.Spatial.Scripts.Map;

namespace IF.Unity.Spatial.Scripts
{
    public interface ITransient
    {
        void Teleport(Vector3 position, Quaternion rotation, Transform entry, Transform exit);
        bool UseThreshold { get; }
        Vector3 Position { get; }

    }
}
