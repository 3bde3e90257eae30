/*
 * Two string-returning calls an arrival anchor exposes: placing a hold, and describing it.
 */
using UnityEngine;
using Microsoft.Extensions.Logging;
using IF.Unity.Spatial.Scripts.Map;

namespace IF.Unity.Spatial.Scripts
{
    public interface IArrivalAnchor
    {
        string HoldForArrival();
        string DescribeHoldState();
    }
}
