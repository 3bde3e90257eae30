using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// One change of "which carrier is carrying this passenger": from where,
    /// to where, why and when.
    /// </summary>
    public readonly struct CarriageChange
    {
        /// <summary>
        /// From and To may be null, meaning not carried.
        /// </summary>
        public CarriageChange(ICarrier from, ICarrier to, CarriageReason reason, float at)
        {
            From = from;
            To = to;
            Reason = reason;
            At = at;
        }

        public ICarrier From { get; }

        public ICarrier To { get; }

        public CarriageReason Reason { get; }

        public float At { get; }
    }
}
