using UnityEngine;
using Microsoft.Extensions.Logging;
using IF.Unity.Spatial.Scripts.Map;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// Walkable things that aren't a transient of their own.
    /// </summary>
    public interface ICarrier
    {
        /// <summary>
        /// The transform that passengers ride on.
        /// </summary>
        Transform CarryRoot { get; }
        /// <summary>
        /// Tests whether a world point, widened by radius, counts as on this carrier.
        /// </summary>
        bool Contains(Vector3 worldPoint, float radius);

        void OnPassengerBoarded(object passenger);
        void OnPassengerLeft(object passenger);
    }
}
