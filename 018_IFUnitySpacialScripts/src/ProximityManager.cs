using System.Collections.Generic;
using System.Linq;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Spacial.Scripts
{
    /// <summary>
    /// Each frame finds markers within ScanRadius, applies each one once when it arrives, and
    /// reverts the ones that have left.
    /// </summary>
    public class ProximityManager : StrictMonoBehaviour
    {
        /// <summary>
        /// World units; the inspector limits it to 5 through 30.
        /// </summary>
        [Range(5f, 30f)]
        public float ScanRadius = 15;
        public LayerMask DetectionLayer = ~0; // default to Everything

        [Header("Debugging")]
        public bool DrawGizmoSphereAroundSelf = true;
        public bool DrawGizmoSphereAroundHits = true;
        public Color GizmoSphereColor = Color.green;

        /// <summary>
        /// Markers applied and not yet reverted; only markers missing from this set get
        /// ApplyProximity, and only members get RevertProximity.
        /// </summary>
        private readonly HashSet<ProximityBasedBehaviorChangeMarker> _appliedMarkers
            = new HashSet<ProximityBasedBehaviorChangeMarker>();

        // persistent set of currently found colliders used for gizmos
        private readonly List<Collider> _currentHits = new List<Collider>();

        protected override void OnDrawGizmos()
        {
            Gizmos.color = GizmoSphereColor;
            if (DrawGizmoSphereAroundSelf)
                Gizmos.DrawWireSphere(gameObject.transform.position, ScanRadius);

            // draw a wire sphere around every currently detected collider (persistent)
            if (DrawGizmoSphereAroundHits && _currentHits != null && _currentHits.Count > 0)
            {
                // Hit markers are drawn at full opacity whatever the alpha of GizmoSphereColor.
                Gizmos.color = new Color(r: GizmoSphereColor.r,
                    g: GizmoSphereColor.g,
                    b: GizmoSphereColor.b,
                    a: 1.0f);
                foreach (Collider c in _currentHits)
                {
                    // defensively guard against destroyed objects
                    if (c == null)
                        continue;

                    Vector3 pos;
                    try
                    {
                        pos = c.transform != null ? c.transform.position : c.bounds.center;
                    }
                    catch
                    {
                        pos = c.bounds.center;
                    }

                    Gizmos.DrawWireSphere(pos, 0.25f); // small visual marker for each detected object
                }
            }
        }

        protected override void Update()
        {
            base.Update();

            // find all colliders within the sphere on the specified layer(s)
            Collider[] hits = Physics.OverlapSphere(gameObject.transform.position, ScanRadius, DetectionLayer);

            // clear the persistent draw list at start of the frame scan
            if (DrawGizmoSphereAroundHits) _currentHits.Clear();

            // A set, so a marker reached through several colliders counts once per frame.
            HashSet<ProximityBasedBehaviorChangeMarker> detected = new HashSet<ProximityBasedBehaviorChangeMarker>();

            if (hits != null && hits.Length > 0)
                foreach (Collider hit in hits)
                {
                    if (hit == null)
                        continue;

                    ProximityBasedBehaviorChangeMarker marker = hit.GetComponent<ProximityBasedBehaviorChangeMarker>();
                    if (marker == null)
                        continue;

                    // add to persistent hits list
                    if (DrawGizmoSphereAroundHits) _currentHits.Add(hit);

                    detected.Add(marker);

                    if (!_appliedMarkers.Contains(marker))
                    {
                        marker.ApplyProximity();
                        _appliedMarkers.Add(marker);
                    }
                }

            // revert markers that are no longer detected
            List<ProximityBasedBehaviorChangeMarker> toRevert =
                _appliedMarkers.Where(m => !detected.Contains(m)).ToList();
            // toRevert is a separate list because removing from _appliedMarkers while enumerating
            // it would throw.
            foreach (ProximityBasedBehaviorChangeMarker m in toRevert)
            {
                try
                {
                    m.RevertProximity();
                }
                catch
                {
                    /* ignore */
                }

                // Removed even if its revert threw, so a failing marker is not retried every
                // frame.
                _appliedMarkers.Remove(m);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // revert any applied markers when this manager is disabled
            foreach (ProximityBasedBehaviorChangeMarker m in _appliedMarkers.ToList())
                try
                {
                    m.RevertProximity();
                }
                catch
                {
                    /* ignore */
                }

            // After this no marker stays applied; markers still in range are applied again on the
            // first Update after re-enabling.
            _appliedMarkers.Clear();
            // clear gizmo hits when disabled
            if (DrawGizmoSphereAroundHits) _currentHits.Clear();
        }
    }
}
