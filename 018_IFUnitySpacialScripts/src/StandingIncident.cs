/*
 * Record of one standing incident: reason, time since settling, where it stood versus where it is
 * now, and anchor drift.
 */
using UnityEngine;

namespace IF.Unity.Spacial.Scripts
{
    public struct StandingIncident
    {
        public string Transient;
        public string Reason;
        public float SecondsSinceSettled;
        public Vector3 StoodAt;
        public Vector3 NowAt;
        public bool AnchorTracked;
        public string AnchorName;
        public Vector3 AnchorDrift;
    }
}
