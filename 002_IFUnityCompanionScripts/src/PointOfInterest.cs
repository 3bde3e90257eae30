namespace IF.Unity.Companion.Scripts
{
    using UnityEngine;

    /// <summary>
    /// A single point of interest the autopilot can walk Companion to. Pure data: no Unity scene
    /// requirements — just a position, a score it is ranked by, the facility id the POI is about,
    /// and why it stands out.
    ///
    /// POI catalog: SP-059.
    /// </summary>
    public readonly struct PointOfInterest
    {
        /// <summary>Create a point of interest whose look target equals its position.</summary>
        public PointOfInterest(Vector3 worldPosition, float score, string? facilityId, PoiReason reason)
            : this(worldPosition, worldPosition, score, facilityId, reason)
        {
        }

        /// <summary>
        /// Create a point of interest whose facing target is distinct from its position. The
        /// position is the movement target and the look target is where Companion directs her head;
        /// equal is fine.
        /// </summary>
        public PointOfInterest(Vector3 worldPosition, Vector3 lookTarget, float score, string? facilityId, PoiReason reason)
        {
            WorldPosition = worldPosition;
            LookTarget = lookTarget;
            Score = score;
            // A null or empty id makes the planner skip live-position refresh and the back-to-back
            // repeat check.
            FacilityId = facilityId;
            Reason = reason;
        }

        /// <summary>World-space position to walk to.</summary>
        public Vector3 WorldPosition { get; }

        /// <summary>World-space point Companion should face.</summary>
        public Vector3 LookTarget { get; }

        /// <summary>Higher score = more interesting; POIs are ranked by it.</summary>
        public float Score { get; }

        /// <summary>Facility id the POI is about, preserved through to the planner.</summary>
        public string? FacilityId { get; }

        /// <summary>Why this POI stands out.</summary>
        public PoiReason Reason { get; }
    }
}
