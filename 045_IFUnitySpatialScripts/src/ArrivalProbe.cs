using System.Collections.Generic;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// One hit of a short downward sweep, reduced to what ground selection needs.
    ///
    /// Reduced rather than carrying the Unity RaycastHit, so the selection policy
    /// is a pure function of candidates.
    ///
    /// Index ties the candidate back to its RaycastHit for the caller; it is not
    /// part of the policy.
    /// </summary>
    public readonly struct GroundCandidate
    {
        /// <summary>
        /// Index -1 marks a candidate not tied to any RaycastHit.
        /// </summary>
        public GroundCandidate(float distance, bool isSelf)
            : this(distance, isSelf, -1)
        {
        }

        public GroundCandidate(float distance, bool isSelf, int index)
        {
            Distance = distance;
            IsSelf = isSelf;
            Index = index;
        }

        public int Index { get; }

        public float Distance { get; }

        public bool IsSelf { get; }
    }

    /// <summary>
    /// The ground probe behind arrival.
    ///
    /// It takes and returns plain values, so it can be replaced by whatever
    /// raycast or navmesh a scene actually has.
    /// </summary>
    public class ArrivalProbe
    {
        /// <summary>
        /// A small epsilon kept below the headroom, because headroom equal to
        /// the capsule reach is still overlap.
        /// </summary>
        public const float HeadroomEpsilon = 0.02f;

        /// <summary>
        /// Picks the ground point: the NEAREST hit with a positive distance that
        /// is not the avatar's own capsule, or nothing.
        ///
        /// Returning false is a verdict: there is nothing under the destination.
        /// </summary>
        public bool TrySelectGround(
            IReadOnlyList<GroundCandidate> candidates,
            out GroundCandidate selected)
        {
            selected = default;
            if (candidates == null)
            {
                return false;
            }

            bool found = false;
            float best = float.MaxValue;
            int count = candidates.Count;
            for (int i = 0; i < count; i++)
            {
                GroundCandidate candidate = candidates[i];
                // A strict less-than keeps the first of several equal distances; a zero or
                // negative distance is skipped, which covers a sweep that starts already
                // overlapping.
                if (candidate.IsSelf || candidate.Distance <= 0f || candidate.Distance >= best)
                {
                    continue;
                }

                best = candidate.Distance;
                selected = candidate;
                found = true;
            }

            // False on null, on an empty list, or when every hit is the avatar or has no positive
            // distance.
            return found;
        }

        /// <summary>
        /// The ground height from the sweep that found it.
        ///
        /// A SphereCast reports distance to the CENTRE of the sphere at contact,
        /// so contact height is the origin height less distance less radius.
        /// For a point Raycast the radius is 0.
        /// </summary>
        public float GroundHeight(float probeOriginY, float groundDistance, float sphereRadius)
        {
            // For example origin 5.0, distance 3.5 and radius 0.3 gives ground at 1.2.
            return probeOriginY - groundDistance - sphereRadius;
        }

        /// <summary>
        /// Where the avatar's root goes: the destination X and Z, with its feet at
        /// ground level plus a margin and the skin width.
        /// </summary>
        public Vector3 Place(Vector3 requested, float groundY, float margin, float skinWidth)
        {
            // X and Z are kept exactly as requested; only Y is replaced.
            return new Vector3(
                requested.x,
                groundY + margin + skinWidth,
                requested.z);
        }

        /// <summary>
        /// Clamps a desired margin so the capsule top stays below the ceiling.
        ///
        /// Infinite or unknown headroom leaves the margin as it is; no room at
        /// all gives a margin of 0.
        /// </summary>
        public float ClampMarginToHeadroom(float margin, float headroom, float capsuleTopOffset, float skinWidth)
        {
            if (float.IsPositiveInfinity(headroom) || float.IsNaN(headroom))
            {
                return margin;
            }

            // For example headroom 2.5, top offset 2.0, skin 0.08 and epsilon 0.02 give a cap of
            // 0.40; a cap of zero or less yields margin 0.
            float cap = headroom - capsuleTopOffset - skinWidth - HeadroomEpsilon;
            return cap > 0f
                ? Mathf.Min(margin, cap)
                : 0f;
        }
    }
}
