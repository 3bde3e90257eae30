/*
 * Switches the app into an unattended exploration mode and back. Three inputs feed
 * IdleExplorationStateMachine: the long-idle signal, the persisted always-on pin, and an
 * access-denied suppression driven by the enter provider. The state machine's enter and exit
 * callbacks run HandleEnter and HandleExit. Entering turns off the layout engine's flattening,
 * keeping its previous AutoFlatten setting, then activates the autopilot and the optional camera;
 * exiting deactivates both and puts AutoFlatten back. While the state machine is active, Update
 * reactivates a disengaged autopilot and regularly polls the point-of-interest provider to switch
 * the camera between following and a scenic overview.
 */
using System;
using System.Collections.Generic;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Camera.Scripts;
using IF.Unity.Companion.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Input.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Companion
{
    /// <summary>
    ///     Exploration framing: on Idle Explorer entry, hold the topology unflattened
    ///     (so the resource graphs stay visible), then frame a camera with context — on
    ///     Companion while there are points of interest; fall back to a scenic overview when the
    ///     fleet is healthy. Idle is suppressed by an access-denied hold (OnAccessDenied) and by
    ///     user input; an always-on toggle stays pinned in the mode.
    /// </summary>
    public class IdleExplorationModeControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        [Header("Inputs")]
        [Tooltip("Long-idle (~10 min) provider that drives idle entry/exit.")]
        [SerializeField]
        private ExplorationIdleControl _idle;

        [Tooltip("Persisted always-on pin. When on, autopilot stays pinned regardless of input.")]
        [SerializeField]
        private CompanionAutopilotManagerControl _toggle;

        [Header("Actuators")]
        [Tooltip("Drives Companion on his autonomous tour.")]
        [SerializeField]
        private CompanionAutopilotControl _autopilot;

        [Tooltip("Optional. Raises a Companion-follow / scenic-overview Cinemachine camera while exploring.")]
        [SerializeField]
        private ExplorationCameraControl _camera;

        [Tooltip(
             "Optional. A component implementing IPointOfInterestProvider; assigned to the autopilot and polled to choose follow-vs-scenic framing. If empty, the autopilot resolves its own.")]
        [SerializeField]
        private MonoBehaviour _providerBehaviour;

        [Header("Camera framing")]
        [Tooltip(
             "Seconds between provider polls deciding follow (POIs present) vs scenic overview (healthy fleet).")]
        [SerializeField]
        private float _scenicPollSeconds = 3f;

        /// <summary>
        /// Wired at most once by WireEnterProvider and null until a
        /// DesktopConfigurationProviderControl is found; the lookup is retried on every entry.
        /// </summary>
        private DesktopConfigurationProviderControl _enterProvider;
        private IPointOfInterestProvider _provider;
        private global::Scenes.Grid.Scenes.Process.Scripts.Graph.ForceDirectedLayoutEngine _layout;
        /// <summary>
        /// AutoFlatten as it was just before entry, written back on exit.
        /// </summary>
        private bool _priorAutoFlatten;
        private float _nextScenicPoll;
        /// <summary>
        /// Last framing command sent, so ShowScenic and ShowFollow are called only when health
        /// flips, not on every poll.
        /// </summary>
        private bool _showingScenic;

        private readonly IdleExplorationStateMachine _stateMachine = new IdleExplorationStateMachine();

        protected override void Start()
        {
            base.Start();
            // The callbacks are set before any input is fed below, so an enter or exit raised by
            // those inputs reaches HandleEnter and HandleExit.
            _stateMachine.OnEnter = HandleEnter;
            _stateMachine.OnExit = HandleExit;

            AssignProvider(ResolveProvider());

            if (_idle != null)
            {
                _idle.Idle.Subscribe(OnIdleChanged).DisposeWith(this);
            }

            // Suppressed by 401/404 dialog (enter failure); cleared on success. Wired lazily too,
            // since the enter provider can spawn after this control.
            WireEnterProvider();

            if (_toggle != null)
            {
                _toggle.OnToggled.AddListener(OnToggleChanged);
                // Seeds the pin from the persisted value, since OnToggled reports only later
                // changes.
                _stateMachine.SetToggle(_toggle.AlwaysOn);
            }
        }

        protected override void OnDestroy()
        {
            if (_toggle != null)
            {
                _toggle.OnToggled.RemoveListener(OnToggleChanged);
            }
            if (_enterProvider != null)
            {
                _enterProvider.OnAccessDenied.RemoveListener(OnAccessDenied);
                _enterProvider.OnLoaded.RemoveListener(OnEntered);
            }
            base.OnDestroy();
        }

        public void Update()
        {
            if (!_stateMachine.IsActive) return;

            // Re-engage if something else disengaged; re-resolve the provider if it appeared late.
            if (_autopilot != null && !_autopilot.IsActive)
            {
                if (_provider == null) AssignProvider(ResolveProvider());
                _autopilot.Activate();
            }

            if (_camera != null && Time.time >= _nextScenicPoll)
            {
                // The interval has a floor of half a second: the default 3 gives a poll every 3 s,
                // while a setting of 0.1 still polls only every 0.5 s.
                _nextScenicPoll = Time.time + Mathf.Max(0.5f, _scenicPollSeconds);
                UpdateFraming();
            }
        }

        private void OnIdleChanged(bool idle)
        {
            _stateMachine.SetIdle(idle);
        }

        private void OnToggleChanged(bool on)
        {
            _stateMachine.SetToggle(on);
        }

        private void OnAccessDenied(string message)
        {
            // The dialog message is not used; any denial just suppresses idle entry.
            _stateMachine.SetSuppressed(true);
        }

        private bool WireEnterProvider()
        {
            // Once wired it returns true without adding listeners again, so calls from Start and
            // from every entry register each listener once.
            if (_enterProvider != null) return true;
            _enterProvider = this.GetSingleInstanceComponent<DesktopConfigurationProviderControl>();
            if (_enterProvider == null) return false;
            _enterProvider.OnAccessDenied.AddListener(OnAccessDenied);
            _enterProvider.OnLoaded.AddListener(OnEntered);
            // Syncs suppression with a denial that happened before wiring, since OnAccessDenied
            // will not fire again for it.
            _stateMachine.SetSuppressed(_enterProvider.AccessDenied);
            return true;
        }

        private void OnEntered(IF.APM.App.Http.Api.Client.EnterInstanceViewModel viewModel)
        {
            _stateMachine.SetSuppressed(false);
        }

        private void HandleEnter()
        {
            // Block entry behind a blocking enter-failure dialog: re-read on enter, not only on a
            // fresh load (a 401/404 that completed after this control's Start never fires OnAccessDenied).
            if (WireEnterProvider() && _enterProvider.AccessDenied) return;

            if (_provider == null)
            {
                AssignProvider(ResolveProvider());
                // Entry still goes ahead without a provider; UpdateFraming then treats the fleet
                // as not healthy, and Update retries resolution while active.
                if (_provider == null)
                {
                    Debug.LogWarning(
                        "IdleExplorationModeControl: entering exploration with no IPointOfInterestProvider in any loaded scene — autopilot will idle in scenic fallback.",
                        this);
                }
            }
            // Observability: confirm the mode engaged when logs are tailed on device.
            Debug.Log("[IdleExplorationModeControl] ENTER exploration", this);

            HoldGraphUnflattened();

            _autopilot?.Activate();
            if (_camera != null)
            {
                _camera.Activate();
                // reset framing state so the next poll drives an immediate, correct camera choice
                _showingScenic = false;
                _nextScenicPoll = 0f;
            }
        }

        private void HandleExit()
        {
            Debug.Log("[IdleExplorationModeControl] EXIT exploration", this);
            _autopilot?.Deactivate();
            _camera?.Deactivate();
            RestoreGraphFlatten();
        }

        private void HoldGraphUnflattened()
        {
            // Resolved once and cached; a failed lookup is retried on the next entry.
            _layout = _layout != null ? _layout : ResolveLayout();
            if (_layout == null) return;
            _priorAutoFlatten = _layout.AutoFlatten;
            _layout.AutoFlatten = false;
            _layout.Flatten = false;
        }

        private void RestoreGraphFlatten()
        {
            if (_layout == null) return;
            // Only AutoFlatten is put back; the Flatten flag cleared on entry is not restored
            // here.
            _layout.AutoFlatten = _priorAutoFlatten;
        }

        private global::Scenes.Grid.Scenes.Process.Scripts.Graph.ForceDirectedLayoutEngine ResolveLayout()
        {
            var diagnostics = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>();
            return diagnostics != null ? diagnostics.LayoutEngine : null;
        }

        private IPointOfInterestProvider ResolveProvider()
        {
            // An unset _providerBehaviour, or one that does not implement
            // IPointOfInterestProvider, falls back to the scene's single
            // LiveFacilityPointOfInterestProvider.
            return _providerBehaviour as IPointOfInterestProvider
                   ?? this.GetSingleInstanceComponent<LiveFacilityPointOfInterestProvider>();
        }

        private void AssignProvider(IPointOfInterestProvider provider)
        {
            _provider = provider;
            // A null provider is not pushed to the autopilot, which keeps whatever provider it
            // already has.
            if (_provider != null && _autopilot != null) _autopilot.Provider = _provider;
        }

        private void UpdateFraming()
        {
            // An empty POI list counts as healthy and gets the scenic view; a missing provider
            // counts as not healthy.
            bool healthy = _provider != null && !HasTrouble(_provider.GetRankedPois());
            if (healthy && !_showingScenic)
            {
                _camera.ShowScenic();
                _showingScenic = true;
            }
            else if (!healthy && _showingScenic)
            {
                _camera.ShowFollow();
                _showingScenic = false;
            }
        }

        private static bool HasTrouble(IReadOnlyList<PointOfInterest> pois)
        {
            for (int i = 0; i < pois.Count; ++i)
            {
                // Stops at the first non-Healthy reason: [Healthy, Healthy] gives false and scenic
                // framing, while [Healthy, any other reason] gives true and follow framing.
                if (pois[i].Reason != PoiReason.Healthy) return true;
            }
            return false;
        }
    }
}
