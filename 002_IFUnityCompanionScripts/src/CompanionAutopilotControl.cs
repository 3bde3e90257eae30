namespace IF.Unity.Companion.Scripts
{
    using IF.Unity.Engine.Scripts;
    using UnityEngine;

    /// <summary>
    /// The single lever for Companion autopilot. Activate it and Companion is driven hands-free
    /// from one point of interest to the next. Deactivate and the user gets control back.
    ///
    /// Owns the <see cref="CompanionAutopilotPlanner"/> and seeds it with the two mechanics (mover +
    /// provider) plus <see cref="CompanionAutopilotSettings"/>. Drives it from the activation edge and
    /// from <see cref="Update"/> while active. Assigns the planner's <see cref="CompanionAutopilotPlanner.Log"/>
    /// to <see cref="Debug.Log"/> so the planner stays Unity-free.
    /// </summary>
    /// <remarks>
    /// POI catalog: SP-059. Provider seam: <see cref="IPointOfInterestProvider"/>.
    /// </remarks>
    public class CompanionAutopilotControl : StrictMonoBehaviour, IUpdateBehaviour, IValidateBehaviour
    {
        /// <summary>
        /// The companion to drive. Defaults to a CompanionFollowAvatar on the same GameObject.
        /// </summary>
        [Tooltip("The companion to drive. Defaults to a CompanionFollowAvatar on the same GameObject.")]
        [SerializeField] private CompanionFollowAvatar _companion;

        /// <summary>
        /// A component implementing IPointOfInterestProvider (e.g. the live telemetry provider).
        /// Drop it here in the Inspector, or assign Provider in code. If neither is set, the
        /// autopilot stays in the scenic-overview fallback.
        /// </summary>
        [Tooltip("A component implementing IPointOfInterestProvider (e.g. the live telemetry provider). Drop it here in the Inspector, or assign Provider in code. If neither is set, the autopilot stays in the scenic-overview fallback.")]
        [SerializeField] private MonoBehaviour _providerBehaviour;

        /// <summary>
        /// These values are copied into a new settings object on each Activate, so edits made while
        /// active take effect only after the next Deactivate and Activate.
        /// </summary>
        [Header("Tunables (SP-059 POI catalog §3)")]
        [SerializeField] private float _arrivalDistance = 1.5f;

        [SerializeField] private float _travelTimeoutSeconds = 12f;

        [Tooltip("Seconds Companion pauses at a healthy service to admire it (healthy-grid tour).")]
        [SerializeField] private float _admireDwellSeconds = 3f;

        /// <summary>
        /// Non-null only while active. Deactivate drops the planner and Activate always builds a
        /// fresh one.
        /// </summary>
        private CompanionAutopilotPlanner _planner;
        private bool _active;

        /// <inheritdoc cref="IPointOfInterestProvider"/>
        public IPointOfInterestProvider Provider { get; set; }

        /// <summary>True while autopilot is driving (between Activate and Deactivate).</summary>
        public bool IsActive => _active;

        protected override void Awake()
        {
            // Runs before the fallbacks below.
            base.Awake();

            if (_companion == null)
            {
                // Only fills an empty slot, so an explicit Inspector assignment wins over a
                // sibling component.
                _companion = GetComponent<CompanionFollowAvatar>();
            }

            // Accept an IPointOfInterestProvider assigned in the Inspector. This only fires when
            // Provider is still unset, so a Provider assigned in code is never overwritten.
            if (Provider == null && _providerBehaviour is IPointOfInterestProvider provider)
            {
                Provider = provider;
            }
        }

        public void OnValidate()
        {
            // Catch the mistake of assigning a non-provider MonoBehaviour to the Inspector slot
            // at edit time, before the user enters play mode and the failure mode silently
            // becomes "no autopilot" instead of an obvious red Inspector field.
            if (_providerBehaviour != null && _providerBehaviour is not IPointOfInterestProvider)
            {
                Debug.LogWarning("CompanionAutopilotControl: assigned _providerBehaviour does not implement IPointOfInterestProvider; clearing it.", this);
                _providerBehaviour = null;
            }
        }

        /// <summary>
        /// Activation edge. Builds the planner and starts driving. Re-entrancy while already
        /// active is a no-op so the edge can be wired to repeated invocations safely.
        /// </summary>
        public void Activate()
        {
            // Missing companion or provider makes Activate return silently with IsActive still
            // false, so callers should check IsActive afterwards.
            if (_active || _companion == null || Provider == null)
            {
                return;
            }

            _planner = new CompanionAutopilotPlanner(
                mover: _companion,
                provider: Provider,
                settings: new CompanionAutopilotSettings
                {
                    ArrivalDistance = _arrivalDistance,
                    TravelTimeoutSeconds = _travelTimeoutSeconds,
                    AdmireDwellSeconds = _admireDwellSeconds,
                })
            {
                // Passing this as the log context lets a console entry select this component.
                Log = message => Debug.Log($"[CompanionAutopilotControl] {message}", this),
            };

            // Start seizes the mover and picks the first target before Update is allowed to tick.
            _planner.Start(Time.time);
            _active = true;
        }

        /// <summary>Deactivation edge. Releases the mover so gaze + idle resume on their own.</summary>
        public void Deactivate()
        {
            if (!_active)
            {
                return;
            }

            // Stop releases the mover before the planner is dropped. Without it, external control
            // would stay held.
            _planner.Stop();
            _planner = null;
            _active = false;
        }

        /// <inheritdoc cref="IUpdateBehaviour"/>
        public void Update()
        {
            if (_active)
            {
                _planner.Tick(Time.time);
            }
        }
    }
}
