/*
 * Declares the outcome record of one arrival (landing, timing, lowest height, airborne time,
 * ground losses, anchor drift) and the ITransient contract for objects that can be teleported and
 * expose a position.
 */
using UnityEngine;

namespace IF.Unity.Spacial.Scripts
{
    public struct ArrivalOutcome
    {
        public string Transient;
        public bool Landed;
        public float Seconds;
        public Vector3 ArrivedAt;
        public Vector3 EndedAt;
        public float LowestY;
        public float AirborneSeconds;
        public int GroundLosses;
        public float LongestGrounded;
        public bool AnchorTracked;
        public string AnchorName;
        public Vector3 AnchorDrift;
    }

    public interface ITransient
    {
        void Teleport(Vector3 position, Quaternion rotation, Transform entry, Transform exit);
        bool UseThreshold { get; }
        Vector3 Position { get; }
    }
}
