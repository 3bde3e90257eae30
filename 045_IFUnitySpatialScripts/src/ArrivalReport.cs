using UnityEngine;
using Microsoft.Extensions.Logging;
using IF.Unity.Spatial.Scripts.Map;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// What the arrival measured, kept separate from the log line so the data can be followed up on later.
    /// </summary>
    public struct ArrivalReport
    {
        public string Transient;
        public UnityEngine.Vector3 Requested;     // where the drop thought it was
        public UnityEngine.Vector3 Placed;        // where the pivot actually settled

        /// <summary>
        /// AnchorStatus carries the explanation when AnchorFound is false.
        /// </summary>
        public bool AnchorFound;
        public string AnchorName;
        public string AnchorStatus;               // *why* there was no anchor, when there wasn't one

        public bool ProbeRan;                     // the axis raycast and the footprint sweep both ran this time
        public bool GroundFound;
        public float GroundY;
        /// <summary>
        /// This count includes the object's own colliders, so it can be larger than UsableHits even
        /// with no ground.
        /// </summary>
        public int SweepHits;                    // colliders inside the footprint, ours and everything else
        public int UsableHits;                  // how many of those a landing would actually use
        public float RequestedMargin;
        /// <summary>
        /// This can differ from RequestedMargin, and the ray was cast from this value.
        /// </summary>
        public float AppliedMargin;              // what the ray actually cast from
        public float Headroom;
        public int LayerMask;
        public bool AxisGroundFound;
        public float AxisGroundY;

        public string SupportName;              // identity of the ground contact, not the surface
        public string SupportRoot;
        public bool SupportIsAnchor;

        public bool DepartureKnown;            // the library reported the platform it stepped off
        /// <summary>
        /// Departed and DepartedLastGroundY hold data only when DepartureKnown is true.
        /// </summary>
        public UnityEngine.Vector3 Departed;   // where the object was standing when that happened
        public float DepartedLastGroundY;      // the ground it counts as having left
    }
}
