using UnityEngine;
using Microsoft.Extensions.Logging;
using IF.Unity.Spatial.Scripts.Map;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// A diagnostic record of an object that moved while standing. Vectors are world space.
    /// </summary>
    public struct StandingIncident
    {
        public string Transient;
        public string Reason;               // what was running when this went in
        public float SecondsSinceSettled;   // since the last moment this was seen grounded
        public UnityEngine.Vector3 StoodAt;
        public UnityEngine.Vector3 NowAt;

        public bool AnchorTracked;
        public string AnchorName;
        /// <summary>
        /// Meaningful only when AnchorTracked is true.
        /// </summary>
        public UnityEngine.Vector3 AnchorDrift;
        public bool AnchorAlive;
        public string ParentName;
        public int ParentId;
        public bool ParentIsArrivalAnchor;
    }
}
