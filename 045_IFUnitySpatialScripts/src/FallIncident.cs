/*
 * Plain data record of one fall: which transient, whether a teleport interrupted it, time
 * airborne, last ground height, current position, and what supported and parented it.
 */
using UnityEngine;
using Microsoft.Extensions.Logging;
using IF.Unity.Spatial.Scripts.Map;

namespace IF.Unity.Spatial.Scripts
{
    public struct FallIncident
    {
        public string Transient;
        public bool InterruptedByTeleport;
        public float AirborneSeconds;
        public float LastGroundY;
        public UnityEngine.Vector3 NowAt;
        public bool SupportTracked;
        public bool SupportAlive;
        public string SupportName;
        public string SupportRoot;
        public UnityEngine.Vector3 SupportDrift;
        public string SupportHoldState;
        public float SecondsSinceArrival;
        public string LastArrivalAnchor;
        public string ParentName;
        public int ParentId;
        public bool ParentIsArrivalAnchor;
        /// <summary>
        /// Same name, id and anchor-flag trio as the Parent fields, kept as a second, separate
        /// reading.
        /// </summary>
        public string ParentAtGroundName;
        public int ParentAtGroundId;
        public bool ParentAtGroundIsArrivalAnchor;
        public bool AnchorTracked;
        public UnityEngine.Vector3 AnchorDrift;
    }
}
