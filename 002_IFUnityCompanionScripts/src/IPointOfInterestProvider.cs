namespace IF.Unity.Companion.Scripts
{
    using System.Collections.Generic;

    /// <summary>
    /// Source of the points of interest the autopilot pursues, already ranked highest score first. The
    /// production implementation is a telemetry-backed provider; a <see cref="StubPointOfInterestProvider"/>
    /// backs the editor demo.
    ///
    /// POI catalog: SP-059.
    /// </summary>
    public interface IPointOfInterestProvider
    {
        /// <summary>POIs to consider, highest score first. Empty when there is nothing to look for.</summary>
        IReadOnlyList<PointOfInterest> GetRankedPois();

        /// <summary>
        /// Resolve the LIVE position and facing target for a facility by its id. The scored POI carries a
        /// snapshot position, but the facility may drift, so a caller that keeps pursuing a target
        /// re-reads it by id each frame through this instead of trusting the snapshot. Returns false when
        /// the id is unknown to the provider, in which case the caller holds its last known target.
        /// </summary>
        bool TryGetLivePosition(string facilityId, out UnityEngine.Vector3 worldPosition, out UnityEngine.Vector3 lookTarget);
    }
}
