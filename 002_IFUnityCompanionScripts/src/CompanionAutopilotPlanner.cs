namespace IF.Unity.Companion.Scripts
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// The autopilot brain, extracted from <see cref="CompanionAutopilotControl"/> so it runs without
    /// a scene graph and without Unity's mock runtime. Pure logic: a small state machine that walks
    /// Companion through the provider's ranked points of interest, and when none qualifies holds her
    /// at her current position as a scenic fallback.
    /// </summary>
    /// <remarks>
    /// Flipping autopilot on and off must be painless: <see cref="Start"/> seizes the movement
    /// mechanic, <see cref="Stop"/> releases it. This planner only ever touches the position/facing
    /// seam, never animation.
    ///
    /// POI catalog: SP-059. This class consumes whatever <see cref="IPointOfInterestProvider"/> it is
    /// handed.
    /// </remarks>
    public sealed class CompanionAutopilotPlanner
    {
        private readonly ICompanionMover _mover;
        private readonly IPointOfInterestProvider _provider;
        private readonly CompanionAutopilotSettings _settings;

        /// <summary>What the planner is currently doing.</summary>
        public enum Phase
        {
            Idle,
            Traveling,
            Admiring,
        }

        private Phase _phase = Phase.Idle;
        private PointOfInterest _target;
        private bool _hasTarget;
        private float _travelStartedAt;
        private float _admireUntil;

        // The ordered POI list and the index of the next un-visited POI. Refilled only when it
        // runs out or when trouble interrupts a healthy tour. Reset on Start().
        private readonly List<PointOfInterest> _queue = new List<PointOfInterest>(64);
        private int _queueIndex;

        // Facility of the POI picked last, so NextFromQueue can skip an immediate repeat.
        private string _lastFacilityId;

        // Last logged (failing, admire) counts, so the ranking summary is logged only on change.
        private (int Failing, int Admire) _lastLogged = (-1, -1);

        /// <summary>
        /// Observability seam. The planner reports the refreshed ranking summary (queue size,
        /// failing vs admiring) here only when it CHANGES, so the editor console shows plan changes
        /// without a line per movement tick. Left null in tests; <see cref="CompanionAutopilotControl"/>
        /// wires it to Unity's <c>Debug.Log</c>.
        /// </summary>
        public Action<string> Log { get; set; }

        /// <summary>
        /// Create a planner bound to a mover seam and a POI source.
        /// </summary>
        public CompanionAutopilotPlanner(
            ICompanionMover mover,
            IPointOfInterestProvider provider,
            CompanionAutopilotSettings? settings = null)
        {
            // The mover is used without null checks. The provider is null-guarded at each use and
            // falls back to the Scenic hold.
            _mover = mover;
            _provider = provider;
            _settings = settings ?? CompanionAutopilotSettings.Default;
        }

        /// <summary>The planner's current phase.</summary>
        public Phase CurrentPhase => _phase;

        /// <summary>True once a target has been picked (until Stop).</summary>
        public bool HasTarget => _hasTarget;

        /// <summary>The current destination.</summary>
        public PointOfInterest Target => _target;

        /// <summary>
        /// Seize the movement mechanic and pick the first destination. Idempotent per session: calling
        /// Start again reseats the planner cleanly.
        /// </summary>
        public void Start(float now)
        {
            _mover.BeginExternalControl();
            _queue.Clear();
            _queueIndex = 0;
            _lastFacilityId = null;
            // Resetting this makes the first refill of a new session log its summary even if the
            // counts match the last session.
            _lastLogged = (-1, -1);
            SelectNext(now);
        }

        /// <summary>
        /// Release the movement mechanic so the onlooker resumes immediately.
        /// </summary>
        public void Stop()
        {
            _mover.EndExternalControl();
            _phase = Phase.Idle;
            _hasTarget = false;
            _queue.Clear();
            _queueIndex = 0;
            _lastFacilityId = null;
        }

        /// <summary>Advance one frame. Picks the next POI when the current one is reached or abandoned.</summary>
        public void Tick(float now)
        {
            // Admiring a healthy facility: hold still and keep facing it (its live position is
            // refreshed), then move on once the dwell has elapsed.
            if (_phase == Phase.Admiring)
            {
                RefreshTargetLivePosition();
                _mover.FaceToward(_target.LookTarget);
                if (now >= _admireUntil)
                {
                    SelectNext(now);
                }

                return;
            }

            // Idle covers a Tick before Start or after Stop. Either way, a target is picked and
            // travel begins.
            if (_phase != Phase.Traveling)
            {
                SelectNext(now);
                return;
            }

            // The facility may drift, so re-read its live position each tick.
            RefreshTargetLivePosition();

            // This is re-issued every tick because the target may have just moved.
            _mover.MoveTo(_target.WorldPosition);
            _mover.FaceToward(_target.LookTarget);

            // Arrival or a stuck-walk timeout both move straight on to the next POI in the
            // queue (chain travel).
            if (HasArrived())
            {
                // Healthy tour: dwell at a quiet building to admire it. On to the next afterwards.
                if (_target.Reason == PoiReason.Admire && _settings.AdmireDwellSeconds > 0f)
                {
                    // A zero or negative dwell skips the pause and chains straight to the next
                    // stop.
                    _phase = Phase.Admiring;
                    _admireUntil = now + _settings.AdmireDwellSeconds;
                    return;
                }

                SelectNext(now);
            }
            else if (HasTimedOut(now))
            {
                // The timer runs from SelectNext and is never extended, so a target that keeps
                // drifting is still abandoned after TravelTimeoutSeconds.
                SelectNext(now);
            }
        }

        /// <summary>
        /// Point the current target at the facility's live position, by id. A facility the provider
        /// does not resolve keeps its last known position.
        /// </summary>
        private void RefreshTargetLivePosition()
        {
            // A Scenic hold has no facility id, so it keeps the position captured when it was
            // picked.
            if (this._provider == null || string.IsNullOrEmpty(this._target.FacilityId))
            {
                return;
            }

            if (this._provider.TryGetLivePosition(
                    this._target.FacilityId,
                    out Vector3 worldPosition,
                    out Vector3 lookTarget))
            {
                // Only position and look target change. Score, id and reason stay as ranked.
                this._target = new PointOfInterest(worldPosition, lookTarget, this._target.Score, this._target.FacilityId, this._target.Reason);
            }
        }

        private void SelectNext(float now)
        {
            // The Scenic fallback also enters Traveling. It sits at the mover's position, so it
            // arrives at once and the next tick re-plans, querying the provider every frame until
            // something qualifies.
            _target = NextFromQueue();
            _hasTarget = true;
            _phase = Phase.Traveling;
            _travelStartedAt = now;
            _lastFacilityId = _target.FacilityId;
        }

        /// <summary>
        /// Next POI from the queue (chain travel). The queue is refilled from the provider when it
        /// runs out, or when a healthy tour is running but trouble has since appeared, so a real
        /// failure interrupts the tour. A facility never repeats back-to-back while an alternative
        /// exists; with nothing to visit Companion stays put.
        /// </summary>
        private PointOfInterest NextFromQueue()
        {
            // A healthy tour yields the moment trouble appears: refill so the failing POI is
            // first up rather than the tour finishing before Companion notices the outage.
            if (_queueIndex >= _queue.Count || (OnHealthyTour() && ProviderHasTrouble()))
            {
                // On a healthy tour ProviderHasTrouble is a second GetRankedPois call on every
                // selection.
                RefillQueue();
            }

            while (_queueIndex < _queue.Count)
            {
                // A skipped repeat is consumed, not retried later in this pass.
                PointOfInterest poi = _queue[_queueIndex++];
                if (!IsSameAsLast(poi.FacilityId))
                {
                    return poi;
                }
            }

            return new PointOfInterest(_mover.Position, 0f, null, PoiReason.Scenic);
        }

        private void RefillQueue()
        {
            _queue.Clear();
            _queueIndex = 0;
            IReadOnlyList<PointOfInterest>? ranked = _provider?.GetRankedPois();
            if (ranked == null)
            {
                return;
            }

            for (int i = 0; i < ranked.Count; i++)
            {
                _queue.Add(ranked[i]);
            }

            // Summarise the refreshed ranking, but only when it changes, so re-planning doesn't spam.
            if (this.Log != null)
            {
                int admire = 0;
                for (int k = 0; k < _queue.Count; k++)
                {
                    if (_queue[k].Reason == PoiReason.Admire)
                    {
                        admire++;
                    }
                }

                // Anything not Admire counts as failing here. For example, 5 POIs with 3 Admire
                // log as (2, 3).
                var summary = (failing: _queue.Count - admire, admire);
                if (summary != _lastLogged)
                {
                    _lastLogged = summary;
                    Log($"Autopilot: {_queue.Count} points of interest ({summary.failing} failing or degrading, {admire} healthy to admire)");
                }
            }
        }

        /// <summary>True when the queue is a healthy tour — every POI is an <see cref="PoiReason.Admire"/> stop.</summary>
        private bool OnHealthyTour()
        {
            // An empty queue is not a tour. It is already refilled by the exhausted-queue check.
            if (_queue.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < _queue.Count; i++)
            {
                if (_queue[i].Reason != PoiReason.Admire)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>True when the provider now reports any failing or anomalous POI.</summary>
        private bool ProviderHasTrouble()
        {
            IReadOnlyList<PointOfInterest>? ranked = _provider?.GetRankedPois();
            if (ranked == null)
            {
                return false;
            }

            for (int i = 0; i < ranked.Count; i++)
            {
                PoiReason reason = ranked[i].Reason;
                if (reason == PoiReason.Failing || reason == PoiReason.Anomalous)
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasArrived()
        {
            // This is full 3D distance, so a height difference between mover and target counts
            // toward arrival.
            return Vector3.Distance(_mover.Position, _target.WorldPosition) <= _settings.ArrivalDistance;
        }

        private bool HasTimedOut(float now)
        {
            // Uses >=, so a zero timeout abandons the target on the first travelling tick that has
            // not arrived.
            return now - _travelStartedAt >= _settings.TravelTimeoutSeconds;
        }

        private bool IsSameAsLast(string? facilityId)
        {
            // Null or empty ids never count as repeats, so consecutive Scenic holds are allowed.
            return !string.IsNullOrEmpty(facilityId) && facilityId == _lastFacilityId;
        }
    }

    /// <summary>
    /// Tunables for the autopilot planner, extracted from <see cref="CompanionAutopilotControl"/> so
    /// the planner runs (and is testable) without Unity. Defaults mirror the SP-059 POI catalog §3.
    /// </summary>
    public sealed class CompanionAutopilotSettings
    {
        /// <summary>Default tunables per SP-059 POI catalog §3.</summary>
        public static CompanionAutopilotSettings Default => new ();

        /// <summary>Metres: arrived when within this distance of the POI.</summary>
        public float ArrivalDistance = 1.5f;

        /// <summary>Seconds: move on to the next POI if stuck travelling this long.</summary>
        public float TravelTimeoutSeconds = 12f;

        /// <summary>Seconds Companion pauses at a <see cref="PoiReason.Admire"/> stop.</summary>
        public float AdmireDwellSeconds = 3f;
    }
}
