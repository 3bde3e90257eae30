namespace IF.Unity.Companion.Scripts
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Dev/demo stand-in for the telemetry-backed POI source. Returns whatever POIs the caller hands
    /// it, so the planner can be exercised with synthetic data — in the editor or under test.
    ///
    /// POI catalog: SP-059.
    /// </summary>
    public sealed class StubPointOfInterestProvider : IPointOfInterestProvider
    {
        /// <summary>
        /// The order given to Set is returned as-is and is not re-sorted by score.
        /// </summary>
        private readonly List<PointOfInterest> _pois = new List<PointOfInterest>();

        /// <summary>Replace the stub's POIs with the given set. Null clears.</summary>
        public void Set(System.Collections.Generic.IEnumerable<PointOfInterest>? pois)
        {
            _pois.Clear();
            if (pois != null)
            {
                _pois.AddRange(pois);
            }
        }

        /// <inheritdoc/>
        public IReadOnlyList<PointOfInterest> GetRankedPois()
        {
            // This returns the live internal list, so a later Set changes what an earlier caller
            // holds.
            return _pois;
        }

        /// <summary>
        /// The stub has no live scene positions, so it never resolves a live position. The static POI
        /// stands as seeded.
        /// </summary>
        public bool TryGetLivePosition(string facilityId, out Vector3 worldPosition, out Vector3 lookTarget)
        {
            worldPosition = default;
            lookTarget = default;
            // Always false, so the planner keeps each target's seeded position.
            return false;
        }
    }
}
