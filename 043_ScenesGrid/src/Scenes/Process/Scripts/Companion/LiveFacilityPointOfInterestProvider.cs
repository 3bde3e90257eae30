using System.Collections.Generic;
using IF.Unity.Companion.Scripts;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Companion
{
    /// <summary>
    /// Companion POI provider. Reads the live grid (ServiceDiagnosticsManagerControl +
    /// GenericFacilityControl) on each call and ranks POIs via FacilityPoiScorer, using the
    /// same scene data the operator's camera looks at.
    /// </summary>
    /// <remarks>
    /// When nothing ranks, the scorer's healthy tour is used instead. Exact-id fly-to resolves
    /// through TryGetLivePosition.
    ///
    /// The approach point is EntryTeleportTarget (a child transform at docking height) when wired;
    /// otherwise it falls back to the facility origin lifted by a configurable height. The
    /// WorldPosition returned here is the approach point and the LookTarget is the facility
    /// centre.
    /// </remarks>
    public class LiveFacilityPointOfInterestProvider : StrictMonoBehaviour, IPointOfInterestProvider
    {
        [Header("Scoring thresholds (SP-059 POI catalog)")]
        [Tooltip("Error rate (0..1) at/above which a non-failed facility is treated as degrading.")]
        [SerializeField] private float _errorRateThreshold = 0.05f;
        [Tooltip("p99 latency (ms) at/above which a facility is a slow outlier.")]
        [SerializeField] private float _p99ThresholdMs = 2000f;
        [Tooltip("Recency decay per second for failing facilities (half-life ~138s).")]
        [SerializeField] private float _recencyLambda = 0.005f;

        [Header("Approach point (Risk R3 — don't fly inside geometry)")]
        [Tooltip("Hover height above the facility origin, used only when the facility has no EntryTeleportTarget.")]
        [SerializeField] private float _fallbackApproachHeight = 1.5f;

        [Tooltip("Source of live facilities. Auto-resolved from the scene singleton if left empty.")]
        [SerializeField] private ServiceDiagnosticsManagerControl _diagnostics;

        // allocation-free per-tick scratch buffers
        private readonly List<FacilitySample> _sampleBuffer = new(64);
        private readonly List<PointOfInterest> _poiBuffer = new(64);
        private readonly Dictionary<string, Vector3> _centerByFacility = new(64);
        private FacilityPoiScorer _scorer;

        /// <summary>
        /// Built once on first use, so later Inspector edits to the three thresholds are not picked
        /// up by the cached scorer.
        /// </summary>
        private FacilityPoiScorer Scorer => _scorer ??= new FacilityPoiScorer(new FacilityPoiScorer.Settings
        {
            ErrorRateThreshold = _errorRateThreshold,
            P99ThresholdMs = _p99ThresholdMs,
            RecencyLambda = _recencyLambda,
        });

        /// <inheritdoc />
        public IReadOnlyList<PointOfInterest> GetRankedPois()
        {
            var diag = ResolveDiagnostics();
            if (diag == null)
            {
                return System.Array.Empty<PointOfInterest>();
            }

            // Both buffers are reused every call, so the list returned last time is overwritten;
            // callers must not hold it across calls.
            _sampleBuffer.Clear();
            _centerByFacility.Clear();

            // Skips destroyed entries and objects without a facility component rather than failing
            // the whole ranking.
            foreach (var go in diag.FacilitiesSnapshot())
            {
                if (go == null)
                {
                    continue;
                }

                var fc = go.GetComponent<GenericFacilityControl>();
                if (fc == null)
                {
                    continue;
                }

                // Statistics window passed as 60; error rate, p99 and throughput below all come
                // from this one snapshot.
                var snap = fc.Statistics.GetSnapshot(60);
                string key = diag.GetFacilityKey(go);
                // Keyed by facility key, so two objects with the same key keep only the last
                // position seen.
                _centerByFacility[key] = go.transform.position;

                _sampleBuffer.Add(new FacilitySample(
                    facilityId: key,
                    worldPosition: ApproachPoint(go, fc),
                    isError: fc.IsInErrorState,
                    errorRate: (float)snap.ErrorRate,
                    p99Ms: (float)snap.P99,
                    spansPerSecond: (float)snap.SpansPerSecond,
                    secondsSinceError: fc.SecondsSinceLastError,
                    isInstrumented: fc.IsInstrumented));
            }

            IReadOnlyList<PointOfInterest> ranked = Scorer.Rank(_sampleBuffer);
            // An empty ranking means nothing is unhealthy; the healthy tour keeps the companion
            // moving instead of idling.
            if (ranked.Count == 0)
            {
                ranked = Scorer.RankHealthyTour(_sampleBuffer);
            }

            // attach the facility centre as LookTarget for every returned POI
            _poiBuffer.Clear();
            for (int i = 0; i < ranked.Count; i++)
            {
                var p = ranked[i];
                // POIs without an id or with an unknown id pass through unchanged, keeping
                // whatever LookTarget the scorer set.
                if (p.FacilityId != null && _centerByFacility.TryGetValue(p.FacilityId, out var center))
                {
                    _poiBuffer.Add(new PointOfInterest(p.WorldPosition, center, p.Score, p.FacilityId, p.Reason));
                }
                else
                {
                    _poiBuffer.Add(p);
                }
            }

            // Returns the shared scratch list, not a copy.
            return _poiBuffer;
        }

        /// <inheritdoc />
        public bool TryGetLivePosition(string facilityId, out Vector3 worldPosition, out Vector3 lookTarget)
        {
            // Outputs are zeroed first so every false return leaves defined values.
            worldPosition = default;
            lookTarget = default;

            if (string.IsNullOrEmpty(facilityId))
            {
                return false;
            }

            // Looks the facility up live on each call, so a fly-to follows a facility that has
            // moved since ranking.
            var diag = ResolveDiagnostics();
            if (diag == null || !diag.TryGetFacility(facilityId, out var go) || go == null)
            {
                return false;
            }

            var fc = go.GetComponent<GenericFacilityControl>();
            if (fc == null)
            {
                return false;
            }

            worldPosition = ApproachPoint(go, fc);
            lookTarget = go.transform.position;
            return true;
        }

        private ServiceDiagnosticsManagerControl ResolveDiagnostics()
        {
            if (_diagnostics == null)
            {
                // Cached after the first successful lookup; while none exists the lookup repeats
                // on every call.
                _diagnostics = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false);
            }

            return _diagnostics;
        }

        /// <summary>
        /// Approach point = the facility's EntryTeleportTarget (docking height) when wired,
        /// else the facility origin lifted by the fallback hover height.
        /// </summary>
        private Vector3 ApproachPoint(GameObject go, GenericFacilityControl fc)
        {
            if (fc.EntryTeleportTarget != null)
            {
                return fc.EntryTeleportTarget.position;
            }

            // Example: origin (4, 0, 2) with height 1.5 gives (4, 1.5, 2).
            return go.transform.position + Vector3.up * _fallbackApproachHeight;
        }
    }
}
