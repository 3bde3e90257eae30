/*
 * Drives a 3D armature's teleport and records diagnostics about how it lands and whether it stays
 * standing. Teleport reports any fall the jump cuts short and severs the platform carriage. It
 * decides whether a submerged destination skips the arrival drop, lets the base class move the
 * avatar, then resets the fall baselines and opens an arrival watch. While the arrival log is on,
 * Update samples one frame per tick and feeds a fall detector and a ring of recent frames. It
 * closes the arrival watch once support lasts long enough or time runs out; a settled arrival then
 * arms a standing watch.
 */
namespace IF.Unity.Avatar.Scripts
{
    using IF.Unity.Avatar.Scripts.Platform;
    using IF.Unity.Engine.Scripts;
    using IF.Unity.Spatial.Scripts;
    using JohnStairs.RCC;
    using JohnStairs.RCC.Character.Cam;
    using JohnStairs.RCC.Character.Motor;
    using UnityEngine;

    /// <summary>
    /// Script attached to every 3d model (ThreeD_Capsule, ThreeD_Stickman etc)
    /// Implements 3D armature control details
    /// Related to 3DModelProvider.cs
    /// </summary>
    [RequireComponent(typeof(RPGController))]
    [RequireComponent(typeof(RPGCamera))]
    [RequireComponent(typeof(RPGViewFrustum))]
    [RequireComponent(typeof(RPGMotorMMO))]
    public class ThreeDArmatureControl : SimpleTransient, IUpdateBehaviour
    {
        private RPGMotorMMO _motor;

        /// <summary>
        /// A watch counts as settled after this much unbroken supported time; at 60 fps that is 21
        /// frames in a row (21 × 1/60 = 0.35).
        /// </summary>
        private const float ArrivalSettleSeconds = 0.35f;
        /// <summary>
        /// Timeout for an arrival watch that has not settled; reaching it reports the arrival as
        /// unsettled along with its recorded frames.
        /// </summary>
        private const float ArrivalFallWatchSeconds = 15f;
        /// <summary>
        /// Size of the per-arrival frame log; at 60 fps it holds the first 10 seconds of a watch,
        /// and later frames are skipped.
        /// </summary>
        private const int ArrivalFrameCapacity = 600;
        /// <summary>
        /// Height above the avatar's position at which the StandingOn downward probe starts.
        /// </summary>
        private const float SupportProbeUp = 0.5f;
        /// <summary>
        /// Reach of the per-frame support raycast in SampleFrame, so ground far below is still
        /// named in the frame.
        /// </summary>
        private const float SupportProbeDistance = 500f;
        /// <summary>
        /// Farthest hit distance that counts as the avatar's floor, both for remembering the last
        /// support and for StandingOn.
        /// </summary>
        private const float StandableSupportDistance = 2.5f;
        /// <summary>
        /// Number of entries of _frames written for the current arrival watch; BeginArrivalWatch
        /// resets it to 0.
        /// </summary>
        private int _frameCount;
        /// <summary>
        /// Size of the ring of recent frames sent with each fall report; 240 frames is four seconds
        /// at 60 fps.
        /// </summary>
        private const int RecentFrameCapacity = 240;
        /// <summary>
        /// _recentHead is the next slot to write in _recentFrames, and _recentCount is how many
        /// slots hold frames, capped at the capacity.
        /// </summary>
        private int _recentHead;
        private int _recentCount;
        /// <summary>
        /// Time summed over all diagnostic frames and used as the T of sampled frames; arrivals do
        /// not reset it.
        /// </summary>
        private float _clock;
        /// <summary>
        /// Latest sample from SampleFrame, read by the arrival log, the carrier tracker and all
        /// three incident reports.
        /// </summary>
        private ArrivalFrame _currentFrame;
        /// <summary>
        /// Instance id of the last collider that held the avatar. Its name, root and anchor are
        /// looked up again only when it changes, and Teleport clears it to 0.
        /// </summary>
        private int _lastSupportColliderId;
        private string _lastSupportName;
        private string _lastSupportRoot;
        private Transform _lastSupportTransform;
        /// <summary>
        /// Position of the last support at the most recent grounded frame; a fall report subtracts
        /// it from the support's current position to get its drift.
        /// </summary>
        private Vector3 _lastSupportPosAtGround;
        private IArrivalAnchor _lastSupportAnchor;
        /// <summary>
        /// Parent id, transform and position from the previous sample; they are the baseline for
        /// spotting a parent change and for measuring how far the carrier moved.
        /// </summary>
        private int _lastSampledParentId;
        private Vector3 _lastSampledParentPos;
        private Transform _lastSampledParent;
        /// <summary>
        /// Parent at the previous sample, which is the transform whose movement the current frame's
        /// CarrierMoved measures.
        /// </summary>
        private Transform _frameCarrier;
        /// <summary>
        /// The ICarrier parent the avatar left on its last teleport, with its name, id and movement
        /// figures for the watch; null when the departure parent was not a carrier.
        /// </summary>
        private Transform _portCarrier;
        private string _portCarrierName;
        private int _portCarrierId;
        private bool _portCarrierIsAnchor;
        /// <summary>
        /// Largest-magnitude per-frame carrier step seen while the sampled carrier was the
        /// departure carrier, with its sign kept.
        /// </summary>
        private float _portCarrierMaxStepY;
        private int _portCarrierFrames;
        private Vector3 _portCarrierLastPos;
        /// <summary>
        /// Largest-magnitude vertical move of the departure carrier between frames, sign kept,
        /// whether or not the avatar still rides it.
        /// </summary>
        private float _portCarrierMaxMoveY;
        private string _lastArrivalAnchor;
        /// <summary>
        /// Parent of the avatar at the last frame with a standable support, reported as the parent
        /// at ground when a fall is detected.
        /// </summary>
        private string _groundedParentName;
        private int _groundedParentId;
        private bool _groundedParentIsAnchor;
        /// <summary>
        /// True while an arrival watch is open: BeginArrivalWatch sets it, and it is cleared when
        /// the watch settles or times out, or when diagnostics turn off.
        /// </summary>
        private bool _watchingArrival;
        private float _watchElapsed;
        private Vector3 _arrivedAt;
        private Vector3 _anchorAtArrival;
        private bool _anchorTracked;
        private string _anchorName;
        /// <summary>
        /// Lowest height reached during the arrival watch, starting from the arrival height.
        /// </summary>
        private float _lowestY;
        /// <summary>
        /// _groundedRun is the current unbroken supported time, and _longestGroundedRun is its
        /// maximum over the watch.
        /// </summary>
        private float _groundedRun;
        private float _longestGroundedRun;
        private float _airborneSeconds;
        private int _groundLosses;
        /// <summary>
        /// Supported state of the previous watched frame, so that only supported-to-airborne
        /// transitions are counted.
        /// </summary>
        private bool _wasGrounded;
        /// <summary>
        /// Standing-watch thresholds: anchor movement above 0.05 m is reported, and the avatar must
        /// be 0.5 m below where it stood and unsupported there for 0.3 s to have lost the ground.
        /// After any report the watch pauses for 2 s.
        /// </summary>
        private const float StandingAnchorDriftAlert = 0.05f;
        private const float StandingUngroundedAlert = 0.3f;
        private const float StandingDropTolerance = 0.5f;
        private const float StandingReportCooldown = 2f;
        /// <summary>
        /// Seconds left before the standing watch resumes after a report; UpdateStandingWatch
        /// counts it down.
        /// </summary>
        private float _standingCooldown;
        private bool _standingWatch;
        /// <summary>
        /// _standingSeconds is the time watched since the last restart; _standingUngrounded is the
        /// current run of unsupported time spent below the drop tolerance.
        /// </summary>
        private float _standingSeconds;
        private float _standingUngrounded;
        private Vector3 _stoodAt;
        private Vector3 _standingAnchorAt;
        /// <summary>
        /// Set only for the length of a Teleport whose destination is under water, and it makes
        /// ArrivalDropMargin zero.
        /// </summary>
        private bool _arriveExact;
        private PassengerCarriageControl _carriage;
        /// <summary>
        /// Diagnostics requested through ArrivalDiagnosticsEnabled. The log is only actually on
        /// when AvatarInteractivity.RunsArrivalDiagnostics also accepts the current interactivity.
        /// </summary>
        private bool _arrivalDiagnosticsRequested;
        /// <summary>
        /// Set while the armature is inert; IsInteractive is its negation.
        /// </summary>
        private bool _inert;

        /// <summary>
        /// Frame log of the current arrival watch, filled from index 0 by RecordArrivalFrame.
        /// </summary>
        private readonly ArrivalFrame[] _frames = new ArrivalFrame[ArrivalFrameCapacity];
        /// <summary>
        /// Hit buffer shared by the downward support probes, so each probe keeps at most eight
        /// hits.
        /// </summary>
        private readonly RaycastHit[] _supportHits = new RaycastHit[8];
        /// <summary>
        /// Watches vertical motion for falls. It is rebased on arrival and when diagnostics turn
        /// on, and on teleport it is asked for any fall the jump cut short.
        /// </summary>
        private readonly FallDetector _fallDetector = new FallDetector();
        /// <summary>
        /// Ring of the latest frames across arrivals, written at _recentHead by UpdateFallWatch.
        /// </summary>
        private readonly ArrivalFrame[] _recentFrames = new ArrivalFrame[RecentFrameCapacity];
        /// <summary>
        /// Name shown for a frame whose avatar has no parent; it is cached so that it is rebuilt
        /// only on a parent change.
        /// </summary>
        private string _lastSampledParentName = "SCENE-ROOT";
        /// <summary>
        /// Seconds since the last teleport. It is NaN until the first one, so a fall report made
        /// before any arrival carries NaN.
        /// </summary>
        private float _sinceArrival = float.NaN;

        // Bug #2784 Rule 1: the avatar arrives above the probed ground and drops onto it.
        [Header("Teleport arrival (Bug #2784)")]
        [Tooltip("Rule 1: the avatar arrives this far above the probed destination ground, then drops under gravity so the land animation plays. Must clear GroundedTolerance (0.5 on the armature prefabs, NOT the 0.16 C# default) to register as a fall, so values below ~0.5 arrive already grounded and play no landing. Clamped down automatically when there is not enough headroom. Tune in Play Mode.")]
        public float ArrivalDrop = 1.0f;

        // Rule 2: how far below the requested point to keep looking for ground.
        [Tooltip("Rule 2: how far below the requested arrival to keep looking for ground. Too short and an arrival over a gap finds nothing and falls; too long and a deliberately elevated arrival (the RalviTor interior) snaps down to the floor beneath it. This is the number to tune in Play Mode if arrivals miss.")]
        public float ArrivalGroundSearch = 3.0f;

        // Bug #2784 diagnostics. Diagnostics are reports only; failed probes remain falls.
        [Tooltip("Bug #2784 diagnostics: how long after an arrival to keep watching for a landing before reporting it as still falling. Reports only — never moves the avatar.")]
        public float ArrivalWatchSeconds = 3.0f;

        /// <summary>
        /// Drop height handed to the base class: zero for a submerged destination so it is reached
        /// exactly, otherwise ArrivalDrop (1.0 by default).
        /// </summary>
        protected override float ArrivalDropMargin => this._arriveExact ? 0f : this.ArrivalDrop;

        protected override float ArrivalGroundSearchDistance => this.ArrivalGroundSearch;

        /// <summary>
        /// Last grounded height known to the fall detector, or NaN when it has none.
        /// </summary>
        protected override float LastGroundYForReport =>
            this._fallDetector.HasGround ? this._fallDetector.LastGroundY : float.NaN;

        /// <summary>
        /// Probe mask covering every layer except those the motor ignores, so probes see what the
        /// motor can stand on; before Start finds the motor it covers all layers.
        /// </summary>
        protected override int ArrivalProbeLayerMask =>
            this._motor == null ? ~0 : ~this._motor.IgnoredLayers.value;

        protected override void Start()
        {
            base.Start();
            // The motor is fetched after the base start; ArrivalProbeLayerMask and the supported
            // checks treat a missing motor as all layers and unsupported.
            this._motor = this.GetComponent<RPGMotorMMO>();
        }

        /// <summary>
        /// The platform-passenger behaviour, added at first contact. Lazy because the armature and
        /// its components are instantiated at RUNTIME from the centralized model path, so nothing can
        /// be hand-attached to the instance.
        /// </summary>
        private PassengerCarriageControl Carriage
        {
            get
            {
                // Uses an existing component first and adds one only when none is present, then
                // caches it for later calls.
                if (this._carriage == null)
                {
                    this._carriage = this.GetComponent<PassengerCarriageControl>();
                    if (this._carriage == null)
                    {
                        this._carriage = this.gameObject.AddComponent<PassengerCarriageControl>();
                    }
                }

                return this._carriage;
            }
        }

        public bool ArrivalDiagnosticsEnabled
        {
            // Reads the actual log flag, which can differ from the value last set because
            // interactivity also decides it.
            get => ArrivalLog.Enabled;
            set
            {
                // The request is stored so that SetInteractive can evaluate it again later.
                this._arrivalDiagnosticsRequested = value;
                this.ApplyArrivalDiagnostics();
            }
        }

        public bool IsInteractive => !this._inert;

        /// <summary>
        /// Makes this armature inert (or interactive again): every local-player component is
        /// disabled or enabled, and the player is told the same.
        /// </summary>
        public void SetInteractive(bool isInteractive = true)
        {
            // The flag is set first because ApplyArrivalDiagnostics below reads IsInteractive.
            this._inert = !isInteractive;
            // RequireComponent on the class keeps these four components on this object, so each
            // lookup finds one.
            this.GetComponentInChildren<RPGController>().enabled = isInteractive;
            this.GetComponentInChildren<RPGCamera>().enabled = isInteractive;
            this.GetComponentInChildren<RPGViewFrustum>().enabled = isInteractive;
            this.GetComponentInChildren<RPGMotorMMO>().enabled = isInteractive;
            // AvatarPlayer is optional; without one, only the controller components are switched.
            var player = this.GetComponent<AvatarPlayer>();
            if (player != null)
            {
                player.IsInteractive = isInteractive;
            }

            // Whether diagnostics run depends on interactivity, so the log flag is evaluated again
            // after every change.
            this.ApplyArrivalDiagnostics();
        }

        private void ApplyArrivalDiagnostics()
        {
            var enabled = AvatarInteractivity.RunsArrivalDiagnostics(
                this._arrivalDiagnosticsRequested,
                this.IsInteractive);
            // Nothing is reset when the state does not change, so repeated calls leave open
            // watches and baselines as they are.
            if (ArrivalLog.Enabled == enabled)
            {
                return;
            }

            ArrivalLog.Enabled = enabled;
            if (enabled)
            {
                // Clearing the sampled parent makes the first frame after enabling report zero
                // carrier movement, and the fall detector restarts from the current height.
                this._lastSampledParent = null;
                this._fallDetector.Rebase(this.transform.position.y);
            }
            else
            {
                // Both watches close when logging stops, so turning it on later does not resume a
                // stale watch.
                this._watchingArrival = false;
                this._standingWatch = false;
            }
        }

        /// <summary>
        /// The order matters. The interrupted fall is reported and the departure carrier captured
        /// while the avatar is still at its origin, and the carriage is severed before the base
        /// move. Every arrival baseline is reset from the new position afterwards.
        /// </summary>
        public override void Teleport(Vector3 position, Quaternion rotation, Transform entry, Transform exit)
        {
            // Bug #2784: an arrival can interrupt a descent. Report the censored segment before the
            // new destination replaces the evidence.
            if (ArrivalLog.Enabled && this._fallDetector.OnTeleport(this.transform.position.y, out var censored))
            {
                // This runs before the move, while transform and support fields still describe the
                // origin, so the report describes where the fall began.
                this.ReportFall(censored);
            }

            // Bug #3698: a submerged destination keeps its exact height instead of the arrival drop.
            this._arriveExact = this.DestinationIsSubmerged(position);

            // Remember the carrier the avatar departs from.
            if (ArrivalLog.Enabled)
            {
                var departureParent = this.transform.parent;
                // The parent counts as the departure carrier only when it has an ICarrier
                // component. Its name and id are copied so that the report can still name it if it
                // is destroyed.
                this._portCarrier = departureParent != null && departureParent.GetComponent<ICarrier>() != null
                    ? departureParent
                    : null;
                this._portCarrierName = this._portCarrier == null ? null : this._portCarrier.name;
                this._portCarrierId = this._portCarrier == null ? 0 : this._portCarrier.GetInstanceID();
                // The carrier figures for this watch restart at zero, and the last position starts
                // at the carrier's current position, so the first tracked delta measures movement
                // since departure.
                this._portCarrierMaxStepY = 0f;
                this._portCarrierFrames = 0;
                this._portCarrierLastPos = this._portCarrier == null ? Vector3.zero : this._portCarrier.position;
                this._portCarrierMaxMoveY = 0f;
            }

            // Departing a platform must not carry the old parent into the new world, so the
            // carriage is severed before the arrival.
            var carriage = AvatarInteractivity.RidesPlatforms(this.IsInteractive)
                ? this.Carriage
                : this.GetComponent<PassengerCarriageControl>();
            // A non-interactive armature does not create a carriage; it only severs one that is
            // already present.
            if (carriage != null)
            {
                carriage.Sever(CarriageReason.Teleport);
            }

            // The finally clears the submerged flag even if the base teleport throws, so a later
            // teleport does not keep the exact height.
            try
            {
                base.Teleport(position, rotation, entry, exit);
            }
            finally
            {
                this._arriveExact = false;
            }

            if (ArrivalLog.Enabled)
            {
                // The carrier comparison restarts from the parent current at arrival.
                this._lastSampledParent = this.transform.parent;
                // The parent after arrival becomes the sampling baseline, so the first carrier
                // movement is measured from the arrival position and not from the old world.
                this._lastSampledParentPos = this.transform.parent != null
                    ? this.transform.parent.position
                    : Vector3.zero;
            }

            // The motor's water state is reset after the move, whether or not diagnostics are on.
            AvatarMotorWaterReset.Apply(this._motor);
            // The fall detector takes the arrival height as its baseline, then the arrival clock
            // starts at zero.
            this._fallDetector.Rebase(this.transform.position.y);
            this._sinceArrival = 0f;
            // The arrival anchor's name at teleport time, or NONE, is kept for later fall reports.
            this._lastArrivalAnchor = this.ArrivalAnchorTransform != null
                ? this.ArrivalAnchorTransform.name
                : "NONE";
            // Support memory is cleared so that a later fall report cannot name ground from the
            // departure world.
            this._lastSupportColliderId = 0;
            this._lastSupportName = null;
            this._lastSupportRoot = null;
            this._lastSupportTransform = null;
            this._lastSupportAnchor = null;

            // The watch starts last, after the move has placed the avatar at its arrival position.
            this.BeginArrivalWatch();
        }

        /// <summary>
        /// Starts (or restarts) the landing watch for an arrival.
        /// </summary>
        private void BeginArrivalWatch()
        {
            if (!ArrivalLog.Enabled)
            {
                return;
            }

            // Cancel the standing watch too, or a new arrival leaves two observers reporting
            // one incident.
            _standingWatch = false;
            // The watch timers and the frame log restart; with _frameCount back at 0, the next
            // frames overwrite _frames from the start.
            _watchingArrival = true;
            _watchElapsed = 0f;
            _frameCount = 0;
            this._arrivedAt = this.transform.position;
            this._lowestY = this.transform.position.y;
            this._groundedRun = 0f;
            this._longestGroundedRun = 0f;
            this._airborneSeconds = 0f;
            this._groundLosses = 0;
            // Starting as grounded means an avatar that arrives in the air counts one ground loss
            // on its first unsupported frame. For example, a 1 m drop followed by a landing
            // reports GroundLosses = 1.
            this._wasGrounded = true;
            // Anchor presence and position are captured now, so the outcome can report whether the
            // anchor moved or vanished during the watch.
            this._anchorTracked = this.ArrivalAnchorTransform != null;
            this._anchorAtArrival = this._anchorTracked ? this.ArrivalAnchorTransform.position : Vector3.zero;
            this._anchorName = this._anchorTracked ? this.ArrivalAnchorTransform.name : null;
            // The departure carrier counts as the arrival anchor when it is the anchor or one of
            // its descendants; IsChildOf is true in both cases.
            this._portCarrierIsAnchor = this._portCarrier != null
                                        && this.ArrivalAnchorTransform != null
                                        && (this._portCarrier == this.ArrivalAnchorTransform
                                            || this._portCarrier.IsChildOf(this.ArrivalAnchorTransform));
        }

        /// <summary>
        /// Per-frame diagnostics in order: sampling and fall detection, then the standing watch,
        /// then the arrival watch, which ends with an arrival report.
        /// </summary>
        public void Update()
        {
            if (!ArrivalLog.Enabled)
            {
                return;
            }

            // Grounded per frame, never latched. Swimming and flying count as supported too.
            var supported = this._motor != null
                            && (this._motor.IsGrounded() || this._motor.IsSwimming() || this._motor.IsFlying());

            // The fall watch runs first so that _currentFrame is fresh when RecordArrivalFrame
            // stores it.
            this.UpdateFallWatch(supported);

            if (_standingWatch)
            {
                this.UpdateStandingWatch();
            }

            if (!_watchingArrival)
            {
                return;
            }

            _watchElapsed += Time.deltaTime;
            this._lowestY = Mathf.Min(this._lowestY, this.transform.position.y);
            if (supported)
            {
                // The settle clock accumulates grounded time and restarts when the avatar leaves the floor.
                this._groundedRun += Time.deltaTime;
                this._longestGroundedRun = Mathf.Max(this._longestGroundedRun, this._groundedRun);
            }
            else
            {
                // Count only transitions to airborne.
                if (this._wasGrounded)
                {
                    this._groundLosses++;
                }

                // Any unsupported frame restarts the settle clock. For example, after 0.3 s
                // grounded and one airborne frame, another full 0.35 s is needed.
                this._groundedRun = 0f;
                this._airborneSeconds += Time.deltaTime;
            }

            this._wasGrounded = supported;

            // Frames are recorded after the counters are updated, so each logged frame carries
            // this frame's support state.
            this.RecordArrivalFrame(supported);

            // The watch ends as soon as support has lasted 0.35 s without a break, or after 15 s
            // without that. For example, an avatar still falling at 15 s ends unsettled.
            var settled = this._groundedRun >= ArrivalSettleSeconds;
            var timeOut = this._watchElapsed >= (settled ? ArrivalWatchSeconds : ArrivalFallWatchSeconds);
            if (!settled && !timeOut)
            {
                return;
            }

            // Closing the watch first stops this report from being emitted again on the next
            // frame.
            this._watchingArrival = false;
            // AnchorDrift is zero when no anchor was tracked at arrival or when the anchor is
            // gone; AnchorAlive tells those two cases apart.
            var outcome = new ArrivalOutcome
            {
                Transient = this.name,
                Landed = settled,
                Seconds = this._watchElapsed,
                ArrivedAt = this._arrivedAt,
                EndedAt = this.transform.position,
                LowestY = this._lowestY,
                AirborneSeconds = this._airborneSeconds,
                GroundLosses = this._groundLosses,
                LongestGrounded = this._longestGroundedRun,
                AnchorTracked = this._anchorTracked,
                AnchorName = this._anchorName,
                AnchorAlive = this.ArrivalAnchorTransform != null,
                AnchorDrift = this._anchorTracked && this.ArrivalAnchorTransform != null
                    ? this.ArrivalAnchorTransform.position - this._anchorAtArrival
                    : Vector3.zero,
                DepartureCarrierTracked = this._portCarrierName != null,
                DepartureCarrierName = this._portCarrierName,
                DepartureCarrierId = this._portCarrierId,
                DepartureCarrierIsArrivalAnchor = this._portCarrierIsAnchor,
                DepartureCarrierMaxStepY = this._portCarrierMaxStepY,
                DepartureCarrierFrames = this._portCarrierFrames,
                DepartureCarrierPlatformStepY = this._portCarrierMaxMoveY,
            };
            var line = ArrivalLog.Format(outcome);

            if (settled)
            {
                // A settled arrival is logged with forceMetric false, unlike unsettled arrivals
                // and incident reports.
                this.EmitArrivalLine(line, forceMetric: false);

                // Bug #3081: a settled watch proves the arrival, not the avatar's staying. Arm the
                // standing watch so a departure after the fact gets recorded like an arrival.
                this.BeginStandingWatch();
                return;
            }

            // An arrival that never settled is reported together with its recorded frames.
            this.EmitArrivalLine(line, forceMetric: true);
            // Only the first _frameCount entries of _frames belong to this watch.
            this.EmitArrivalLine(
                ArrivalLog.FormatFrames(this.name, _frames, _frameCount),
                forceMetric: true);
        }

        /// <summary>
        /// Appends the current sample to the arrival log, with its time replaced by seconds since
        /// arrival; once 600 frames are stored, further frames are skipped.
        /// </summary>
        private void RecordArrivalFrame(bool supported)
        {
            if (_frameCount >= ArrivalFrameCapacity)
            {
                return;
            }

            var frame = this._currentFrame;
            frame.T = this._watchElapsed;
            frame.Grounded = supported;
            _frames[_frameCount++] = frame;
        }

        /// <summary>
        /// Builds one diagnostic frame: parent identity, how far the previous parent moved since
        /// the last sample, anchor height, and the nearest collider below, returned through
        /// support. It also advances the parent baseline, so it is meant to run once per frame.
        /// </summary>
        private ArrivalFrame SampleFrame(float t, bool supported, out Collider support)
        {
            support = null;
            var parent = this.transform.parent;
            // No parent is recorded as id 0, so a move between the scene root and a parent counts
            // as a change, just like a move between two parents.
            var parentId = parent != null ? parent.GetInstanceID() : 0;
            var parentChanged = parentId != this._lastSampledParentId;
            // Movement of the previous sample's parent since then. For example, a lift at y 4.0
            // last frame and 4.1 now gives CarrierMoved.y = 0.1; it is zero when there was no
            // previous parent.
            var carrierMoved = this._lastSampledParent != null
                ? this._lastSampledParent.position - this._lastSampledParentPos
                : Vector3.zero;
            // The parent's name is rebuilt only when the parent changes.
            if (parentChanged)
            {
                this._lastSampledParentName = parent == null
                    ? "SCENE-ROOT"
                    : parent.name + "(root=" + parent.root.name + ")";
            }

            // SupportDistance starts at infinity and stays there when no collider is found below.
            var frame = new ArrivalFrame
            {
                T = t,
                Y = this.transform.position.y,
                Grounded = supported,
                ParentName = this._lastSampledParentName,
                ParentId = parentId,
                CarrierMoved = carrierMoved,
                ParentChanged = parentChanged,
                ParentIsArrivalAnchor = parent != null
                                         && this.ArrivalAnchorTransform != null
                                         && (parent == this.ArrivalAnchorTransform
                                             || parent.IsChildOf(this.ArrivalAnchorTransform)),
                SupportDistance = float.PositiveInfinity,
                AnchorY = this.ArrivalAnchorTransform != null ? this.ArrivalAnchorTransform.position.y : float.NaN,
            };

            // The carrier baseline advances here, the one place that runs every frame, so the
            // next carrier comparison is always against the previous sample.
            this._frameCarrier = this._lastSampledParent;
            // The baseline moves only after the frame is built, so this frame was measured against
            // the old values.
            this._lastSampledParentId = parentId;
            this._lastSampledParent = parent;
            this._lastSampledParentPos = parent != null ? parent.position : Vector3.zero;

            // Every candidate below the avatar is scored and the nearest one is kept.
            {
                // The cast starts 0.5 m above the feet so that ground at or slightly above the
                // avatar's position is still hit; it keeps up to 8 hits and ignores triggers.
                var hitCount = Physics.RaycastNonAlloc(
                    this.transform.position + Vector3.up * 0.5f,
                    Vector3.down,
                    this._supportHits,
                    SupportProbeDistance,
                    this.ArrivalProbeLayerMask,
                    QueryTriggerInteraction.Ignore);
                // RaycastNonAlloc returns hits in no particular order, so every hit is scanned for
                // the smallest distance.
                for (var i = 0; i < hitCount; i++)
                {
                    var hit = this._supportHits[i];
                    // The avatar's own colliders are skipped, as is any hit that is not nearer
                    // than the best so far.
                    if (hit.collider == null
                        || hit.collider.transform.IsChildOf(this.transform)
                        || hit.distance >= frame.SupportDistance)
                    {
                        continue;
                    }

                    support = hit.collider;
                    frame.SupportDistance = hit.distance;
                    frame.SupportY = hit.point.y;
                    frame.SupportName = hit.collider.name;
                    // Counts as anchor ground when the collider's transform is the anchor or lies
                    // under it.
                    frame.SupportIsAnchor = this.ArrivalAnchorTransform != null
                                            && hit.collider.transform.IsChildOf(this.ArrivalAnchorTransform);
                }
            }

            return frame;
        }

        /// <summary>
        /// Per-frame sampling and fall detection; runs on every frame that diagnostics are on,
        /// whether or not a watch is open.
        /// </summary>
        private void UpdateFallWatch(bool supported)
        {
            if (!ArrivalLog.Enabled)
            {
                return;
            }

            // _clock always advances, while _sinceArrival advances only once a teleport has set it
            // from NaN to 0.
            this._clock += Time.deltaTime;
            if (!float.IsNaN(this._sinceArrival))
            {
                this._sinceArrival += Time.deltaTime;
            }

            Collider support;
            this._currentFrame = this.SampleFrame(this._clock, supported, out support);
            // The carrier tracker reads the frame just sampled and the previous parent held in
            // _frameCarrier.
            this.TrackDepartureCarrier();

            // Writes at the head, then advances it modulo 240; the count stops growing once the
            // ring is full, and the oldest frames are overwritten.
            this._recentFrames[_recentHead] = this._currentFrame;
            _recentHead = (_recentHead + 1) % RecentFrameCapacity;
            if (_recentCount < RecentFrameCapacity)
            {
                _recentCount++;
            }

            // Bug #3081: while the avatar stands on real ground, remember what holds it, so the
            // fall report can say where the ground went (gone, drifted, or replaced by a
            // different collider).
            ArrivalFrame current = this._currentFrame;
            FallEvent fall;
            // Only a collider within standable distance counts as this avatar's floor.
            if (supported && support != null
                          && current.SupportDistance <= StandableSupportDistance)
            {
                // Name, root and anchor lookups repeat only when the support collider changes,
                // which avoids a GetComponentInParent call on every grounded frame.
                var supportId = support.GetInstanceID();
                if (supportId != this._lastSupportColliderId)
                {
                    this._lastSupportColliderId = supportId;
                    this._lastSupportName = support.name;
                    this._lastSupportRoot = support.transform.root.name;
                    this._lastSupportAnchor = support.GetComponentInParent<IArrivalAnchor>();
                }

                // Transform, position and parent are refreshed on every grounded frame, so a later
                // drift is measured from the last moment the avatar stood there.
                this._lastSupportTransform = support.transform;
                this._lastSupportPosAtGround = support.transform.position;
                this._groundedParentName = current.ParentName;
                this._groundedParentId = current.ParentId;
                this._groundedParentIsAnchor = current.ParentIsArrivalAnchor;
            }

            // The detector gets the same supported flag as the watches, and a fall it signals is
            // reported in this same frame.
            if (this._fallDetector.Step(Time.deltaTime, this.transform.position.y, supported, out fall))
            {
                this.ReportFall(fall);
            }
        }

        /// <summary>
        /// Builds a fall incident from the detector's event and the remembered support, parent and
        /// anchor state, then emits it followed by the recent frames.
        /// </summary>
        private void ReportFall(FallEvent fall)
        {
            // SupportTracked means a support was recorded since the last teleport. SupportAlive
            // means its transform still exists, and Unity's null check reports a destroyed one as
            // null.
            var supportTracked = this._lastSupportTransform != null;
            // The cast to UnityEngine.Object lets the null test catch a destroyed anchor, which a
            // plain interface null check would miss.
            var supportedByArrivalAnchor = this._lastSupportAnchor as UnityEngine.Object;
            var incident = new FallIncident
            {
                Transient = this.name,
                InterruptedByTeleport = fall.InterruptedByTeleport,
                AirborneSeconds = fall.AirborneSeconds,
                LastGroundY = fall.StartY,
                NowAt = this.transform.position,
                SupportTracked = this._lastSupportName != null,
                SupportAlive = supportTracked,
                SupportName = this._lastSupportName,
                SupportRoot = this._lastSupportRoot,
                SupportDrift = supportTracked
                    ? this._lastSupportTransform.position - this._lastSupportPosAtGround
                    : Vector3.zero,
                SupportHoldState = supportedByArrivalAnchor != null
                    ? this._lastSupportAnchor.DescribeHoldState()
                    : null,
                SecondsSinceArrival = this._sinceArrival,
                LastArrivalAnchor = this._lastArrivalAnchor,
                ParentName = this._currentFrame.ParentName,
                ParentId = this._currentFrame.ParentId,
                ParentIsArrivalAnchor = this._currentFrame.ParentIsArrivalAnchor,
                ParentAtGroundName = this._groundedParentName,
                ParentAtGroundId = this._groundedParentId,
                ParentAtGroundIsArrivalAnchor = this._groundedParentIsAnchor,
                AnchorTracked = this._anchorTracked && this.ArrivalAnchorTransform != null,
                AnchorDrift = this._anchorTracked && this.ArrivalAnchorTransform != null
                    ? this.ArrivalAnchorTransform.position - this._anchorAtArrival
                    : Vector3.zero,
            };
            this.EmitArrivalLine(ArrivalLog.Format(incident), forceMetric: true);

            // The recent frames leading up to the fall go out with the report.
            this.EmitArrivalLine(
                ArrivalLog.FormatFrames(this.name, this.OrderedRecentFrames(), _recentCount),
                forceMetric: true);
        }

        /// <summary>
        /// The departure carrier's vertical movement over the arrival watch (Bug #3692 Facet B); the
        /// per-frame carrier step is tracked only while the sampled carrier IS the departure carrier.
        /// </summary>
        private void TrackDepartureCarrier()
        {
            // Tracks only during an arrival watch that departed from a carrier.
            if (!_watchingArrival || this._portCarrier == null)
            {
                return;
            }

            var carrier = this._portCarrier;
            // MaxMoveY follows the carrier itself each frame. For example, deltas of +0.1 then
            // -0.3 leave -0.3, because the larger magnitude wins and its sign is kept.
            var delta = carrier.position - this._portCarrierLastPos;
            this._portCarrierLastPos = carrier.position;
            if (Mathf.Abs(delta.y) > Mathf.Abs(this._portCarrierMaxMoveY))
            {
                this._portCarrierMaxMoveY = delta.y;
            }

            // The step counts only when the previous sample's parent is the departure carrier,
            // because CarrierMoved measures that parent.
            if (this._frameCarrier != this._portCarrier)
            {
                return;
            }

            this._portCarrierFrames++;
            var step = this._currentFrame.CarrierMoved.y;
            if (Mathf.Abs(step) > Mathf.Abs(this._portCarrierMaxStepY))
            {
                this._portCarrierMaxStepY = step;
            }
        }

        /// <summary>
        /// Copies the ring oldest-first, for the fall report.
        /// </summary>
        private ArrivalFrame[] OrderedRecentFrames()
        {
            var ordered = new ArrivalFrame[_recentCount];
            // Start of the oldest entry. For a full ring with head 5, start is (5 - 240 + 240) %
            // 240 = 5; with 3 frames and head 3, start is 0.
            var start = (_recentHead - _recentCount + RecentFrameCapacity) % RecentFrameCapacity;
            for (var i = 0; i < _recentCount; i++)
            {
                ordered[i] = _recentFrames[(start + i) % RecentFrameCapacity];
            }

            return ordered;
        }

        // ------------------------------------------------------------------
        // Bug #3081: standing diagnostics. Once an arrival has settled, these
        // reports record why the avatar stops standing where it arrived.
        // ------------------------------------------------------------------

        /// <summary>
        /// Starts watching why the avatar STOPS standing somewhere, once its arrival has settled.
        /// </summary>
        private void BeginStandingWatch()
        {
            // Restarts from the current position and anchor position, which the later drift and
            // drop checks compare against.
            this._standingWatch = true;
            this._standingSeconds = 0f;
            this._standingUngrounded = 0f;
            this._stoodAt = this.transform.position;
            this._standingAnchorAt = this.ArrivalAnchorTransform != null
                ? this.ArrivalAnchorTransform.position
                : Vector3.zero;
        }

        /// <summary>
        /// The platform under the avatar right now: the arrival anchor holding the nearest
        /// supporting collider, else that collider's own transform; null when nothing is below.
        /// </summary>
        public Transform StandingOn
        {
            get
            {
                // Casts from 0.5 m above down to 2.5 m, so only ground within standable reach is
                // considered.
                var count = Physics.RaycastNonAlloc(
                    this.transform.position + Vector3.up * SupportProbeUp,
                    Vector3.down,
                    this._supportHits,
                    StandableSupportDistance,
                    this.ArrivalProbeLayerMask,
                    QueryTriggerInteraction.Ignore);
                Collider nearest = null;
                var nearestDistance = float.PositiveInfinity;
                for (var i = 0; i < count; i++)
                {
                    var hit = this._supportHits[i];
                    if (hit.collider == null
                        || hit.collider.transform.IsChildOf(this.transform)
                        || hit.distance >= nearestDistance)
                    {
                        continue;
                    }

                    nearest = hit.collider;
                    nearestDistance = hit.distance;
                }

                if (nearest == null)
                {
                    return null;
                }

                // The cast to Component gives access to the anchor's transform, and Unity's null
                // check treats a destroyed anchor as absent.
                var anchor = nearest.GetComponentInParent<IArrivalAnchor>() as Component;
                return anchor != null
                    ? anchor.transform
                    : nearest.transform;
            }
        }

        /// <summary>
        /// Runs only while _standingWatch is set. Each frame it checks how far the anchor has moved
        /// since the watch started and how long the avatar has been unsupported below its standing
        /// height.
        /// </summary>
        private void UpdateStandingWatch()
        {
            // During the 2 s cooldown after a report, nothing is measured.
            if (this._standingCooldown > 0f)
            {
                this._standingCooldown -= Time.deltaTime;
                return;
            }

            this._standingSeconds += Time.deltaTime;

            var anchorDrift = this.ArrivalAnchorTransform != null
                ? this.ArrivalAnchorTransform.position - this._standingAnchorAt
                : Vector3.zero;
            var grounded = this._motor != null
                           && (this._motor.IsGrounded() || this._motor.IsSwimming() || this._motor.IsFlying());
            // Dropped by more than 0.5 m: for example, if the avatar stood at y 10, anything below
            // 9.5 counts.
            var lostGround = this.transform.position.y < this._stoodAt.y - StandingDropTolerance;
            // The unsupported timer grows only while the avatar is both unsupported and dropped,
            // and resets otherwise; reaching 0.3 s raises LOST THE GROUND.
            this._standingUngrounded = grounded || !lostGround
                ? 0f
                : this._standingUngrounded + Time.deltaTime;

            // The anchor first: when it moved, the avatar did not leave the ground, the ground left it.
            string reason = null;
            // Anchor drift above 0.05 m in any direction is reported ahead of ground loss. For
            // example, a platform that moves 0.06 m sideways triggers it even while the avatar
            // stays supported.
            if (this.ArrivalAnchorTransform != null && anchorDrift.magnitude > StandingAnchorDriftAlert)
            {
                reason = "SUPPORTING PLATFORM MOVED";
            }
            else if (this._standingUngrounded >= StandingUngroundedAlert)
            {
                reason = "LOST THE GROUND";
            }

            if (reason == null)
            {
                return;
            }

            this.EmitArrivalLine(
                ArrivalLog.Format(new StandingIncident
                {
                    Transient = this.name,
                    Reason = reason,
                    SecondsSinceSettled = this._standingSeconds,
                    StoodAt = this._stoodAt,
                    NowAt = this.transform.position,
                    AnchorTracked = this._anchorTracked,
                    AnchorAlive = this.ArrivalAnchorTransform != null,
                    AnchorName = this._anchorName,
                    AnchorDrift = anchorDrift,
                    ParentName = this._currentFrame.ParentName,
                    ParentId = this._currentFrame.ParentId,
                    ParentIsArrivalAnchor = this._currentFrame.ParentIsArrivalAnchor,
                }),
                forceMetric: true);

            // After a report, the watch restarts from the current position and pauses for 2 s, so
            // one incident is not reported on every frame.
            this.BeginStandingWatch();
            this._standingCooldown = StandingReportCooldown;
        }

        /// <summary>
        /// True when the requested point is below a water surface (Bug #3698). Such a point is
        /// exempt from the arrival drop and is reached exactly.
        /// </summary>
        private bool DestinationIsSubmerged(Vector3 requested)
        {
            var controller = this.GetComponent<CharacterController>();
            // The radius follows the character controller, at least 0.01, or is 0.5 without one.
            var radius = controller != null ? Mathf.Max(0.01f, controller.radius) : 0.5f;
            // Triggers are included so that water volumes made of trigger colliders are found, and
            // every layer is searched.
            var colliders = Physics.OverlapSphere(requested, radius, ~0, QueryTriggerInteraction.Collide);
            for (var i = 0; i < colliders.Length; i++)
            {
                var candidate = colliders[i];
                if (candidate == null)
                {
                    continue;
                }

                var water = candidate.GetComponentInParent<Water>();
                // Water on the collider or a parent counts only if its surface is above the
                // requested point. For example, with the surface at 2.0, a request at 1.5 is
                // submerged and one at 2.5 is not.
                if (water != null && water.GetHeight() > requested.y)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
