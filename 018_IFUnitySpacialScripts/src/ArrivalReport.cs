/*
 * Plain data record for one arrival: the requested and placed positions, anchor lookup details,
 * ground probe and sweep hit counts, the requested versus applied margin, headroom and layer mask.
 */
using UnityEngine;

namespace IF.Unity.Spacial.Scripts
{
    public struct ArrivalReport
    {
        public string Transient;
        public Vector3 Requested;
        public Vector3 Placed;
        public bool AnchorFound;
        public string AnchorName;
        public string AnchorStatus;
        public bool ProbeRan;
        public bool GroundFound;
        public float GroundY;
        public int SweepHits;
        public int UsableHits;
        public float RequestedMargin;
        public float AppliedMargin;
        public float Headroom;
        public int LayerMask;
        public bool AxisGroundFound;
        public float AxisGroundY;
    }
}
