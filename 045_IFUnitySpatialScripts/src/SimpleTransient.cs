using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// A teleportable object. The arrival probes the ground under the destination and places the object
    /// ArrivalDropMargin above it (clamped to the headroom), so it drops onto it; with no margin, or no ground
    /// within ArrivalGroundSearchDistance, it arrives exactly where asked. An IArrivalAnchor above the exit (or
    /// entry) is asked to hold still for the landing.
    /// </summary>
    public class SimpleTransient : StrictMonoBehaviour, ITransient
    {
        /// <summary>The probe starts this far above the requested point, so ground level with it is still found.</summary>
        private const float ProbeLift = 0.5f;

        [Tooltip("Whether map providers apply their distance threshold before moving this object.")]
        public bool UseThreshold = true;

        private readonly ArrivalProbe _probe = new ArrivalProbe();
        private readonly RaycastHit[] _hits = new RaycastHit[16];
        private CharacterController _controller;

        bool ITransient.UseThreshold => this.UseThreshold;

        public Vector3 Position => this.transform.position;

        /// <summary>The anchor locked onto by the last arrival; null when there was none or it is gone.</summary>
        protected Transform ArrivalAnchorTransform { get; private set; }

        protected virtual float ArrivalDropMargin => 0f;

        protected virtual float ArrivalGroundSearchDistance => 0f;

        /// <summary>The last ground height known before the teleport, NaN when unknown.</summary>
        protected virtual float LastGroundYForReport => float.NaN;

        protected virtual int ArrivalProbeLayerMask => Physics.DefaultRaycastLayers;

        protected override void Start()
        {
            base.Start();
            this._controller = this.GetComponent<CharacterController>();
        }

        public virtual void Teleport(Vector3 position, Quaternion rotation, Transform entry, Transform exit)
        {
            var report = new ArrivalReport
            {
                Transient = this.name,
                Requested = position,
                DepartureKnown = true,
                Departed = this.transform.position,
                DepartedLastGroundY = this.LastGroundYForReport,
                LayerMask = this.ArrivalProbeLayerMask,
            };

            var destination = exit != null ? exit : entry;
            var anchor = destination != null ? destination.GetComponentInParent<IArrivalAnchor>() : null;
            this.ArrivalAnchorTransform = (anchor as Component)?.transform;
            report.AnchorFound = anchor != null;
            report.AnchorName = report.AnchorFound ? this.ArrivalAnchorTransform.name : null;
            report.AnchorStatus = anchor != null
                ? anchor.HoldForArrival()
                : destination == null ? "no destination transform" : $"no IArrivalAnchor above {destination.name}";

            var placed = position;
            var margin = this.ArrivalDropMargin;
            if (margin > 0f)
            {
                placed = this.Probe(position, margin, ref report);
            }

            this.transform.SetPositionAndRotation(placed, rotation);
            report.Placed = placed;
            if (ArrivalLog.Enabled)
            {
                this.EmitArrivalLine(ArrivalLog.Format(report), forceMetric: report.ProbeRan && !report.GroundFound);
            }
        }

        /// <summary>Sweeps down from the centre and the four footprint edges; the nearest usable hit is the ground.</summary>
        private Vector3 Probe(Vector3 requested, float margin, ref ArrivalReport report)
        {
            report.ProbeRan = true;
            report.RequestedMargin = margin;
            var radius = this._controller != null ? this._controller.radius : 0f;
            var skin = this._controller != null ? this._controller.skinWidth : 0f;
            var top = this._controller != null ? this._controller.center.y + this._controller.height * 0.5f : 0f;
            var reach = ProbeLift + this.ArrivalGroundSearchDistance;
            var offsets = new[] { Vector3.zero, Vector3.right * radius, Vector3.left * radius, Vector3.forward * radius, Vector3.back * radius };
            var candidates = new List<GroundCandidate>();
            var hits = new List<RaycastHit>();
            for (var o = 0; o < (radius > 0f ? offsets.Length : 1); o++)
            {
                var count = Physics.RaycastNonAlloc(requested + offsets[o] + Vector3.up * ProbeLift, Vector3.down, this._hits, reach, this.ArrivalProbeLayerMask, QueryTriggerInteraction.Ignore);
                for (var i = 0; i < count; i++)
                {
                    var own = this._hits[i].collider.transform.IsChildOf(this.transform);
                    if (o == 0 && !own && (!report.AxisGroundFound || this._hits[i].point.y > report.AxisGroundY))
                    {
                        report.AxisGroundFound = true;
                        report.AxisGroundY = this._hits[i].point.y;
                    }

                    candidates.Add(new GroundCandidate(this._hits[i].distance, own, hits.Count));
                    hits.Add(this._hits[i]);
                }
            }

            report.SweepHits = candidates.Count;
            report.UsableHits = candidates.FindAll(c => !c.IsSelf && c.Distance > 0f).Count;
            if (!this._probe.TrySelectGround(candidates, out var ground))
            {
                return requested;
            }

            var support = hits[ground.Index];
            report.GroundFound = true;
            report.GroundY = this._probe.GroundHeight(requested.y + ProbeLift, support.distance, 0f);
            report.SupportName = support.collider.name;
            report.SupportRoot = support.collider.transform.root.name;
            report.SupportIsAnchor = this.ArrivalAnchorTransform != null && support.collider.transform.IsChildOf(this.ArrivalAnchorTransform);
            var groundPoint = new Vector3(requested.x, report.GroundY, requested.z);
            report.Headroom = Physics.Raycast(groundPoint + Vector3.up * 0.01f, Vector3.up, out var ceiling, float.PositiveInfinity, this.ArrivalProbeLayerMask, QueryTriggerInteraction.Ignore)
                ? ceiling.distance + 0.01f
                : float.PositiveInfinity;
            report.AppliedMargin = this._probe.ClampMarginToHeadroom(margin, report.Headroom, top, skin);
            return this._probe.Place(requested, report.GroundY, report.AppliedMargin, skin);
        }

        /// <summary>Writes one diagnostics line to the log; incidents (forceMetric) go out as warnings.</summary>
        protected void EmitArrivalLine(string line, bool forceMetric)
        {
            if (forceMetric)
            {
                Debug.LogWarning(line);
            }
            else
            {
                Debug.Log(line);
            }
        }
    }
}
