/*
 * Finds marker components near this object at a set interval and switches their behaviour as they
 * come in or out of range. Each scan gathers colliders in a sphere and maps each one to a marker
 * through a per-collider cache. The scan set reports which markers are new, and those get
 * ApplyProximity. Markers that were applied but not found in this scan get RevertProximity.
 * Disabling the component reverts every marker still applied.
 */
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using Unity.Profiling;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    public class ProximityManager : StrictMonoBehaviour, IUpdateBehaviour, IDrawGizmosBehaviour
    {
        /// <summary>
        /// The range only limits the Inspector slider, and code can still set any value.
        /// </summary>
        [Range(5, 30)]
        public float ScanRadius = 15f;
        /// <summary>
        /// -1 sets every bit, so by default colliders on all layers are detected.
        /// </summary>
        public LayerMask DetectionLayer = -1;

        /// <summary>
        /// Seconds between scans. 0 scans every frame, as before. Proximity only switches label sets, so
        /// 0.1-0.2 s is hard to notice while walking.
        /// </summary>
        [Tooltip("Seconds between scans. 0 scans every frame, as before. Proximity only switches label sets, so 0.1-0.2 s is hard to notice while walking.")]
        [Min(0f)]
        public float ScanInterval;

        [Header("Debugging")]
        public bool DrawGizmoSphereAroundSelf = true;
        public bool DrawGizmoSphereAroundHits = true;
        public Color GizmoSphereColor = Color.green;

        /// <summary>
        /// Keeps track of which markers are applied across scans, so each marker is applied once
        /// per visit rather than once per frame.
        /// </summary>
        private readonly ProximityScanSet<ProximityBasedBehaviorChangeMarker> _scanSet =
            new ProximityScanSet<ProximityBasedBehaviorChangeMarker>();
        /// <summary>
        /// A reused buffer for markers to revert, filled by the scan set and emptied by RevertAll,
        /// so no list is allocated per scan.
        /// </summary>
        private readonly List<ProximityBasedBehaviorChangeMarker> _markersToRevert =
            new List<ProximityBasedBehaviorChangeMarker>();
        private readonly Dictionary<int, ProximityBasedBehaviorChangeMarker> _markerByColliderId =
            new Dictionary<int, ProximityBasedBehaviorChangeMarker>();
        /// <summary>
        /// Only filled when hit gizmos are enabled, and only with colliders that carry a marker.
        /// </summary>
        private readonly List<Collider> _currentHits = new List<Collider>();

        private Collider[] _hitBuffer = new Collider[InitialHitBufferSize];
        private float _nextScanTime;

        // Doubles up to this many colliders when a scan fills the buffer, so hits are not silently dropped below that limit.
        private const int InitialHitBufferSize = 64;
        /// <summary>
        /// Starting from 64, the buffer doubles six times at most (128, 256 and so on up to 4096)
        /// before it stops growing.
        /// </summary>
        private const int MaxHitBufferSize = 4096;

        // Past the limit the cache resets instead of growing without bound.
        private const int MaxCachedColliders = 4096;

        private static class Markers
        {
            public static readonly ProfilerMarker Scan = new ProfilerMarker("ProximityManager.Scan");
        }

        public void OnDrawGizmos()
        {
            Gizmos.color = GizmoSphereColor;

            if (DrawGizmoSphereAroundSelf)
            {
                Gizmos.DrawWireSphere(gameObject.transform.position, ScanRadius);
            }

            if (DrawGizmoSphereAroundHits && _currentHits != null && _currentHits.Count > 0)
            {
                // Hit spheres use the configured colour at full opacity, whatever alpha the self
                // sphere uses.
                Gizmos.color = new Color(GizmoSphereColor.r, GizmoSphereColor.g, GizmoSphereColor.b, 1);

                foreach (var hit in _currentHits)
                {
                    if (hit == null) continue;

                    Vector3 position;
                    try
                    {
                        // Any exception while reading the transform falls back to the bounds
                        // centre, so a bad hit cannot stop the other gizmos from drawing.
                        position = hit.transform != null ? hit.transform.position : hit.bounds.center;
                    }
                    catch 
                    {
                        position = hit.bounds.center;
                    }
                    Gizmos.DrawWireSphere(position, 0.25f);
                }
            }
        }

        public void Update()
        {
            if (ScanInterval > 0f)
            {
                var now = Time.time;

                if (now < _nextScanTime)
                {
                    return;
                }

                // The next time is measured from this frame rather than from the previous
                // deadline. With a 0.2 interval, a scan at 1.03 allows the next one at 1.23.
                _nextScanTime = now + ScanInterval;
            }

            using (Markers.Scan.Auto())
            {
                Scan();
            }
        }

        private void Scan()
        {
            int hitCount = OverlapScanSphere();

            if (DrawGizmoSphereAroundHits)
            {
                _currentHits.Clear();
            }

            // BeginScan must come before any Detect and EndScan after all of them, because EndScan
            // treats anything not detected since BeginScan as departed.
            _scanSet.BeginScan();

            for (int i = 0; i < hitCount; i++)
            {
                var hit = _hitBuffer[i];

                // drop references as we go so the buffer does not pin colliders between scans
                _hitBuffer[i] = null;

                if (hit == null)
                {
                    continue;
                }

                var marker = GetMarker(hit);
                if (marker == null)
                {
                    continue;
                }

                if (DrawGizmoSphereAroundHits)
                {
                    _currentHits.Add(hit);
                }

                // Detect is true only when a marker enters. A marker hit by several colliders, or
                // seen again in later scans, is applied once.
                if (_scanSet.Detect(marker))
                {
                    marker.ApplyProximity();
                    _scanSet.MarkApplied(marker);
                }
            }

            // Markers applied earlier but missing from this scan are collected and reverted, and
            // the scan set forgets them so a return counts as a new enter.
            _scanSet.EndScan(_markersToRevert);
            RevertAll(_markersToRevert);
        }

        private int OverlapScanSphere()
        {
            var origin = transform.position;

            while (true)
            {
                int count = Physics.OverlapSphereNonAlloc(origin, ScanRadius, _hitBuffer, DetectionLayer);

                // A full buffer may mean some hits were cut off, so the sphere is queried again
                // with twice the room. For example, 64 hits in a 64 buffer retries at 128, while
                // 70 hits in 128 returns 70. At the cap, the count is returned as it is.
                if (count < _hitBuffer.Length || _hitBuffer.Length >= MaxHitBufferSize)
                {
                    return count;
                }

                _hitBuffer = new Collider[Mathf.Min(_hitBuffer.Length * 2, MaxHitBufferSize)];
            }
        }

        // Caches the marker lookup by collider instance id, with a null entry for the common case of a
        // collider without the component, so a repeated hit is a single lookup.
        private ProximityBasedBehaviorChangeMarker GetMarker(Collider hit)
        {
            // Instance ids key the cache, so the dictionary does not hold colliders by reference.
            int id = hit.GetInstanceID();

            if (_markerByColliderId.TryGetValue(id, out var cached))
            {
                // A real null entry records a collider known to have no marker.
                if (ReferenceEquals(cached, null))
                {
                    return null;
                }

                // destroyed markers are not always null references in Unity
                if (cached != null)
                {
                    return cached;
                }
            }
            else if (_markerByColliderId.Count >= MaxCachedColliders)
            {
                // The cache is only cleared when a new id arrives and it is already at the limit.
                // Ids that are already cached never trigger a clear.
                _markerByColliderId.Clear();
            }

            // Reached on a cache miss or when the cached marker has been destroyed, so the entry
            // is refreshed from the collider.
            var marker = hit.GetComponent<ProximityBasedBehaviorChangeMarker>();
            // Turns a Unity object that compares equal to null into a real null reference, so the
            // ReferenceEquals check above recognises the "no marker" case next time.
            marker = marker != null ? marker : null;
            _markerByColliderId[id] = marker;

            return marker;
        }

        /// <summary>
        /// Errors are swallowed per marker, so one failing revert does not block the rest. The list
        /// is always emptied afterwards.
        /// </summary>
        private static void RevertAll(List<ProximityBasedBehaviorChangeMarker> markers)
        {
            foreach (var marker in markers)
            {
                try
                {
                    marker.RevertProximity();
                }
                catch
                {
                    // destroyed markers are not always null references in Unity
                }
            }

            markers.Clear();
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // Every marker still applied is reverted and both sets are cleared, so a later enable
            // starts with nothing applied.
            _scanSet.ReleaseAll(_markersToRevert);
            RevertAll(_markersToRevert);

            // Zero lets the first Update after re-enabling scan right away.
            _nextScanTime = 0f;

            if (DrawGizmoSphereAroundHits)
            {
                _currentHits.Clear();
            }
        }
    }
}
