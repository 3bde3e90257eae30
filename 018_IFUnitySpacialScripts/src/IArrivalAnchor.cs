/*
 * Declares one member, HoldForArrival, which returns a string.
 */
using UnityEngine;

namespace IF.Unity.Spacial.Scripts
{
    public interface IArrivalAnchor
    {
        string HoldForArrival();
    }
}
