/*
 * Drives a floating companion that trails the active avatar's head. On each LateUpdate it does one
 * of three things: applies externally requested facing, runs an idle wander motion, or steps a
 * follow band that keeps the companion between a minimum and a maximum distance. Armature changes
 * reported by the avatar hierarchy provider resolve the head and root transforms and reset all
 * follow and idle state. When the root stays still past the idle threshold, a state machine
 * alternates rest phases with weighted random skits played through the companion controller, and
 * any avatar motion ends the skit. Beyond the leash range the companion stops and scans until
 * Recall, which ending external control also calls.
 */
using System;
using IF.Unity.Avatar.Scripts;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.Serialization;

namespace IF.Unity.Companion.Scripts
{
    /// <summary>
    /// All timing uses Time.time, so stored timestamps such as _phaseEndTime, _lastJumpTime,
    /// _arcStepEnd and _peekStepEnd are absolute seconds compared against it each tick.
    /// </summary>
    public class CompanionFollowAvatar : StrictMonoBehaviour, ICompanionMover, IF.Unity.Engine.Scripts.ILateUpdateBehaviour
    {
        /// <summary>
        /// Together these define the band StepFollow holds around the head; PickWanderTarget also
        /// keeps wander points at least 0.1 m beyond _maxDistance.
        /// </summary>
        [Header("Distances (from avatar head)")]
        [Tooltip("Boop won't come closer than this.")]
        [SerializeField] private float _minDistance = 0.7f;
        [Tooltip("Boop will catch up when farther than this.")]
        [SerializeField] private float _maxDistance = 1.5f;
        [Tooltip("Preferred height above the head when catching up.")]
        [SerializeField] private float _heightOffset = 0.5f;
        [Tooltip("Beyond this distance, Boop stops following — he needs to be explicitly recalled.")]
        [SerializeField] private float _leashRange = 25f;

        [Header("Motion")]
        [Tooltip("Lower = snappier, higher = lazier. Seconds.")]
        [SerializeField] private float _followSmoothTime = 0.5f;
        [Tooltip("Max speed Boop will travel to catch up. m/s.")]
        [SerializeField] private float _maxFollowSpeed = 6f;

        [Header("Idle Autopilot Movement (SP-059)")]
        [Tooltip("Average cruise speed used to time each leg of the autopilot tour. The motion eases in/out (smootherstep) along each leg, so this is a target average, not a hard cap. m/s.")]
        [SerializeField] private float _autopilotSpeed = 12f;
        [Tooltip("Minimum seconds for one leg, so short hops between close facilities still ease smoothly instead of snapping. Seconds.")]
        [SerializeField] private float _autopilotMinLegSeconds = 0.8f;
        [Tooltip("Distance (m) between successive targets that counts as a NEW facility (restart the ease). Smaller changes are treated as the same facility drifting, so the glide follows the live node.")]
        [SerializeField] private float _autopilotNewLegThreshold = 3f;

        [Header("Recall")]
        [Tooltip("Top speed multiplier while recalling and far from the avatar. Eased back to 1x as the companion closes the gap.")]
        [SerializeField] private float _recallSpeedMultiplier = 25f;
        [Tooltip("Distance at which recall reaches its full speed multiplier. Beyond this, the multiplier is at its max; closer, it eases toward 1x.")]
        [SerializeField] private float _recallEaseDistance = 8f;
        [Tooltip("Smooth-time multiplier (lower = snappier) applied to follow smoothing during recall. 0.1 means 10x snappier than normal follow.")]
        [SerializeField] private float _recallSmoothTimeMultiplier = 0.1f;

        [Header("Look At Avatar")]
        [SerializeField] private float _rotationSmoothTime = 6f;

        [Header("Idle Bob")]
        [SerializeField] private float _bobAmplitude = 0.04f;
        [SerializeField] private float _bobFrequency = 0.8f;
        [Tooltip("Degrees per second Boop rotates while scanning for the avatar.")]
        [SerializeField] private float _searchYawSpeed = 45f;
        [Tooltip("Yaw sweep amplitude (degrees) for the searching left-right scan.")]
        [SerializeField] private float _searchYawAmplitude = 70f;
        [Tooltip("How often (seconds) to re-fire the LookingFor animation while out of leash. Long enough that the clip loops cleanly between retriggers.")]
        [SerializeField] private float _lostAnimationRetriggerInterval = 4f;

        [Header("Jump Mirror")]
        [Tooltip("Upward head velocity (m/s) that triggers Boop's jump animation.")]
        [SerializeField] private float _jumpVelocityThreshold = 3f;
        [Tooltip("Cooldown between Boop jumps so one avatar jump doesn't stack triggers.")]
        [SerializeField] private float _jumpCooldown = 0.6f;

        [Header("Idle Entertainment")]
        [Tooltip("After this many seconds of avatar stillness, Boop starts getting bored.")]
        [SerializeField] private float _idleThreshold = 30f;
        [Tooltip("Min seconds Boop entertains himself with a single short animation.")]
        [SerializeField] private float _entertainmentDurationMin = 2f;
        [Tooltip("Max seconds Boop entertains himself with a single short animation.")]
        [SerializeField] private float _entertainmentDurationMax = 4f;
        [Tooltip("Min seconds Boop looks bored between actions.")]
        [SerializeField] private float _boredomRestDurationMin = 20f;
        [Tooltip("Max seconds Boop looks bored between actions.")]
        [SerializeField] private float _boredomRestDurationMax = 60f;
        [Tooltip("Min seconds Boop sleeps when he decides to.")]
        [SerializeField] private float _sleepDurationMin = 20f;
        [Tooltip("Max seconds Boop sleeps when he decides to.")]
        [SerializeField] private float _sleepDurationMax = 40f;
        [Tooltip("Head motion below this speed counts as 'not moving'.")]
        [SerializeField] private float _idleMotionEpsilon = 0.05f;

        [Header("Idle Skit Weights")]
        [Tooltip("Relative weight of single short entertainment clips (Dance, Win, ThumbsUp, etc.).")]
        [SerializeField, Range(0f, 10f)] private float _weightSingleClip = 4f;
        [Tooltip("Relative weight of multi-clip mood arc skits (e.g. Performance, Existential).")]
        [SerializeField, Range(0f, 10f)] private float _weightMoodArc = 3f;
        [Tooltip("Relative weight of wandering motion modes (Pace, Orbit, Inspect, MoveAway, FlyAround, PeekAndRetreat).")]
        [SerializeField, Range(0f, 10f)] private float _weightWander = 3f;
        [Tooltip("Relative weight of micro-idles (face flicker, blink, vary, slow rotate).")]
        [SerializeField, Range(0f, 10f)] private float _weightMicroIdle = 2f;
        [Tooltip("Relative weight of sleep skits (FallFront / FallBack with eyes-closed face).")]
        [SerializeField, Range(0f, 10f)] private float _weightSleep = 1.5f;
        [Tooltip("Relative weight of chatter skits — Boop talks to himself with the animated speech mouth + Talk body clip.")]
        [SerializeField, Range(0f, 10f)] private float _weightChatter = 2f;
        [Tooltip("Min seconds Boop chatters in a single chatter skit.")]
        [SerializeField] private float _chatterDurationMin = 3f;
        [Tooltip("Max seconds Boop chatters in a single chatter skit.")]
        [SerializeField] private float _chatterDurationMax = 6f;
        [Tooltip("Chance (0..1) of a 'cursed' face pairing — e.g. Evil + Dance1. Comedy if rare.")]
        [SerializeField, Range(0f, 1f)] private float _cursedPairingChance = 0.05f;

        [Header("Wandering")]
        [Tooltip("Max wander radius around the avatar head (meters).")]
        [SerializeField] private float _wanderRadius = 2.5f;
        [Tooltip("Min wander radius — wander targets won't be picked closer than this to the head.")]
        [SerializeField] private float _wanderMinRadius = 1.2f;
        [Tooltip("Max speed during a wander mode. Slower than follow so Boop drifts, not bolts.")]
        [SerializeField] private float _wanderSpeed = 2f;
        [Tooltip("Smooth time during wander modes. Higher = lazier drift.")]
        [SerializeField] private float _wanderSmoothTime = 0.8f;
        [Tooltip("Orbit angular speed (degrees/sec) when in Orbit wander mode.")]
        [SerializeField] private float _orbitAngularSpeed = 30f;
        [Tooltip("Fly-around radius around the avatar (meters). Bigger than _wanderRadius — this is the showy lap.")]
        [SerializeField] private float _flyAroundRadius = 5f;
        [Tooltip("Fly-around angular speed (degrees/sec). Much faster than the contemplative orbit.")]
        [SerializeField] private float _flyAroundAngularSpeed = 180f;
        [Tooltip("Vertical bob amplitude during fly-around — adds a little playful sine wave to the path.")]
        [SerializeField] private float _flyAroundBobAmplitude = 0.4f;
        [Tooltip("How many full laps Boop does during one FlyAround skit.")]
        [SerializeField] private int _flyAroundLaps = 2;
        [Tooltip("Max speed cap during fly-around motion. Higher than _wanderSpeed so he actually keeps up with the angular target.")]
        [SerializeField] private float _flyAroundSpeed = 12f;
        [Tooltip("Smooth time during fly-around — lower than _wanderSmoothTime so he tracks the path tightly.")]
        [SerializeField] private float _flyAroundSmoothTime = 0.20f;
        [Tooltip("Extra height (meters) above the avatar's head during fly-around. Stacks on top of _heightOffset. Keeps Boop from crossing through the avatar's body when the orbit plane intersects head height.")]
        [SerializeField] private float _flyAroundHeightAboveHead = 0.8f;
        [Tooltip("Peek distance — how close (meters) Boop gets to the avatar's head during PeekAndRetreat. Smaller than _minDistance, deliberately invasive.")]
        [SerializeField] private float _peekDistance = 0.35f;
        [Tooltip("How long Boop holds the stare during the Hold substep (seconds).")]
        [SerializeField] private float _peekHoldDuration = 1.5f;
        [Tooltip("Default forward offset (meters) used when a prop's LocalOffset is (0,0,0) — keeps the prop from spawning inside Boop's mesh.")]
        [SerializeField] private float _propDefaultForwardOffset = 0.6f;
        [Tooltip("Default vertical offset (meters) used when a prop's LocalOffset is (0,0,0).")]
        [SerializeField] private float _propDefaultUpOffset = 0.1f;

        [Header("Wander Mode Weights")]
        [Tooltip("Per-wander-mode pick weights. Default favors visible motion modes (Pace, FlyAround, MoveAway) and biases PropSkit when _props has entries.")]
        [SerializeField, Range(0f, 10f)] private float _wanderWeightPace = 2f;
        [SerializeField, Range(0f, 10f)] private float _wanderWeightOrbit = 2f;
        [SerializeField, Range(0f, 10f)] private float _wanderWeightInspectAround = 1f;
        [SerializeField, Range(0f, 10f)] private float _wanderWeightInvestigateOut = 0.5f;
        [SerializeField, Range(0f, 10f)] private float _wanderWeightMoveAway = 1.5f;
        [SerializeField, Range(0f, 10f)] private float _wanderWeightFlyAround = 2f;
        [SerializeField, Range(0f, 10f)] private float _wanderWeightPeekAndRetreat = 1.5f;
        [Tooltip("PropSkit weight, applied only when _props has entries. Set high while you're tuning prop content so they actually show up.")]
        [SerializeField, Range(0f, 10f)] private float _wanderWeightPropSkit = 4f;


        [Header("Reactive")]
        [Tooltip("How long the avatar must crowd Boop (within minDistance) before he reacts with disgust.")]
        [SerializeField] private float _crowdedReactionDelay = 2f;
        [Tooltip("Cooldown between crowded-disgust reactions so Boop doesn't constantly snipe at the avatar.")]
        [SerializeField] private float _crowdedReactionCooldown = 12f;

        [Header("Out-of-Leash Reactions")]
        [Tooltip("When provided, the companion's face + glow change when the avatar leaves leash range.")]
        [FormerlySerializedAs("_boop")]
        [SerializeField] private CompanionController _companion;

        [Header("Props (designer-authored)")]
        [Tooltip("Pool of props Boop can summon. Each entry is a prefab + how he reacts to it. Leave empty to disable PropSkit picks.")]
        [SerializeField] private CompanionController.CompanionProp[] _props;

        [Header("Debug")]
        [Tooltip("Set this in the inspector at runtime to immediately fire a specific skit. Resets to None after firing. Useful for testing without waiting for the idle threshold.")]
        [SerializeField] private DebugForceSkit _debugForceSkit = DebugForceSkit.None;

        private AvatarHierarchyProvider _hierarchyProvider;
        /// <summary>
        /// Subscription to the provider's ActiveArmature stream, held so OnDisable can dispose it
        /// and stop armature callbacks.
        /// </summary>
        private IDisposable _armatureSubscription;
        private Transform _headTransform;
        private Transform _rootTransform;
        /// <summary>
        /// Root position from the previous measured frame; idle detection uses the speed derived
        /// from it rather than head motion.
        /// </summary>
        private Vector3 _lastRootPosition;
        /// <summary>
        /// SmoothDamp velocity shared by follow, wander and fly-around motion, so momentum carries
        /// across mode switches; it is zeroed on armature change and when the leash is lost.
        /// </summary>
        private Vector3 _followVelocity;
        /// <summary>
        /// True only while a head transform is resolved; without it LateUpdate does nothing beyond
        /// external facing.
        /// </summary>
        private bool _hasTarget;
        private bool _outOfLeash;
        /// <summary>
        /// Suppresses the leash check in StepFollow until the companion is back within _maxDistance
        /// of the head.
        /// </summary>
        private bool _recalling;
        private Vector3 _lastHeadPosition;
        private float _lastAvatarMotionTime;
        /// <summary>
        /// Starting at -999 puts the last jump far in the past, so the first qualifying head rise
        /// is never blocked by the cooldown; _lastCrowdedReaction uses the same start for its
        /// cooldown.
        /// </summary>
        private float _lastJumpTime = -999f;
        /// <summary>
        /// Absolute end time of the current rest or skit phase; 0 means no phase is scheduled,
        /// which TickIdleStateMachine treats as the cue to start a fresh rest period.
        /// </summary>
        private float _phaseEndTime;
        /// <summary>
        /// True while resting between skits, false while a skit is running and may be advanced or
        /// ended.
        /// </summary>
        private bool _restPhase = true;
        /// <summary>
        /// Heading captured when the leash is lost; the search sweep oscillates around it so the
        /// scan does not drift.
        /// </summary>
        private Quaternion _searchBaseRotation;
        private SkitKind _activeSkit;
        private MoodArc _activeArc;
        /// <summary>
        /// Index of the current mood arc trigger; _arcStepEnd is when the next one is due.
        /// </summary>
        private int _arcStep;
        private float _arcStepEnd;
        private WanderMode _activeWander;
        private Vector3 _wanderTarget;
        /// <summary>
        /// Set once InspectAround has played its arrival clip, so the clip is not replayed every
        /// frame inside the 0.4 m radius.
        /// </summary>
        private bool _wanderArrivedActed;
        /// <summary>
        /// Angles in radians around the head in the XZ plane, measured from +X toward +Z; the
        /// fly-around start angle is kept so its vertical bob is phased from the lap's start.
        /// </summary>
        private float _orbitAngle;
        private float _flyAroundStartAngle;
        private PeekStep _peekStep;
        private float _peekStepEnd;
        private CompanionEmotion _peekFace;
        private CompanionController.CompanionProp _activePropDef;
        /// <summary>
        /// -1 means no crowding episode is being timed; otherwise it is the time the head first
        /// came within _minDistance.
        /// </summary>
        private float _crowdedSince = -1f;
        private float _lastCrowdedReaction = -999f;
        /// <summary>
        /// Flicker toggle: while active the companion shows a flicker face until
        /// _nextMicroFlickerTime, then returns to Neutral until the next flicker is due.
        /// </summary>
        private float _nextMicroFlickerTime;
        private bool _microFlickerActive;
        /// <summary>
        /// Remembers that the previous follow tick was out of leash, so the first tick back within
        /// range plays the greeting once.
        /// </summary>
        private bool _wasOutOfLeashLastTick;
        /// <summary>
        /// Next time the LookingFor clip may be retriggered while lost; starting at 0 lets the
        /// first lost tick fire it.
        /// </summary>
        private float _nextLostAnimationRetrigger;
        /// <summary>
        /// While true, LateUpdate applies only FaceToward facing and leaves positioning to MoveTo
        /// calls.
        /// </summary>
        private bool _externalControl;
        /// <summary>
        /// Per-leg MoveTo state: start point and time, current target, duration, and whether a leg
        /// has begun; BeginExternalControl clears _legActive so the next MoveTo starts a leg from
        /// wherever the companion is.
        /// </summary>
        private Vector3 _legStart;
        private Vector3 _legTarget;
        private float _legStartTime;
        private float _legDuration;
        private bool _legActive;
        private Vector3 _externalLookTarget;
        private bool _hasExternalLook;

        /// <summary>
        /// Clip trigger names paired with the face shown while they play; BeginSingleClip picks
        /// uniformly, so each of the twelve entries comes up about 8 percent of the time before
        /// MaybeCurseFace may swap the face.
        /// </summary>
        private static readonly (string clip, CompanionEmotion face)[] SingleClipPool = new[]
        {
            ("Dance0", CompanionEmotion.Happy),
            ("Dance1", CompanionEmotion.Love),
            ("Win", CompanionEmotion.Happy),
            ("Talk", CompanionEmotion.Wonder),
            ("Thumb", CompanionEmotion.Happy),
            ("Pointing", CompanionEmotion.Wonder),
            ("Battle", CompanionEmotion.Evil),
            ("DontKnow", CompanionEmotion.Sleeping),
            ("No", CompanionEmotion.Disgust),
            ("Laught", CompanionEmotion.Happy),
            ("LookingFor", CompanionEmotion.Wonder),
            ("Block", CompanionEmotion.Sleeping),
        };

        // Empty: sleep skits keep Boop in place with the Sleeping face instead of playing FallFront / FallBack.
        private static readonly string[] SleepTriggers = Array.Empty<string>();

        /// <summary>
        /// Shared by the rest-phase flicker and the micro-idle skit, each picking uniformly from
        /// these four faces.
        /// </summary>
        private static readonly CompanionEmotion[] MicroFaceFlickers = new[]
        {
            CompanionEmotion.Wonder,
            CompanionEmotion.Sleeping,
            CompanionEmotion.Happy,
            CompanionEmotion.Sad,
        };

        /// <summary>
        /// One multi-step skit: a face set at the start and an ordered list of animation triggers,
        /// played one per _entertainmentDurationMin seconds.
        /// </summary>
        private readonly struct MoodArc
        {
            public readonly string Name;
            public readonly CompanionEmotion Face;
            public readonly string[] Triggers;

            public MoodArc(string name, CompanionEmotion face, string[] triggers)
            {
                Name = name;
                Face = face;
                Triggers = triggers;
            }
        }

        /// <summary>
        /// Six arcs of three triggers each; with the default 2 s step, every arc runs 6 s.
        /// </summary>
        private static readonly MoodArc[] MoodArcs = new[]
        {
            new MoodArc("Stage Performance", CompanionEmotion.Happy, new[] { "Hello", "Talk", "Win" }),
            new MoodArc("Existential Dip", CompanionEmotion.Sad, new[] { "LookingFor", "Cry", "reset" }),
            new MoodArc("Kayfabe", CompanionEmotion.Evil, new[] { "Battle", "Block", "Thumb" }),
            new MoodArc("Indecision", CompanionEmotion.Sleeping, new[] { "DontKnow", "No", "Pointing" }),
            new MoodArc("Self-Hype", CompanionEmotion.Happy, new[] { "Thumb", "Dance0", "Win" }),
            new MoodArc("Try Not To Cry", CompanionEmotion.Sad, new[] { "DontKnow", "Cry", "Laught" }),
        };

        /// <summary>
        /// Resolves the companion controller from this object or a parent when none is assigned,
        /// clears it to its reset animation with a Neutral face, then subscribes to armature
        /// changes. Without a hierarchy provider it returns before subscribing, so no head is
        /// resolved and the follow and idle logic in LateUpdate never runs.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            if (_companion == null)
            {
                _companion = GetComponent<CompanionController>() ?? GetComponentInParent<CompanionController>();
            }
            _companion?.ResetAnimation();
            _companion?.SetEmotion(CompanionEmotion.Neutral);

            _hierarchyProvider = this.GetSingleInstanceComponent<AvatarHierarchyProvider>();
            if (_hierarchyProvider == null)
            {
                Debug.LogWarning("CompanionFollowAvatar: AvatarHierarchyProvider not found; follow disabled.");
                return;
            }

            _armatureSubscription = _hierarchyProvider.ActiveArmature.Subscribe(OnArmatureChanged);
        }

        /// <summary>
        /// Drops the subscription and the head so LateUpdate stops following; the prop is removed
        /// with the animated despawn here, unlike the instant one used when a skit ends.
        /// </summary>
        protected override void OnDisable()
        {
            _armatureSubscription?.Dispose();
            _armatureSubscription = null;
            _headTransform = null;
            _hasTarget = false;
            _companion?.DespawnProp(animated: true);
            base.OnDisable();
        }

        /// <summary>
        /// Called with each new active armature, possibly null. Resets follow and idle state so
        /// timings from a previous avatar do not carry over: the idle clock restarts now, the next
        /// idle tick begins a fresh rest period, and the skit kind returns to SingleClip so the
        /// wander branch is not taken.
        /// </summary>
        private void OnArmatureChanged(GameObject armature)
        {
            _headTransform = ResolveHead(armature);
            _rootTransform = armature != null ? armature.transform : null;
            _hasTarget = _headTransform != null;
            _followVelocity = Vector3.zero;
            _lastHeadPosition = _headTransform != null ? _headTransform.position : Vector3.zero;
            _lastRootPosition = _rootTransform != null ? _rootTransform.position : Vector3.zero;
            _lastAvatarMotionTime = Time.time;
            _phaseEndTime = 0f;
            _restPhase = true;
            _activeSkit = SkitKind.SingleClip;
            _crowdedSince = -1f;
            _companion?.DespawnProp(animated: true);
        }

        /// <summary>
        /// Tries three sources in turn: the humanoid Head bone from the first Animator found, then
        /// any child transform named Head ignoring case (inactive ones included), then the armature
        /// root itself. A non-null armature therefore always yields a transform, so _hasTarget
        /// becomes true even for rigs without a head bone.
        /// </summary>
        private static Transform ResolveHead(GameObject armature)
        {
            if (armature == null) return null;
            var animator = armature.GetComponentInChildren<Animator>();
            if (animator != null && animator.isHuman)
            {
                var head = animator.GetBoneTransform(HumanBodyBones.Head);
                if (head != null) return head;
            }
            foreach (var t in armature.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(t.name, "Head", StringComparison.OrdinalIgnoreCase)) return t;
            }
            return armature.transform;
        }

        /// <summary>
        /// Clears the lost state and lets StepFollow bring the companion back at boosted speed,
        /// skipping the leash check until it is within _maxDistance. Order matters:
        /// SetLeashed(false) and EndActiveSkit can both set a Neutral face, so the Love face and
        /// Hello clip come last to stay visible.
        /// </summary>
        public void Recall()
        {
            SetLeashed(false);
            _recalling = true;
            EndActiveSkit();
            _companion?.SetEmotion(CompanionEmotion.Love);
            _companion?.PlayAnimation("Hello");
        }

        //  MoveTo advances the companion toward worldPosition along an eased leg whose duration is derived from
        // _autopilotSpeed. The motion starts and stops gently (smootherstep blend along each leg). A genuinely new
        // target (farther than _autopilotNewLegThreshold from the previous one) restarts the leg from Boop's current
        // position; consecutive calls toward the same target just retarget without popping. Facing is not done here.
        public Vector3 Position => transform.position;

        /// <summary>
        /// With the defaults, a 24 m hop at 12 m/s gets a 2 s leg, while a 6 m hop would compute
        /// 0.5 s and is raised to the 0.8 s minimum. The new-target test compares squared distance
        /// against 3 squared, 9, so no square root is needed. Position is written straight from the
        /// curve, so MoveTo must be called every frame for the leg to progress; past the duration
        /// it holds the target.
        /// </summary>
        public void MoveTo(Vector3 worldPosition)
        {
            bool newTarget = (worldPosition - _legTarget).sqrMagnitude > _autopilotNewLegThreshold * _autopilotNewLegThreshold;
            if (!_legActive || newTarget)
            {
                _legStart = transform.position;
                _legStartTime = Time.time;
                float dist = Vector3.Distance(_legStart, worldPosition);
                _legDuration = Mathf.Max(_autopilotMinLegSeconds, dist / Mathf.Max(0.01f, _autopilotSpeed));
                _legActive = true;
            }
            _legTarget = worldPosition;
            // Elapsed fraction of the leg, clamped to 0..1; the first branch guards a zero
            // duration, which can only occur when the minimum leg time is set to zero or less.
            float tRaw = _legDuration <= 0f ? 1f : Mathf.Clamp01((Time.time - _legStartTime) / _legDuration);
            // SmootherStep maps t = 0.25 to about 0.10 and t = 0.5 to 0.5, so the companion covers
            // only a tenth of the distance in the first quarter of the leg and arrives with zero
            // velocity.
            transform.position = Vector3.LerpUnclamped(_legStart, _legTarget, SmootherStep(tRaw));
        }


        // Ease-in-out curve (zero velocity at both ends of each leg).
        private static float SmootherStep(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        // Stores the world position to face each tick while externally controlled. Cleared by BeginExternalControl.
        public void FaceToward(Vector3 worldLookTarget)
        {
            _externalLookTarget = worldLookTarget;
            _hasExternalLook = true;
        }


        // Smoothing toward the stored look target so the companion turns toward it rather than snapping.
        private void ApplyExternalFacing()
        {
            Vector3 dir = _externalLookTarget - transform.position;
            // Skips when the target is within 1 cm, where LookRotation would be given a near-zero
            // direction.
            if (dir.sqrMagnitude <= 0.0001f) return;
            Quaternion desired = Quaternion.LookRotation(dir.normalized, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, desired, 1f - Mathf.Exp(-_rotationSmoothTime * Time.deltaTime));
        }


        /// <summary>
        /// Hands positioning to an outside caller. It clears any previous look target and leg, so
        /// the first MoveTo starts fresh from the current position. It also ends the running skit,
        /// so its face, speech and prop do not persist.
        /// </summary>
        public void BeginExternalControl()
        {
            _externalControl = true;
            _hasExternalLook = false;
            _legActive = false;
            EndActiveSkit();
        }


        /// <summary>
        /// Returns to following through Recall, so the companion flies back at recall speed even
        /// from beyond the leash range and greets with the Hello clip.
        /// </summary>
        public void EndExternalControl()
        {
            _externalControl = false;
            Recall();
        }

        /// <summary>
        /// Per-frame order: jump mirroring before the head position is stored, idle detection from
        /// root speed, the debug force, then either a wander step or the follow step. The wander
        /// branch returns early, so while wandering the leash, recall and crowding logic in
        /// StepFollow does not run.
        /// </summary>
        public void LateUpdate()
        {
            // While externally controlled only the facing is applied; follow, skits, recall and the jump mirror are skipped.
            if (_externalControl)
            {
                if (_hasExternalLook)
                {
                    ApplyExternalFacing();
                }
                return;
            }

            // No resolved head means there is nothing to follow; the external facing above works
            // regardless.
            if (!_hasTarget || _headTransform == null)
            {
                return;
            }

            var head = _headTransform.position;
            float dt = Time.deltaTime;

            // Must run before _lastHeadPosition is overwritten below, because it measures velocity
            // against the previous frame's head height.
            MirrorAvatarJump(head, dt);

            _lastHeadPosition = head;

            float avatarSpeed = MeasureRootSpeed(dt);
            // Stillness is judged from the avatar root, not the head, so looking around does not
            // reset the idle clock. At the 0.05 m/s default, drifting 1 mm per frame at 60 fps is
            // 0.06 m/s and counts as motion.
            bool avatarStill = avatarSpeed <= _idleMotionEpsilon;
            if (!avatarStill)
            {
                // Any avatar motion cancels a running skit.
                if (!_restPhase)
                {
                    EndActiveSkit();
                }
                // Resetting _phaseEndTime to 0 makes the machine open with a full 20 to 60 s rest
                // after the next 30 s of stillness, so with the defaults the first skit begins 50
                // to 90 s after the avatar stops.
                _lastAvatarMotionTime = Time.time;
                _restPhase = true;
                _phaseEndTime = 0f;
            }
            else if (Time.time - _lastAvatarMotionTime >= _idleThreshold)
            {
                TickIdleStateMachine();
            }

            //  debug: consume inspector-driven force-skit. Fires once per press.
            if (_debugForceSkit != DebugForceSkit.None)
            {
                ForceSkit(_debugForceSkit);
                _debugForceSkit = DebugForceSkit.None;
            }

            // Checked after the debug force, so a forced wander starts moving on the same frame.
            if (_activeSkit == SkitKind.Wander && !_restPhase)
            {
                StepWander(head, dt);
                return;
            }

            StepFollow(head);
        }

        /// <summary>
        /// Triggers the companion's Jump clip when the head rises faster than the threshold: 0.06 m
        /// in one 1/60 s frame is 3.6 m/s, above the 3 m/s default. The cooldown stops a rise that
        /// spans several frames from retriggering within 0.6 s, and a zero delta time returns early
        /// to avoid dividing by zero.
        /// </summary>
        private void MirrorAvatarJump(Vector3 head, float dt)
        {
            if (dt <= 0f)
            {
                return;
            }
            float velocity = (head.y - _lastHeadPosition.y) / dt;
            if (velocity > _jumpVelocityThreshold && Time.time - _lastJumpTime > _jumpCooldown)
            {
                _companion?.PlayAnimation("Jump");
                _lastJumpTime = Time.time;
            }
        }

        //  measures the avatar root's speed from its per-frame position delta. Returns 0 if root is missing
        // (head-only avatar configs).
        private float MeasureRootSpeed(float dt)
        {
            if (_rootTransform == null || dt <= 0f)
            {
                return 0f;
            }
            var rootPos = _rootTransform.position;
            float speed = (rootPos - _lastRootPosition).magnitude / dt;
            // Stored after measuring, so the next call compares against this frame's root
            // position.
            _lastRootPosition = rootPos;
            return speed;
        }


        /// <summary>
        /// Runs only on ticks where the avatar has been still past the idle threshold. A zero
        /// _phaseEndTime starts a rest. During rest the micro flicker runs, and during a skit
        /// AdvanceActiveSkit steps mood arcs. When the phase time passes, a finished skit is ended
        /// and followed by a 20 to 60 s rest, and a finished rest begins the next skit, so rests
        /// and skits alternate.
        /// </summary>
        private void TickIdleStateMachine()
        {
            if (_phaseEndTime == 0f)
            {
                _restPhase = true;
                _phaseEndTime = Time.time + UnityEngine.Random.Range(_boredomRestDurationMin, _boredomRestDurationMax);
                MaybeMicroIdleFlicker();
                return;
            }

            if (_restPhase)
            {
                MaybeMicroIdleFlicker();
            }

            if (!_restPhase)
            {
                AdvanceActiveSkit();
            }

            if (Time.time < _phaseEndTime)
            {
                return;
            }

            if (!_restPhase)
            {
                // Ending the skit stops speech and animation, restores Neutral and removes any
                // prop before the rest period starts.
                EndActiveSkit();
                _restPhase = true;
                _activeSkit = SkitKind.SingleClip;
                _phaseEndTime = Time.time + UnityEngine.Random.Range(_boredomRestDurationMin, _boredomRestDurationMax);
                return;
            }

            BeginNextSkit();
        }

        /// <summary>
        /// Leaves the rest phase and resets animation before dispatching, so a leftover clip does
        /// not carry into the new skit; every Begin method below sets its own _phaseEndTime.
        /// </summary>
        private void BeginNextSkit()
        {
            _restPhase = false;
            _companion?.ResetAnimation();

            _activeSkit = PickSkitKind();

            switch (_activeSkit)
            {
                case SkitKind.SingleClip:
                    BeginSingleClip();
                    break;
                case SkitKind.MoodArc:
                    BeginMoodArc();
                    break;
                case SkitKind.Wander:
                    BeginWander();
                    break;
                case SkitKind.MicroIdle:
                    BeginMicroIdleSkit();
                    break;
                case SkitKind.Sleep:
                    BeginSleep();
                    break;
                case SkitKind.Chatter:
                    BeginChatter();
                    break;
            }
        }

        /// <summary>
        /// Weighted roll: a uniform value is scaled by the total, then weights are subtracted in
        /// order until the remainder drops below zero. With the defaults, a value of 0.5 gives
        /// 7.75; minus 4 leaves 3.75, minus 3 leaves 0.75, and minus 3 goes negative, so Wander is
        /// chosen. A roll equal to the total reaches the final Chatter return.
        /// </summary>
        private SkitKind PickSkitKind()
        {
            float totalWeight = _weightSingleClip + _weightMoodArc + _weightWander + _weightMicroIdle + _weightSleep + _weightChatter;
            if (totalWeight <= 0f)
            {
                return SkitKind.SingleClip;
            }

            float roll = UnityEngine.Random.value * totalWeight;
            if ((roll -= _weightSingleClip) < 0f) return SkitKind.SingleClip;
            if ((roll -= _weightMoodArc) < 0f) return SkitKind.MoodArc;
            if ((roll -= _weightWander) < 0f) return SkitKind.Wander;
            if ((roll -= _weightMicroIdle) < 0f) return SkitKind.MicroIdle;
            if ((roll -= _weightSleep) < 0f) return SkitKind.Sleep;
            return SkitKind.Chatter;
        }

        //  debug path. Forces a specific skit immediately, ignoring the random pick + idle threshold.
        //  Format: `_debugForceSkit` is set in the inspector at runtime → picked up next LateUpdate tick → fires the
        //  skit → auto-resets to None. Lets you exercise idle entertainment without waiting 30s of stillness.
        public void ForceSkit(DebugForceSkit which)
        {
            if (which == DebugForceSkit.None) return;

            EndActiveSkit();
            // A false _restPhase marks a skit as running; each Begin call below then sets a
            // non-zero _phaseEndTime.
            _restPhase = false;
            // Backdating the motion time by exactly the threshold keeps the idle state machine
            // ticking while the avatar stays still, so the forced skit is advanced and ended
            // normally instead of waiting for fresh stillness.
            _lastAvatarMotionTime = Time.time - _idleThreshold;

            switch (which)
            {
                case DebugForceSkit.SingleClip:
                    _activeSkit = SkitKind.SingleClip;
                    BeginSingleClip();
                    break;
                case DebugForceSkit.MoodArc:
                    _activeSkit = SkitKind.MoodArc;
                    BeginMoodArc();
                    break;
                case DebugForceSkit.MicroIdle:
                    _activeSkit = SkitKind.MicroIdle;
                    BeginMicroIdleSkit();
                    break;
                case DebugForceSkit.Sleep:
                    _activeSkit = SkitKind.Sleep;
                    BeginSleep();
                    break;
                case DebugForceSkit.Chatter:
                    _activeSkit = SkitKind.Chatter;
                    BeginChatter();
                    break;
                default:
                    // The remaining values are wander variants: the switch maps each to its mode,
                    // falls back to Pace, and bypasses PickWanderMode.
                    _activeSkit = SkitKind.Wander;
                    var mode = which switch
                    {
                        DebugForceSkit.WanderPace => WanderMode.Pace,
                        DebugForceSkit.WanderOrbit => WanderMode.Orbit,
                        DebugForceSkit.WanderInspect => WanderMode.InspectAround,
                        DebugForceSkit.WanderInvestigate => WanderMode.InvestigateOut,
                        DebugForceSkit.WanderMoveAway => WanderMode.MoveAway,
                        DebugForceSkit.WanderFlyAround => WanderMode.FlyAround,
                        DebugForceSkit.WanderPeekAndRetreat => WanderMode.PeekAndRetreat,
                        DebugForceSkit.WanderPropSkit => WanderMode.PropSkit,
                        _ => WanderMode.Pace,
                    };
                    _activeWander = mode;
                    BeginWanderForced();
                    break;
            }
        }

        //  BeginWander variant that skips the random weighted pick — used by ForceSkit when the
        // debug picks a specific wander mode.
        private void BeginWanderForced()
        {
            SeedActiveWanderMode();
        }


        //  weighted wander-mode picker. PropSkit gated on having prop defs (a prop needs to exist to be
        // tossed/fed) and uses its own weight.
        private WanderMode PickWanderMode()
        {
            float propWeight = (_props != null && _props.Length > 0) ? _wanderWeightPropSkit : 0f;
            float totalWeight = _wanderWeightPace + _wanderWeightOrbit + _wanderWeightInspectAround +
                                _wanderWeightInvestigateOut + _wanderWeightMoveAway + _wanderWeightFlyAround +
                                _wanderWeightPeekAndRetreat + propWeight;
            if (totalWeight <= 0f) return WanderMode.Pace;

            // Same subtract-in-order roll as PickSkitKind. PropSkit is last, so when there are no
            // props its zero weight leaves it reachable only by a roll equal to the total, which
            // SeedActiveWanderMode turns back into Pace.
            float roll = UnityEngine.Random.value * totalWeight;
            if ((roll -= _wanderWeightPace) < 0f) return WanderMode.Pace;
            if ((roll -= _wanderWeightOrbit) < 0f) return WanderMode.Orbit;
            if ((roll -= _wanderWeightInspectAround) < 0f) return WanderMode.InspectAround;
            if ((roll -= _wanderWeightInvestigateOut) < 0f) return WanderMode.InvestigateOut;
            if ((roll -= _wanderWeightMoveAway) < 0f) return WanderMode.MoveAway;
            if ((roll -= _wanderWeightFlyAround) < 0f) return WanderMode.FlyAround;
            if ((roll -= _wanderWeightPeekAndRetreat) < 0f) return WanderMode.PeekAndRetreat;
            return WanderMode.PropSkit;
        }

        /// <summary>
        /// Plays one random clip with its paired face, possibly cursed, and schedules the skit to
        /// end after 2 to 4 s by default; the end time is not tied to the clip's length.
        /// </summary>
        private void BeginSingleClip()
        {
            var pick = SingleClipPool[UnityEngine.Random.Range(0, SingleClipPool.Length)];
            var face = MaybeCurseFace(pick.face);
            _companion?.SetEmotion(face);
            _companion?.PlayAnimation(pick.clip);
            _phaseEndTime = Time.time + UnityEngine.Random.Range(_entertainmentDurationMin, _entertainmentDurationMax);
        }

        /// <summary>
        /// Starts at step 0 and sets the arc's face once, after the curse check. The next step and
        /// the whole phase are scheduled in multiples of _entertainmentDurationMin. With three
        /// triggers and 2 s, steps fire at 0, 2 and 4 s and the phase ends at 6 s, where
        /// TickIdleStateMachine ends it.
        /// </summary>
        private void BeginMoodArc()
        {
            _activeArc = MoodArcs[UnityEngine.Random.Range(0, MoodArcs.Length)];
            _arcStep = 0;
            var face = MaybeCurseFace(_activeArc.Face);
            _companion?.SetEmotion(face);
            _companion?.PlayAnimation(_activeArc.Triggers[0]);
            ApplySpeakingForArcStep(_activeArc.Triggers[0]);
            _arcStepEnd = Time.time + _entertainmentDurationMin;

            float totalDuration = _activeArc.Triggers.Length * _entertainmentDurationMin;
            _phaseEndTime = Time.time + totalDuration;
        }

        /// <summary>
        /// Only mood arcs have steps. Once the step time passes, it increments the index and plays
        /// the next trigger. After the last trigger the index stays at or past the end and later
        /// calls return early, leaving the phase timer to close the arc.
        /// </summary>
        private void AdvanceActiveSkit()
        {
            if (_activeSkit != SkitKind.MoodArc)
            {
                return;
            }
            if (Time.time < _arcStepEnd)
            {
                return;
            }

            _arcStep++;
            if (_arcStep >= _activeArc.Triggers.Length)
            {
                return;
            }

            _companion?.PlayAnimation(_activeArc.Triggers[_arcStep]);
            ApplySpeakingForArcStep(_activeArc.Triggers[_arcStep]);
            _arcStepEnd = Time.time + _entertainmentDurationMin;
        }

        // Talk-themed arcs flip the companion's Speaking blend on so the mouth plays alongside the Talk body clip.
        // Non-Talk steps turn Speaking off.
        private void ApplySpeakingForArcStep(string trigger)
        {
            if (_companion == null) return;
            if (string.Equals(trigger, "Talk", StringComparison.Ordinal))
            {
                _companion.StartSpeaking();
            }
            else
            {
                _companion.StopSpeaking();
            }
        }

        /// <summary>
        /// Sleep plays no clip: animation is reset and the Sleeping face is held for 20 to 40 s by
        /// default.
        /// </summary>
        private void BeginSleep()
        {
            _companion?.ResetAnimation();
            _companion?.SetEmotion(CompanionEmotion.Sleeping);
            _phaseEndTime = Time.time + UnityEngine.Random.Range(_sleepDurationMin, _sleepDurationMax);
        }

        //  fires a face flicker followed by the Talk clip so the skit reads as Boop offering a silly response
        // rather than just toggling his mood face.
        private void BeginMicroIdleSkit()
        {
            var face = MicroFaceFlickers[UnityEngine.Random.Range(0, MicroFaceFlickers.Length)];
            _companion?.SetEmotion(face);
            _companion?.PlayAnimation("Talk");
            // The shortest skit, lasting from half to all of _entertainmentDurationMin: 1 to 2 s
            // by default.
            _phaseEndTime = Time.time + UnityEngine.Random.Range(_entertainmentDurationMin * 0.5f, _entertainmentDurationMin);
        }

        //  Boop talks to himself — fires Speaking + Talk + a Wonder or Happy face.
        private void BeginChatter()
        {
            // 60 percent Wonder, 40 percent Happy. Speaking stays on until EndActiveSkit stops it
            // when the phase ends or the avatar moves.
            var face = UnityEngine.Random.value < 0.6f ? CompanionEmotion.Wonder : CompanionEmotion.Happy;
            _companion?.SetEmotion(face);
            _companion?.StartSpeaking();
            _companion?.PlayAnimation("Talk");
            _phaseEndTime = Time.time + UnityEngine.Random.Range(_chatterDurationMin, _chatterDurationMax);
        }

        //  wander rolls a random mode and seeds the target. Each mode has its own motion drive in
        // StepWander; this just dispatches.
        private void BeginWander()
        {
            _activeWander = PickWanderMode();
            SeedActiveWanderMode();
        }

        /// <summary>
        /// Sets the chosen wander mode's face, clips and target, and the skit length. The length
        /// defaults to 4 to 8 s (one to two times _entertainmentDurationMax) unless the mode
        /// overrides it. It reads _headTransform without a null check, so it relies on LateUpdate
        /// having confirmed a head first. Velocity is not reset, so the companion eases out of
        /// whatever motion it had.
        /// </summary>
        private void SeedActiveWanderMode()
        {
            _wanderArrivedActed = false;
            var head = _headTransform.position;
            float dur = UnityEngine.Random.Range(_entertainmentDurationMax, _entertainmentDurationMax * 2f);

            switch (_activeWander)
            {
                case WanderMode.Pace:
                    _companion?.SetEmotion(CompanionEmotion.Wonder);
                    _wanderTarget = PickWanderTarget(head, _wanderMinRadius, _wanderRadius);
                    break;

                case WanderMode.Orbit:
                    _companion?.SetEmotion(CompanionEmotion.Neutral);
                    // Starts the orbit angle at the companion's current bearing from the head, so
                    // the circle in StepWander begins where it already is instead of jumping.
                    _orbitAngle = Mathf.Atan2(transform.position.z - head.z, transform.position.x - head.x);
                    break;

                case WanderMode.InspectAround:
                    _companion?.SetEmotion(CompanionEmotion.Wonder);
                    _wanderTarget = PickWanderTarget(head, _wanderRadius * 0.7f, _wanderRadius * 1.2f);
                    break;

                case WanderMode.InvestigateOut:
                    _companion?.SetEmotion(CompanionEmotion.Sad);
                    _companion?.PlayAnimation("LookingFor");
                    // Targets a ring at 40 to 60 percent of the leash range, 10 to 15 m by
                    // default, the farthest wander; its duration is 2.5 times the max
                    // entertainment time, 10 s by default.
                    _wanderTarget = PickWanderTarget(head, _leashRange * 0.4f, _leashRange * 0.6f);
                    dur = _entertainmentDurationMax * 2.5f;
                    break;

                case WanderMode.MoveAway:
                    _companion?.SetEmotion(CompanionEmotion.Wonder);
                    // Pushes further out along the companion's current horizontal bearing from the
                    // head, by 2.5 to 3.75 m by default, and uses a random bearing if it sits
                    // directly above or below the head.
                    var away = transform.position - head;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.001f)
                    {
                        float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                        away = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    }
                    away.Normalize();
                    float bonus = UnityEngine.Random.Range(_wanderRadius, _wanderRadius * 1.5f);
                    _wanderTarget = head + away * bonus + Vector3.up * _heightOffset;
                    dur = _entertainmentDurationMax * 1.5f;
                    break;

                case WanderMode.FlyAround:
                    _companion?.SetEmotion(UnityEngine.Random.value < 0.5f ? CompanionEmotion.Happy : CompanionEmotion.Surprise);
                    _companion?.PlayAnimation(UnityEngine.Random.value < 0.5f ? "Win" : "Laught");
                    _flyAroundStartAngle = Mathf.Atan2(transform.position.z - head.z, transform.position.x - head.x);
                    _orbitAngle = _flyAroundStartAngle;
                    // Covers the configured laps: 2 laps at 180 degrees per second is 4 s, plus
                    // 0.5 s of slack; the angular speed is floored at 1 to keep the division
                    // finite.
                    dur = (_flyAroundLaps * 360f / Mathf.Max(_flyAroundAngularSpeed, 1f)) + 0.5f;
                    break;

                case WanderMode.PeekAndRetreat:
                    _peekFace = PickPeekFace();
                    _companion?.SetEmotion(_peekFace);
                    _peekStep = PeekStep.Approach;
                    _peekStepEnd = Time.time + _entertainmentDurationMin;
                    _wanderTarget = ComputePeekApproachTarget(head);
                    // Approach, hold and retreat add up to 2 + 1.5 + 2 = 5.5 s by default; the
                    // retreat step has no end time of its own and is closed by the phase timer.
                    dur = _entertainmentDurationMin + _peekHoldDuration + _entertainmentDurationMin;
                    break;

                case WanderMode.PropSkit:
                    if (_props == null || _props.Length == 0)
                    {
                        //  no prop pool wired — fall back to Pace so the idle still does *something*.
                        _activeWander = WanderMode.Pace;
                        _companion?.SetEmotion(CompanionEmotion.Wonder);
                        _wanderTarget = PickWanderTarget(head, _wanderMinRadius, _wanderRadius);
                    }
                    else
                    {
                        // Spawns a random prop relative to this transform with the default offset,
                        // 0.1 m up and 0.6 m forward. It plays the prop's optional trigger and
                        // face and holds the current position. The skit lasts the prop's lifetime,
                        // but no less than _entertainmentDurationMin.
                        _activePropDef = _props[UnityEngine.Random.Range(0, _props.Length)];
                        var spawnOffset = new Vector3(0f, _propDefaultUpOffset, _propDefaultForwardOffset);
                        _companion?.SpawnProp(_activePropDef, transform, spawnOffset);
                        if (!string.IsNullOrEmpty(_activePropDef.AnimatorTrigger))
                        {
                            _companion?.PlayAnimation(_activePropDef.AnimatorTrigger);
                        }
                        _companion?.SetEmotion(_activePropDef.Face);
                        _wanderTarget = transform.position;
                        dur = Mathf.Max(_activePropDef.Lifetime, _entertainmentDurationMin);
                    }
                    break;
            }

            _phaseEndTime = Time.time + dur;
        }

        /// <summary>
        /// Picks a uniform random bearing and a radius within the requested band. The band is
        /// pushed to start at least 0.1 m beyond _maxDistance and to be at least 0.5 m wide. With
        /// the defaults, Pace asks for 1.2 to 2.5 m and gets 1.6 to 2.5 m; a request of 1.2 to 1.5
        /// m would become 1.6 to 2.1 m. Height is head height plus _heightOffset.
        /// </summary>
        private Vector3 PickWanderTarget(Vector3 head, float minRadius, float maxRadius)
        {
            float effMin = Mathf.Max(minRadius, _maxDistance + 0.1f);
            float effMax = Mathf.Max(maxRadius, effMin + 0.5f);
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            float radius = UnityEngine.Random.Range(effMin, effMax);
            var x = Mathf.Cos(angle) * radius;
            var z = Mathf.Sin(angle) * radius;
            return new Vector3(head.x + x, head.y + _heightOffset, head.z + z);
        }

        /// <summary>
        /// Cumulative thresholds give 35 percent Wonder, 30 percent Sleeping, 20 percent Love and
        /// 15 percent Disgust.
        /// </summary>
        private CompanionEmotion PickPeekFace()
        {
            float r = UnityEngine.Random.value;
            if (r < 0.35f) return CompanionEmotion.Wonder;
            if (r < 0.65f) return CompanionEmotion.Sleeping;
            if (r < 0.85f) return CompanionEmotion.Love;
            return CompanionEmotion.Disgust;
        }

        /// <summary>
        /// Returns the point _peekDistance from the head, at exact head height, along the
        /// horizontal direction from head to companion, so the approach comes in from the side the
        /// companion already occupies. Directly above or below the head it uses the avatar root's
        /// forward instead, or world forward when there is no root.
        /// </summary>
        private Vector3 ComputePeekApproachTarget(Vector3 head)
        {
            var away = transform.position - head;
            away.y = 0f;
            if (away.sqrMagnitude < 0.001f)
            {
                away = _rootTransform != null ? _rootTransform.forward : Vector3.forward;
            }
            Vector3 towardHead = away.normalized;
            return new Vector3(
                head.x + towardHead.x * _peekDistance,
                head.y,
                head.z + towardHead.z * _peekDistance);
        }

        /// <summary>
        /// Shared teardown for skits, recall and external control: stops speech, resets animation,
        /// restores Neutral and removes any prop without the despawn animation.
        /// </summary>
        private void EndActiveSkit()
        {
            // StopSpeaking runs before ResetAnimation so the speech mouth is cleared before the animation reset.
            _companion?.StopSpeaking();
            _companion?.ResetAnimation();
            _companion?.SetEmotion(CompanionEmotion.Neutral);
            _companion?.DespawnProp(animated: false);
        }

        /// <summary>
        /// Advances the active wander mode by one frame, then turns the companion according to the
        /// mode. Every mode moves through DriveTo's slow SmoothDamp except FlyAround, which uses
        /// its own tighter smoothing and speed cap.
        /// </summary>
        private void StepWander(Vector3 head, float dt)
        {
            // Drive position toward each mode's target.
            switch (_activeWander)
            {
                case WanderMode.Pace:
                {
                    DriveTo(_wanderTarget);
                    // Pace picks a new point in the wander band each time it comes within 0.3 m,
                    // and keeps doing so until the phase ends.
                    if (Vector3.Distance(transform.position, _wanderTarget) < 0.3f)
                    {
                        _wanderTarget = PickWanderTarget(head, _wanderMinRadius, _wanderRadius);
                    }
                    break;
                }

                case WanderMode.Orbit:
                {
                    // At 30 degrees per second a lap takes 12 s, on a circle of radius
                    // _maxDistance around the head, 1.5 m by default.
                    _orbitAngle += _orbitAngularSpeed * Mathf.Deg2Rad * dt;
                    var orbitTarget = new Vector3(
                        head.x + Mathf.Cos(_orbitAngle) * _maxDistance,
                        head.y + _heightOffset,
                        head.z + Mathf.Sin(_orbitAngle) * _maxDistance);
                    DriveTo(orbitTarget);
                    break;
                }

                case WanderMode.InspectAround:
                {
                    DriveTo(_wanderTarget);
                    if (!_wanderArrivedActed && Vector3.Distance(transform.position, _wanderTarget) < 0.4f)
                    {
                        _companion?.PlayAnimation("Pointing");
                        _wanderArrivedActed = true;
                    }
                    break;
                }

                case WanderMode.InvestigateOut:
                {
                    DriveTo(_wanderTarget);
                    break;
                }

                case WanderMode.MoveAway:
                {
                    DriveTo(_wanderTarget);
                    break;
                }

                case WanderMode.FlyAround:
                {
                    // Fast angular drive — Boop circles the head for the skit's duration.
                    _orbitAngle += _flyAroundAngularSpeed * Mathf.Deg2Rad * dt;
                    // The bob is measured from the lap's start angle and doubled, so it makes two
                    // up-and-down cycles per lap, swinging 0.4 m by default.
                    float bob = Mathf.Sin((_orbitAngle - _flyAroundStartAngle) * 2f) * _flyAroundBobAmplitude;
                    var flyTarget = new Vector3(
                        head.x + Mathf.Cos(_orbitAngle) * _flyAroundRadius,
                        head.y + _heightOffset + _flyAroundHeightAboveHead + bob,
                        head.z + Mathf.Sin(_orbitAngle) * _flyAroundRadius);
                    transform.position = Vector3.SmoothDamp(transform.position, flyTarget, ref _followVelocity,
                        _flyAroundSmoothTime, _flyAroundSpeed);
                    break;
                }

                case WanderMode.PropSkit:
                {
                    DriveTo(_wanderTarget);
                    break;
                }

                case WanderMode.PeekAndRetreat:
                {
                    // Approach and Hold both recompute the peek point every tick, so it follows a
                    // moving head; Retreat backs out to _maxDistance + 0.3 m, 1.8 m by default, on
                    // the companion's current side.
                    if (_peekStep == PeekStep.Approach)
                    {
                        _wanderTarget = ComputePeekApproachTarget(head);
                    }
                    else if (_peekStep == PeekStep.Hold)
                    {
                        _wanderTarget = ComputePeekApproachTarget(head);
                    }
                    else
                    {
                        var away = transform.position - head;
                        away.y = 0f;
                        if (away.sqrMagnitude < 0.001f) away = Vector3.forward;
                        Vector3 awayDir = away.normalized;
                        _wanderTarget = new Vector3(
                            head.x + awayDir.x * (_maxDistance + 0.3f),
                            head.y + _heightOffset,
                            head.z + awayDir.z * (_maxDistance + 0.3f));
                    }
                    DriveTo(_wanderTarget);

                    // Steps advance on time alone, not on arrival: Approach lasts
                    // _entertainmentDurationMin and Hold lasts _peekHoldDuration. Setting the peek
                    // face again at Hold restores it if something else changed it.
                    if (Time.time >= _peekStepEnd)
                    {
                        if (_peekStep == PeekStep.Approach)
                        {
                            _peekStep = PeekStep.Hold;
                            _peekStepEnd = Time.time + _peekHoldDuration;
                            _companion?.SetEmotion(_peekFace);
                        }
                        else if (_peekStep == PeekStep.Hold)
                        {
                            _peekStep = PeekStep.Retreat;
                            _peekStepEnd = Time.time + _entertainmentDurationMin;
                        }
                    }
                    break;
                }
            }

            // Rotation in idle (gentle willful look). Each mode picks its own look direction.
            Vector3 lookDir = _wanderTarget - transform.position;
            switch (_activeWander)
            {
                case WanderMode.Orbit:
                case WanderMode.PeekAndRetreat:
                    lookDir = head - transform.position;
                    break;
                case WanderMode.FlyAround:
                    // Face perpendicular to the radius — he's spinning around the head, body roughly tangent.
                    lookDir = new Vector3(-Mathf.Sin(_orbitAngle), 0f, Mathf.Cos(_orbitAngle));
                    break;
                case WanderMode.PropSkit:
                    // Don't rotate during the prop hold — let the prop be the focus.
                    return;
            }
            // Skips near-zero directions, such as when the companion sits on its target or on the
            // head.
            if (lookDir.sqrMagnitude > 0.0001f)
            {
                var desired = Quaternion.LookRotation(lookDir.normalized, Vector3.up);
                transform.rotation = Quaternion.Slerp(transform.rotation, desired, 1f - Mathf.Exp(-_rotationSmoothTime * dt));
            }
        }

        /// <summary>
        /// Moves toward the point with the wander smoothing and speed cap, 0.8 s and 2 m/s by
        /// default, sharing _followVelocity with follow motion.
        /// </summary>
        private void DriveTo(Vector3 desired)
        {
            transform.position = Vector3.SmoothDamp(transform.position, desired, ref _followVelocity,
                _wanderSmoothTime, _wanderSpeed);
        }

        /// <summary>
        /// Keeps the companion in a band around the head. Beyond _maxDistance it is pulled in to
        /// that radius at head height plus _heightOffset; inside _minDistance it is pushed out to
        /// that radius. In between it targets its own position, so the damped velocity dies down.
        /// Beyond the leash range, unless recalling, it stops and scans instead. Every tick that is
        /// not lost ends by turning toward the head.
        /// </summary>
        private void StepFollow(Vector3 head)
        {
            var self = transform.position;
            var toBoop = self - head;
            float distance = toBoop.magnitude;

            // Recall ends once the companion is back within the follow radius; until then the
            // leash check below is skipped however far away it is.
            if (_recalling && distance <= _maxDistance)
            {
                _recalling = false;
            }

            // Lost: there is no position update this tick, only the search sweep and the
            // reasserted sad state, so the companion stays where it was left.
            if (!_recalling && distance > _leashRange)
            {
                SetLeashed(true);
                ApplySearchRotation();
                ReassertLostState();
                _wasOutOfLeashLastTick = true;
                return;
            }

            // The first tick back within the leash after being lost plays a one-off Love greeting.
            if (_wasOutOfLeashLastTick && distance <= _leashRange)
            {
                _companion?.SetEmotion(CompanionEmotion.Love);
                _companion?.PlayAnimation("Hello");
            }
            _wasOutOfLeashLastTick = false;

            SetLeashed(false);

            bool reactingToCrowd = false;
            Vector3 targetPos;
            if (distance > _maxDistance)
            {
                // Unit direction from head to companion, with +X as the fallback when they
                // coincide, so the target stays on the side the companion already occupies.
                Vector3 dir = distance > 0.0001f ? toBoop / distance : Vector3.right;
                targetPos = head + dir * _maxDistance;
                targetPos.y = head.y + _heightOffset;
                reactingToCrowd = true;
            }
            else if (distance < _minDistance)
            {
                Vector3 dir = distance > 0.0001f ? toBoop / distance : Vector3.right;
                // Too close: the companion is pushed out to _minDistance along the same line,
                // without the height offset used when catching up, and crowding timing begins.
                targetPos = head + dir * _minDistance;
                reactingToCrowd = true;
                ReactToCrowding();
            }
            else
            {
                targetPos = self;
                // Inside the comfortable band crowding is over, so its timer resets.
                _crowdedSince = -1f;
            }

            // reactingToCrowd is true in both outer bands, so the bob is added only while the
            // companion is being pulled in or pushed out, never while it rests in the band.
            if (reactingToCrowd)
            {
                float tOffset = Mathf.Sin(Time.time * _bobFrequency * Mathf.PI * 2f) * _bobAmplitude;
                targetPos.y += tOffset;
            }

            float effMaxSpeed = _maxFollowSpeed;
            float effSmoothTime = _followSmoothTime;
            if (_recalling)
            {
                // Hybrid distance-shaped recall: high multiplier when far away, eases back to 1x as Boop closes the gap.
                float overshoot = Mathf.Max(0f, distance - _maxDistance);
                // With the defaults, at 9.5 m the overshoot past 1.5 m is 8 m and t is 1, so the
                // cap is 6 x 25 = 150 m/s and the smooth time is 0.5 x 0.1 = 0.05 s. At 5.5 m the
                // overshoot is 4 m and t is 0.5, giving 78 m/s and 0.275 s.
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(overshoot / Mathf.Max(_recallEaseDistance, 0.01f)));
                effMaxSpeed = Mathf.Lerp(_maxFollowSpeed, _maxFollowSpeed * _recallSpeedMultiplier, t);
                effSmoothTime = Mathf.Lerp(_followSmoothTime, _followSmoothTime * _recallSmoothTimeMultiplier, t);
            }

            transform.position = Vector3.SmoothDamp(self, targetPos, ref _followVelocity, effSmoothTime, effMaxSpeed);

            var toHead = head - transform.position;
            if (toHead.sqrMagnitude > 0.0001f)
            {
                var desired = Quaternion.LookRotation(toHead.normalized, Vector3.up);
                transform.rotation = Quaternion.Slerp(transform.rotation, desired, 1f - Mathf.Exp(-_rotationSmoothTime * Time.deltaTime));
            }
        }

        /// <summary>
        /// Called each tick the head is inside _minDistance. Once the 12 s cooldown has passed, the
        /// first call starts a timer, and a call 2 s later plays the Disgust face with the No clip
        /// and clears the timer. The timer also clears whenever the companion is back in the
        /// comfortable band. Without a controller nothing is timed.
        /// </summary>
        private void ReactToCrowding()
        {
            if (_companion == null) return;
            if (Time.time - _lastCrowdedReaction < _crowdedReactionCooldown) return;
            if (_crowdedSince < 0f)
            {
                _crowdedSince = Time.time;
                return;
            }
            if (Time.time - _crowdedSince < _crowdedReactionDelay) return;

            _companion.SetEmotion(CompanionEmotion.Disgust);
            _companion.PlayAnimation("No");
            _lastCrowdedReaction = Time.time;
            _crowdedSince = -1f;
        }

        //  brief face flicker during rest rolls. Animation stays Idle.
        private void MaybeMicroIdleFlicker()
        {
            if (_companion == null) return;
            if (_outOfLeash) return;

            // Alternates two timed states: a random flicker face held 0.4 to 1.2 s, then Neutral
            // for 4 to 10 s. It is skipped while lost so it cannot replace the sad face.
            if (Time.time < _nextMicroFlickerTime) return;

            if (!_microFlickerActive)
            {
                var pick = MicroFaceFlickers[UnityEngine.Random.Range(0, MicroFaceFlickers.Length)];
                _companion.SetEmotion(pick);
                _microFlickerActive = true;
                _nextMicroFlickerTime = Time.time + UnityEngine.Random.Range(0.4f, 1.2f);
            }
            else
            {
                _companion.SetEmotion(CompanionEmotion.Neutral);
                _microFlickerActive = false;
                _nextMicroFlickerTime = Time.time + UnityEngine.Random.Range(4f, 10f);
            }
        }

        //  cursed pairing — occasionally swap a positive face for a Sleeping or Evil one for read-funny comedy.
        // Rare by default; only applied to Single and MoodArc skit initial pairings, not followup steps.
        private CompanionEmotion MaybeCurseFace(CompanionEmotion intended)
        {
            // With the 0.05 default, about one call in twenty reaches the swap. Only Happy and
            // Love are changed, split evenly between Evil and Sleeping; other faces pass through
            // unchanged.
            if (UnityEngine.Random.value >= _cursedPairingChance) return intended;

            return intended switch
            {
                CompanionEmotion.Happy or CompanionEmotion.Love
                    => UnityEngine.Random.value < 0.5f ? CompanionEmotion.Evil : CompanionEmotion.Sleeping,
                _ => intended,
            };
        }

        /// <summary>
        /// Acts only when the state changes. Losing the leash sets the sad face and the LookingFor
        /// clip, stops momentum and captures the current heading as the search base; regaining it
        /// restores Neutral.
        /// </summary>
        private void SetLeashed(bool outOfLeash)
        {
            if (_outOfLeash == outOfLeash) return;
            _outOfLeash = outOfLeash;

            if (_companion == null) return;
            if (outOfLeash)
            {
                _companion.SetEmotion(CompanionEmotion.Sad);
                _companion.PlayAnimation("LookingFor");
                _followVelocity = Vector3.zero;
                _searchBaseRotation = transform.rotation;
            }
            else
            {
                _companion.SetEmotion(CompanionEmotion.Neutral);
            }
        }

        private void ApplySearchRotation()
        {
            //  Smooth left-right yaw oscillation around the captured base rotation. Freezing the base while
            //  the oscillation runs prevents drift — Boop's scanning visibly pivots around a stable heading.
            float yawOffset = Mathf.Sin(Time.time * _searchYawSpeed * Mathf.Deg2Rad) * _searchYawAmplitude;
            // The phase comes from absolute time, so at 45 degrees per second of phase one full
            // plus-or-minus 70 degree sweep takes 8 s; the slerp rate of 6 smooths the turn toward
            // each swept heading.
            var swept = _searchBaseRotation * Quaternion.Euler(0f, yawOffset, 0f);
            transform.rotation = Quaternion.Slerp(transform.rotation, swept, 1f - Mathf.Exp(-6f * Time.deltaTime));
        }

        //  keeps the lost/sad face + LookingFor animation reassigned during out-of-leash so
        // any other system that sneaks an emotion change or trigger in doesn't steal Boop back to chatter.
        private void ReassertLostState()
        {
            if (_companion == null) return;
            _companion.SetEmotion(CompanionEmotion.Sad);
            // The sad face is set on every lost tick, but the clip only every
            // _lostAnimationRetriggerInterval seconds, 4 s by default, so it is not restarted each
            // frame.
            if (Time.time >= _nextLostAnimationRetrigger)
            {
                _companion.PlayAnimation("LookingFor");
                _nextLostAnimationRetrigger = Time.time + _lostAnimationRetriggerInterval;
            }
        }

        //  debug enum mirror SkitKind + WanderMode so the inspector button can force any specific
        // skit, not just the wander category. None is the default no-op state.
        public enum DebugForceSkit
        {
            None,
            SingleClip,
            MoodArc,
            MicroIdle,
            Sleep,
            Chatter,
            WanderPace,
            WanderOrbit,
            WanderInspect,
            WanderInvestigate,
            WanderMoveAway,
            WanderFlyAround,
            WanderPeekAndRetreat,
            WanderPropSkit,
        }

        /// <summary>
        /// Top-level idle skit categories, in the same order in which PickSkitKind's roll tests
        /// their weights.
        /// </summary>
        private enum SkitKind { SingleClip, MoodArc, Wander, MicroIdle, Sleep, Chatter }
        /// <summary>
        /// Wander motions, in the same order in which PickWanderMode tests their weights, with
        /// PropSkit last.
        /// </summary>
        private enum WanderMode { Pace, Orbit, InspectAround, InvestigateOut, MoveAway, FlyAround, PeekAndRetreat, PropSkit }
        /// <summary>
        /// PeekAndRetreat sub-steps, advanced by time in StepWander; Retreat lasts until the skit's
        /// phase ends.
        /// </summary>
        private enum PeekStep { Approach, Hold, Retreat }
    }
}
