using UnityEngine;
using Microsoft.Extensions.Logging;
using IF.Unity.Spatial.Scripts.Map;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// One per-frame sample of where the landing object stood.
    /// </summary>
    public struct ArrivalFrame
    {
        /// <summary>
        /// Fields with no comment are filled by code that writes these samples, and their meaning
        /// follows from it.
        /// </summary>
        public float T;                // seconds since arrival
        public float Y;                // actual world height
        public bool Grounded;

        public string ParentName;      // nearest parent (rigidbody/collider holder) above the point, or null
        /// <summary>
        /// This is a per-frame difference, not a total since arrival.
        /// </summary>
        public UnityEngine.Vector3 CarrierMoved;  // how far that holder itself moved since the previous frame
        public bool ParentChanged;         // the nearest holder was not the one we sampled last frame
        /// <summary>
        /// Comparing ids catches a swapped holder that has the same name.
        /// </summary>
        public int ParentId;              // identity of that holder, so a *different* holder with a similar name is still caught
        public bool ParentIsArrivalAnchor;   // the holder is the very object we locked onto
        public string SupportName;       // identity of the ground contact, not the surface
        public float SupportY;
        public float SupportDistance;   // how far below the lock point that contact is
        public bool SupportIsAnchor;   // the contact itself is a registered arrival anchor
        public float AnchorY;
    }

    /// <summary>
    /// What the lock-on recorded once it finished.
    /// </summary>
    public struct ArrivalOutcome
    {
        /// <summary>
        /// A record of a finished lock-on, for diagnostics. Vectors are world space.
        /// </summary>
        public string Transient;
        public bool Landed;
        public float Seconds;
        public UnityEngine.Vector3 ArrivedAt;
        public UnityEngine.Vector3 EndedAt;
        public float LowestY;
        public float AirborneSeconds;
        public int GroundLosses;
        public float LongestGrounded;
        public bool AnchorTracked;         // the anchor's own frame was read during the lock-on
        public string AnchorName;
        /// <summary>
        /// Meaningful only when AnchorTracked is true.
        /// </summary>
        public UnityEngine.Vector3 AnchorDrift;   // change to the anchor's own frame since arrival
        public bool AnchorAlive;
        public bool DepartureCarrierTracked;
        public string DepartureCarrierName;
        public int DepartureCarrierId;
        public bool DepartureCarrierIsArrivalAnchor;
        public float DepartureCarrierMaxStepY;
        public int DepartureCarrierFrames;
        public float DepartureCarrierPlatformStepY;
    }
}
