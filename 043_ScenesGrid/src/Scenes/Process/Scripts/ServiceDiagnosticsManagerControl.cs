/*
 * Turns incoming telemetry logs and spans into a live graph of facility GameObjects, one per
 * service key, and keeps that graph in step with either client-side inference or a server-owned
 * layout. Receiver callbacks filter each message through the admission policy and put it on a
 * concurrent queue. Coroutines drain those queues in bounded batches and do the rest: they create
 * nodes (after a warming period on client-owned grids), draw parent and dependency edges, route
 * logs, prune idle nodes and destroy occupied nodes once vacated. When the layout receiver reports
 * a server-owned grid, a mode switch tears the graph down, and from then on layout records create
 * and place nodes while spans only touch nodes the record already holds. Every path shares the
 * `_facilities` registry, where one GameObject may sit under several keys, so removal always
 * sweeps by instance as well as by key.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.APM.Dto.Adx.Data;
using IF.APM.Identity;
using IF.APM.Identity.Keys;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.ResourceAffinity.Scripts;
using IF.Unity.Avatar.Scripts.Platform;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Diagnostics.Scripts.Layout;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Pulse.Scripts;
using IF.Unity.Spatial.Scripts;
using IF.Unity.Spatial.Scripts.Map;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Growl.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using IF.Unity.UX.Scripts;
using JohnStairs.RCC.Character;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;
using Scenes.Grid.Scenes.Scripts.Cohort;
using Scenes.Grid.Scenes.Trace.Scripts;
using Scenes.Grid.Scripts.Statistics;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    using Log = IF.APM.Dto.Adx.Data.Log;
    /// <summary>
    /// Implements IServerGridModeHost so the mode switch built in SetServerOwnedGrid can call back
    /// into this component to tear facilities down, install or uninstall the server path, and
    /// restart state inference, in whatever order the switch decides.
    /// </summary>
    public class ServiceDiagnosticsManagerControl : StrictMonoBehaviour, global::Scenes.Grid.Scenes.Process.Scripts.Graph.IServerGridModeHost
    {
        /// <summary>
        /// Receiver callbacks enqueue here and LogPopulator dequeues; the concurrent queue lets the
        /// two sides run without a shared lock.
        /// </summary>
        private readonly ConcurrentQueue<global::IF.APM.Dto.Adx.Data.Log> _newLogMessages = new ConcurrentQueue<Log>();
        /// <summary>
        /// Filled by OnSpanReceived and drained by TracePopulator, which takes at most
        /// MaxConsumablesPerIteration spans per half-second tick.
        /// </summary>
        private readonly ConcurrentQueue<global::IF.APM.Dto.Adx.Data.Span> _newTraceMessages = new ConcurrentQueue<Span>();
        /// <summary>
        /// Node registry keyed by facility key. Several keys can point at one GameObject, so
        /// removal sweeps by reference. An entry whose GameObject Unity has destroyed compares
        /// equal to null, and the Pruner drops such entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, GameObject> _facilities = new ConcurrentDictionary<string, GameObject>();

        /// <summary>
        /// Handed to StrainLineSelection.Choose as the cap on edges drawn from callers to one
        /// phantom; referrers past the cap are only counted in the elided total.
        /// </summary>
        [Tooltip("How many strain-lines one phantom draws. Hartley's rule 5 is three to five; the callers beyond this are counted at the hole rather than drawn.")]
        [Range(1, 5)]
        public int MaxStrainLinesPerPhantom = 5;

        /// <summary>
        /// A service seen for the first time only gets a WarmingEntry. Its node is created at the
        /// first check where Time.time - FirstSeenTime is at least this value, either on its next
        /// span or in BatchGraduateReadyEntries. Example: first seen at t=10 with 3 s, it graduates
        /// at the first check at or after t=13. At 0 the node is created on its first span.
        /// </summary>
        [Header("Warming Period")]
        [Tooltip("Seconds to accumulate connection data before creating a process facility. 0 = immediate (legacy).")]
        public float WarmingPeriodSeconds = 3f;

        /// <summary>
        /// Read through a delegate by ClientLayoutPositionSource, so a change in the Inspector
        /// applies to the next placement without rebuilding the source.
        /// </summary>
        [Tooltip("Random offset applied to centroid placement to prevent exact stacking")]
        public float WarmingJitterRadius = 75f;

        /// <summary>
        /// Services seen but not yet drawn, keyed like _facilities. An entry leaves when it
        /// graduates, when AdoptPhantom takes it over, or when the graph is torn down or cleared.
        /// </summary>
        private readonly ConcurrentDictionary<string, WarmingEntry> _warmingFacilities = new ConcurrentDictionary<string, WarmingEntry>();

        /// <summary>
        /// Span id → facility key, each entry kept 30 s after its last access. A child span looks
        /// its parent up here. A child arriving after the parent's entry expired finds nothing and
        /// waits as a pending edge instead.
        /// </summary>
        private readonly MemoryCache _trail = new MemoryCache(new MemoryCacheOptions());
        /// <summary>
        /// Parent span id → children waiting for that parent to be seen. Every RegisterPendingEdge
        /// call stores the list again with a 60 s absolute expiry counted from that call, so a list
        /// that keeps growing stays alive.
        /// </summary>
        private readonly MemoryCache _pendingEdges = new MemoryCache(new MemoryCacheOptions());
        private readonly MemoryCacheEntryOptions _pendingEdgeCacheOptions = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(60)
        };

        private readonly MemoryCacheEntryOptions _memoryCacheEntryOptions = new MemoryCacheEntryOptions
        {
            SlidingExpiration = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Yield instructions are built once and reused by every coroutine iteration instead of
        /// being allocated per tick.
        /// </summary>
        private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);
        private readonly YieldInstruction _waitOneSecond = new WaitForSeconds(1f);
        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

        /// <summary>
        /// Decides, from replay state and play state, whether a message is admitted, whether
        /// populators run, whether time-driven work runs and whether a message is too old to draw.
        /// </summary>
        private readonly TelemetryAdmissionPolicy _policy = new TelemetryAdmissionPolicy();
        /// <summary>
        /// Records which caller sent to which node. RecordCaller feeds it; entries are forgotten or
        /// renamed when keys leave or move, and the whole ledger is reset on teardown.
        /// </summary>
        private readonly CallerLedger _callerLedger = new CallerLedger(null);

        /// <summary>
        /// Telemetry gathered for a service while it warms. At graduation it places the node and
        /// replays the edges the node missed.
        /// </summary>
        private class WarmingEntry
        {
            /// <summary>
            /// Time.time of the first span; compared against WarmingPeriodSeconds to decide
            /// graduation.
            /// </summary>
            public float FirstSeenTime;
            /// <summary>
            /// Tags computed from the first span's merged attributes; the graduated node is created
            /// with them.
            /// </summary>
            public string[] TagParts;
            /// <summary>
            /// Keys of live or warming neighbours. They give the centroid for placement and decide
            /// which entries must wait for each other in a batch graduation.
            /// </summary>
            public HashSet<string> ConnectedFacilityKeys = new HashSet<string>();
            /// <summary>
            /// This service's span ids seen while warming. At graduation each is passed to
            /// ResolvePendingEdges, so children that were waiting on those spans get their edges
            /// from the new node.
            /// </summary>
            public List<string> ObservedSpanIds = new List<string>();
            /// <summary>
            /// Parent span ids that were not yet in _trail when seen; they are checked again at
            /// batch graduation and in ComputeOptimalPosition.
            /// </summary>
            public List<string> UnresolvedParentSpanIds = new List<string>();
            /// <summary>
            /// The first non-server span per peer key, replayed at graduation to draw dependency
            /// edges and mark errors.
            /// </summary>
            public Dictionary<string, Span> DependencySpans = new Dictionary<string, Span>();
            /// <summary>
            /// Parents whose parent → child edges are drawn at graduation. Consumer spans that name
            /// a peer do not add to it, matching TryGetOrAddFacilityEdge, which skips the parent
            /// edge for them.
            /// </summary>
            public HashSet<string> ParentSpanIds = new HashSet<string>();
        }

        /// <summary>
        /// Source of the current grid id; built in OnEnable and read by Identity, the layout
        /// receiver and the version history.
        /// </summary>
        IGridAffinity _gridAffinity;

        // The prefix for a grid whose id is not known yet.
        internal const string PendingGridScope = "grid:pending";

        /// <summary>
        /// Cached identity and the scope it was built for, so Identity only builds a new one when
        /// the grid changes.
        /// </summary>
        FacilityIdentity _identity;
        string _identityGridId;

        /// <summary>Keys a span, a telemetry node and a recorded order by their own grid: the same service in two grids is two services.</summary>
        internal FacilityIdentity Identity
        {
            get
            {
                // An absent affinity or an empty grid id both give the pending scope. When the id
                // turns into a real Guid, the next read builds a new FacilityIdentity for that
                // Guid string and drops the pending one.
                Guid gridId = _gridAffinity?.GridSecondaryId ?? Guid.Empty;
                string scope = gridId == Guid.Empty ? PendingGridScope : gridId.ToString();
                if (_identity == null || _identityGridId != scope)
                {
                    _identity = new FacilityIdentity(scope);
                    _identityGridId = scope;
                }

                return _identity;
            }
        }

        /// <summary>Live nodes for the grid-state diagnostics dump.</summary>
        public GameObject[] FacilitiesSnapshot() => _facilities.Values.ToArray();

        /// <summary>Maps a live node back to the facility key it is registered under; null when the node is not live.</summary>
        public string GetFacilityKey(GameObject facility)
        {
            // Linear scan over every entry. When the node sits under several keys, whichever key
            // the dictionary enumerates first is returned.
            foreach (var entry in _facilities)
                if (entry.Value == facility)
                    return entry.Key;
            return null;
        }

        /// <summary>Unity-side source for the diagnostics dump: the layout receiver's states, the record's edges and aliases, and (when the caller supplies them) the per-node client state.</summary>
        public NodeStateDump CaptureStateDump(System.Collections.Generic.IReadOnlyList<NodeClientState> clientStates)
        {
            // Session and record may both be null; the record is read only on a server-owned grid,
            // so the dump leaves edges and aliases empty otherwise.
            var session = _layoutReceiver?.Session;
            var record = ServerOwnedGrid ? _serverGrid?.Displayed : null;
            return new NodeStateDump
            {
                ServerLayout = ServerOwnedGrid,
                Replay = IsApplyingReplay,
                StatesUnavailable = _statesUnavailable,
                Held = session?.States?.Held,
                ReceivedMs = session?.StatesReceivedUtcMs,
                RecordEdges = record?.Edges,
                RecordAliases = record?.Merged,
                ClientStates = clientStates,
            };
        }

        /// <summary>
        /// Built on first read of VersionHistory. While _gridAffinity is null the property returns
        /// null and leaves this field empty, so a later read tries again.
        /// </summary>
        private ServiceVersionHistoryService _versionHistory;

        /// <summary>Lazily built history reader; without a grid affinity there is no grid to read.</summary>
        public ServiceVersionHistoryService VersionHistory =>
            _versionHistory ?? (_versionHistory = _gridAffinity == null ? null : new ServiceVersionHistoryService(
                _gridAffinity,
                ReadVersionPageAsync,
                () => DateTimeOffset.UtcNow,
                msg => Debug.Log(msg),
                msg => Debug.LogWarning(msg)));

        /// <summary>
        /// One-shot flags so a tooltip asked for every frame logs each condition at most once for
        /// the life of the component.
        /// </summary>
        bool _versionHistoryUnavailableLogged;
        bool _versionHistoryNoKeyLogged;

        ApiClientProviderControl _apiClientProvider;

        /// <summary>Version-history section for the hover tooltip; `whenRead` runs once when an off-frame read completes.</summary>
        public string VersionHistorySectionFor(GameObject facility, Action whenRead)
        {
            var service = VersionHistory;
            // Returns an empty section when the component is inactive, the facility is null or
            // there is no grid to read.
            if (!isActiveAndEnabled || facility == null || service == null)
            {
                if (!_versionHistoryUnavailableLogged)
                {
                    _versionHistoryUnavailableLogged = true;
                    Debug.Log($@"Service version history: unavailable (manager not enabled)");
                }

                return string.Empty;
            }

            // A facility missing from the registry yields a null key; this is logged once, and the
            // null key is still passed on to SectionFor.
            var nodeKey = GetFacilityKey(facility);
            if (nodeKey == null && !_versionHistoryNoKeyLogged)
            {
                _versionHistoryNoKeyLogged = true;
                Debug.Log("Service version history: hovered facility has no node id");
            }

            return service.SectionFor(nodeKey, IsApplyingReplay, whenRead, CancellationToken);
        }

        /// <summary>
        /// Page reader handed to the history service. The provider is looked up once and cached.
        /// With no provider it throws synchronously from the call instead of returning a faulted
        /// task. Each page holds up to 100 versions from rangeStart, ordered by "-firstSeenAt" and
        /// continued through cursor.
        /// </summary>
        Task<ServiceVersionListViewModel> ReadVersionPageAsync(Guid grid, DateTimeOffset rangeStart, string cursor, CancellationToken cancellationToken)
        {
            if (_apiClientProvider == null)
                _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>(logErrorIfNull: false);

            if (_apiClientProvider == null)
                throw new InvalidOperationException("No API client provider.");

            return _apiClientProvider.GetApmClient().GetGridServiceVersionsAsync(
                grid,
                rangeStart,
                null,
                null,
                null,
                "-firstSeenAt",
                cursor,
                100,
                cancellationToken);
        }

        /// <summary>
        /// Wall-clock milliseconds, used as the server clock when no layout session supplies
        /// ServerNowMs.
        /// </summary>
        static long UtcNowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Layout notices are rate-limited by key against the monotonic clock; a notice the policy
        /// refuses is dropped without a trace.
        /// </summary>
        void LayoutGrowl(string text, string key = null)
        {
            if (!_growlPolicy.AllowChurn(key, _mono.NowMs))
                return;

            this.GetSingleInstanceComponent<GrowlManagerControl>(logUnavailable: false)?.AddNotificationSafe(text);
        }

        /// <summary>
        /// Health notices pass their own allowance, separate from the per-key layout churn limit;
        /// warning chooses the warning style.
        /// </summary>
        void HealthGrowl(string text, bool warning)
        {
            if (!_growlPolicy.AllowHealth())
                return;

            var growl = this.GetSingleInstanceComponent<GrowlManagerControl>(logUnavailable: false);
            if (warning)
                growl?.AddWarningSafe(text);
            else
                growl?.AddNotificationSafe(text);
        }

        protected DiagnosticsReceiverControl Receiver { get; private set; }

        public PreferencesManagerControl PreferencesManager { get; private set; }

        public PlayerControlsControl PlayerControls { get; private set; }

        /// <summary>
        /// Missing player controls count as playing, so a scene without them never pauses the
        /// populators.
        /// </summary>
        bool IsPlaying => PlayerControls == null || PlayerControls.IsPlaying;

        bool IsApplyingReplay => Receiver != null && Receiver.IsApplyingReplay;

        /// <summary>
        /// The wrappers below feed the current replay and play state into the shared policy so
        /// every caller decides the same way.
        /// </summary>
        bool ShouldAdmit(bool isReplay) => _policy.ShouldAdmit(isReplay, IsApplyingReplay, IsPlaying);

        bool ShouldRunPopulator() => _policy.ShouldRunPopulator(IsPlaying, IsApplyingReplay);

        bool ShouldRunTimeDrivenWork() => _policy.ShouldRunTimeDrivenWork(IsPlaying);

        /// <summary>
        /// Age is measured against DateTime.UtcNow at the moment of the check, not against when the
        /// message was queued.
        /// </summary>
        bool IsTooOldToDraw(bool isReplay, DateTime messageTime) => _policy.IsTooOldToDraw(isReplay, messageTime, DateTime.UtcNow);
        
        protected IMapProvider CohortMapProvider { get; private set; }

        protected CohortServiceCameraTargetGroupProvider CohortCameraGroupProvider { get; private set; }

        public ServicePhantomMeterProvider PhantomMeter { get; private set; }

        /// <summary>
        /// Looked up on this GameObject in OnEnable; every pulse spawn is gated on
        /// IsWithinAllowedFps.
        /// </summary>
        protected FpsMonitorControl FpsMonitorControl;

        /// <summary>
        /// Added to the layout engine and pinned, so the force-directed layout arranges nodes
        /// around a fixed root.
        /// </summary>
        public GameObject GraphRoot;

        /// <summary>
        /// Parent of every node. Positions from the position source are local to it and converted
        /// with TransformPoint.
        /// </summary>
        public GameObject GraphNodes;

        [Header("Portal")]
        [Tooltip("The RootFacility's FacilityPortalContainer transform. Exit portals are pinned to this position.")]
        public Transform FacilityPortalContainer;

        [Header("Recovery")]
        [Tooltip("OPTIONAL. Where anyone standing on a facility is put when that facility is removed. Leave it empty and the pruner uses FacilityPortalContainer, then GraphRoot - both of which this manager already has - so the recovery works with no wiring at all. Set it only to choose a more exact spot on the root.")]
        public Transform GraphRootTeleportPoint;

        /// <summary>
        /// Prefab instantiated for every service, phantom and peer node.
        /// </summary>
        public GameObject Facility;

        SpanTrailControl _traceTrail;
        SpanHighlighterControl _traceHighligher;
        Microsoft.Extensions.Logging.ILogger _logger;
        IPhantomCallerSource _phantomCallers;

        bool _statesUnavailable;
        /// <summary>
        /// Monotonic ms of the last live span. OnSpanReceived writes it with Interlocked.Exchange
        /// and the pump reads it with Interlocked.Read, so the 64-bit value is never read
        /// half-written.
        /// </summary>
        long _lastLiveSpanMs;

        /// <summary>
        /// Idle threshold passed to ServerOwnedGridPolicy.PrunesWhenIdle alongside
        /// QuietServiceRemovalSeconds.
        /// </summary>
        internal const float IdleTimeoutSeconds = 300f;
        const float DefaultQuietServiceRemovalSeconds = 600f;
        /// <summary>
        /// Caps removals per Pruner pass so a burst of idle nodes is spread over several
        /// five-second ticks.
        /// </summary>
        const int MaxPrunesPerTick = 3;

        /// <summary>
        /// _phantomCapReported makes the cap warning fire once per crossing; _heldPhantoms and
        /// _heldPhantomsFrame cache the phantom count for one frame.
        /// </summary>
        bool _phantomCapReported;
        int _heldPhantoms;
        int _heldPhantomsFrame = -1;

        public SpanTrailControl TraceTrail => _traceTrail;

        public SpanHighlighterControl TraceHighlighter => _traceHighligher;

        /// <summary>Every span the trace populator takes off its queue.</summary>
        public event Action<Span> SpanObserved;

        /// <summary>
        /// Built on first use; the ledger's feeders are resolved through CallerFeedersOf at the
        /// time they are asked for.
        /// </summary>
        public IPhantomCallerSource PhantomCallers => _phantomCallers ??
            (_phantomCallers = new LedgerPhantomCallerSource(_callerLedger, CallerFeedersOf));

        public bool TryGetFacility(string facilityKey, out GameObject facility)
            => _facilities.TryGetValue(facilityKey, out facility);

        /// <summary>
        /// Both resolvers go through Identity, so the result carries the current grid scope.
        /// </summary>
        internal string ResolveServiceFacilityKey(Span span) => Identity.NodeIdFor(span);

        internal string ResolveDependencyFacilityKey(Span span) => Identity.PeerNodeIdFor(span);

        /// <summary>Phantom tags for a node that goes dark in place, keeping the node's own first tag.</summary>
        internal string[] BuildInPlacePhantomTags(string facilityKey, string stateTag, string evidenceKey = null)
        {
            // The node's current first tag is kept as the stature of its phantom tags; it stays
            // null when the node is absent or has no tags.
            string heldStature = null;
            if (_facilities.TryGetValue(facilityKey, out var existing) && existing != null)
            {
                var back = existing.GetComponent<GenericFacilityControl>() as ServiceFacilityControl;
                if (back != null && back.Tags != null && back.Tags.Length > 0)
                    heldStature = back.Tags[0];
            }

            return PhantomStateTags.InPlace(heldStature, facilityKey, "phantom", stateTag, evidenceKey);
        }

        /// <summary>The label the node at this key is drawn with.</summary>
        internal string DrawnName(string facilityKey)
        {
            // Null when the key is empty, not live, or the node has no tags.
            if (string.IsNullOrEmpty(facilityKey))
                return null;

            if (!_facilities.TryGetValue(facilityKey, out var node) || node == null)
                return null;

            var tags = node.GetComponent<GenericFacilityControl>()?.Tags;
            return tags == null || tags.Length == 0 ? null : tags[0];
        }

        /// <summary>Dependency-side mark. False when the facility is not held, already instrumented or already a phantom, or when there is no room for another phantom.</summary>
        internal bool TryMarkDependencyPhantom(string facilityKey, string[] phantomTags)
        {
            // The checks run before RoomForAnotherPhantom on purpose: that call counts a granted
            // slot, so it must come last, once the mark is sure to happen.
            if (string.IsNullOrEmpty(facilityKey))
                return false;

            if (!_facilities.TryGetValue(facilityKey, out var go) || go == null)
                return false;

            if (!(go.GetComponent<GenericFacilityControl>() is ServiceFacilityControl service))
                return false;

            if (service.IsInstrumented || service.IsPhantom)
                return false;

            if (!RoomForAnotherPhantom())
                return false;

            service.MarkAsPhantom(phantomTags);
            _logger.LogDebug("[Phantom] Marked existing dependency '{Key}' as phantom tags=[{Tags}]", facilityKey, string.Join(",", phantomTags));
            return true;
        }

        /// <summary>Demotes a phantom back to a plain node once a real peer is observed; no-op unless the node is currently a phantom.</summary>
        internal bool TryDemoteDependencyPhantom(string facilityKey, bool touch = true)
        {
            // touch is forwarded to PromoteFromPhantom; server state application passes false so a
            // server-driven demotion does not count as activity.
            if (string.IsNullOrEmpty(facilityKey))
                return false;
            if (!_facilities.TryGetValue(facilityKey, out var go) || go == null)
                return false;
            if (!(go.GetComponent<GenericFacilityControl>() is ServiceFacilityControl service))
                return false;
            if (!service.IsPhantom)
                return false;

            service.PromoteFromPhantom(touch);
            _logger.LogDebug("[Phantom] Demoted '{Key}' — real peer observed.", facilityKey);
            return true;
        }

        /// <summary>Service-side phantom state: an instrumented service that went silent goes dark in place.</summary>
        internal bool TryMarkSilentServicePhantom(string serviceFacilityKey, string[] phantomTags, bool stoppedConsuming, float silentSeconds)
        {
            // Only a live, instrumented service that is not yet a phantom qualifies. The policy
            // then judges stoppedConsuming, the node's own idle time and silentSeconds, and the
            // phantom slot is taken last.
            if (string.IsNullOrEmpty(serviceFacilityKey))
                return false;
            if (!_facilities.TryGetValue(serviceFacilityKey, out var go) || go == null)
                return false;
            if (!(go.GetComponent<GenericFacilityControl>() is ServiceFacilityControl service))
                return false;
            if (service.IsPhantom || !service.IsInstrumented)
                return false;
            if (!ServerOwnedGridPolicy.MarksSilentService(stoppedConsuming, service.IdleSeconds, silentSeconds))
                return false;
            if (!RoomForAnotherPhantom())
                return false;

            service.GoDarkInPlace(phantomTags);
            _logger.LogDebug("[Phantom] '{Key}' went dark in place (idle {Idle:F0}s).",
                serviceFacilityKey.LogValue(), service.IdleSeconds);
            return true;
        }

        /// <summary>
        /// True means the node is live; its evidence is refreshed only when it is a
        /// ServiceFacilityControl, but a live node of another kind still returns true.
        /// </summary>
        internal bool RefreshPhantomEvidence(string facilityKey)
        {
            if (string.IsNullOrEmpty(facilityKey))
                return false;
            if (!_facilities.TryGetValue(facilityKey, out var go) || go == null)
                return false;
            if (go.GetComponent<GenericFacilityControl>() is ServiceFacilityControl service)
                service.RefreshPhantomEvidence();
            return true;
        }

        /// <summary>Removes a consumer phantom. An occupied node is demoted and removed by the pruner once it is vacated.</summary>
        internal bool TryRemoveConsumerPhantom(string facilityKey, bool announce)
        {
            // A null key becomes string.Empty because ConcurrentDictionary throws on a null key.
            if (!_facilities.TryGetValue(facilityKey ?? string.Empty, out var go) || go == null)
                return false;
            if (!go.TryGetComponent<ServiceFacilityControl>(out var control))
                return false;
            if (!ServerOwnedGridPolicy.MayEndConsumerPhantom(
                    PhantomPresentation.IsConsumerKey(facilityKey), control.IsPhantom))
                return false;

            // With both "known" flags false, the policy's answer depends only on occupancy. An
            // occupied node is demoted without a touch and queued in _leavingWhenVacated; the
            // Pruner removes it once it is empty.
            if (ServerOwnedGridPolicy.ForResolvedPhantom(false, false, control.IsOccupied) == ResolvedPhantomStep.KeepUntilVacated)
            {
                control.PromoteFromPhantom(false);
                _leavingWhenVacated.Add(facilityKey);
                return true;
            }

            RemoveResolvedPhantom(facilityKey, go, control, announce);
            return true;
        }

        /// <summary>Node keys that moved to a new key, so a name can find whatever node it is now.</summary>
        readonly Dictionary<string, string> _movedKeys = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Phantom keys asked to remove while someone stands on them: the node stays and is removed on the first moment it is empty.</summary>
        readonly HashSet<string> _leavingWhenVacated = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Bounded by clearing the whole map: the 257th distinct move wipes every earlier alias
        /// before it is stored.
        /// </summary>
        private void NoteMoved(string from, string to)
        {
            if (_movedKeys.Count >= MaxMovedKeys)
                _movedKeys.Clear();

            _movedKeys[from] = to;
        }

        /// <summary>
        /// Bound for _movedKeys; once it is reached, the next NoteMoved clears the map.
        /// </summary>
        const int MaxMovedKeys = 256;

        /// <summary>The node a key names now: the key itself unless it was moved. The boolean is whether anything answers.</summary>
        public bool TryGetFacilityOrSuccessor(string key, out GameObject facility)
        {
            // Follows one hop only. If a moved to b and b later moved to c, asking for a finds b,
            // which is no longer live, so the lookup fails.
            if (TryGetFacility(key, out facility) && facility != null)
                return true;

            return key != null && _movedKeys.TryGetValue(key, out var newKey) &&
                   TryGetFacility(newKey, out facility) && facility != null;
        }

        /// <summary>
        /// The growl names the node by its first tag when it has one, and is sent only when
        /// announce is set.
        /// </summary>
        void RemoveResolvedPhantom(string facilityKey, GameObject go, GenericFacilityControl control, bool announce)
        {
            var tags = control != null ? control.Tags : null;
            var shownAs = tags != null && tags.Length > 0 ? tags[0] : null;
            var growl = announce ? this.GetSingleInstanceComponent<GrowlManagerControl>(logUnavailable: false) : null;
            RemoveFacility(facilityKey, go, control, growl, "resolved", shownAs);
        }

        /// <summary>A call proved who a consumer phantom's answer went to: on a client-owned grid the phantom either becomes that service in place or merges into the already drawn service node; on a server-owned grid no span changes the graph.</summary>
        internal bool ResolveConsumerPhantom(string phantomKey, Span consumed)
        {
            // Server-owned grids never change the graph from spans, so they always return false
            // here.
            if (ServerOwnedGrid || consumed == null)
                return false;
            if (!_facilities.TryGetValue(phantomKey ?? string.Empty, out var go) || go == null)
                return false;
            if (!go.TryGetComponent<ServiceFacilityControl>(out var control))
                return false;
            if (!ServerOwnedGridPolicy.MayEndConsumerPhantom(
                    PhantomPresentation.IsConsumerKey(phantomKey), control.IsPhantom))
                return false;

            // pointedIsInstrumented means a different live node already sits at the consumed
            // span's service key; together with occupancy it selects Adopt, Merge or nothing.
            var key = Identity.NodeIdFor(consumed);
            bool pointedIsKnown = !string.IsNullOrEmpty(key) && !NodeIds.IsUnknown(key), pointedIsInstrumented =
                pointedIsKnown && _facilities.TryGetValue(key, out var pointed) && pointed != null && pointed != go;
            switch (ServerOwnedGridPolicy.ForResolvedPhantom(pointedIsKnown, pointedIsInstrumented, control.IsOccupied))
            {
                case ResolvedPhantomStep.Adopt:
                    AdoptPhantom(phantomKey, go, control, key, consumed);
                    return true;

                case ResolvedPhantomStep.Merge:
                    MergePhantom(phantomKey, go, control, key, _facilities[key], consumed);
                    return true;
            }
            return false;
        }

        /// <summary>The phantom instance takes the service's identity and name, and every queue link it held answers under the new key.</summary>
        void AdoptPhantom(string phantomKey, GameObject go, ServiceFacilityControl phantom, string serviceKey, Span consumed)
        {
            // Queue links are taken while the phantom key is still registered, so edges that point
            // at it can be found and removed. The node is then registered under the service key
            // before the phantom key is dropped, so it is never missing from the registry.
            var queues = TakeQueueLinks(phantomKey);
            phantom.PromoteFromPhantom(touch: true);
            phantom.IsInstrumented = true;
            phantom.Tags = FacilityNaming.PartsFor(serviceKey, MergeAttributes(consumed.ResourceAttributes, consumed.Attributes));
            _facilities.TryAdd(serviceKey, go);
            _facilities.TryRemove(phantomKey, out _);
            NoteMoved(phantomKey, serviceKey);
            _callerLedger.Forget(phantomKey);
            if (_serverLayoutApplier != null)
                _serverLayoutApplier.Retrack(phantomKey, serviceKey, go);
            // Queue edges are redrawn in the reverse direction, from the adopted service to each
            // queue. A service key that was still warming then hands its pending edges and
            // dependencies to this node.
            DrawConsumerQueues(serviceKey, go, phantom, queues, consumed);
            TakeOverWarming(serviceKey, go);
            _logger.LogInformation("[Phantom] '{PhantomKey}' became service '{ServiceKey}' in place.", phantomKey.LogValue(), serviceKey.LogValue());
        }

        /// <summary>The already drawn service keeps its place and gains the phantom's queue links; the phantom is removed and anyone on it is carried to the survivor.</summary>
        void MergePhantom(string phantomKey, GameObject go, ServiceFacilityControl phantom, string serviceKey, GameObject survivor, Span consumed)
        {
            // The survivor redraws the queue edges; the phantom's display name is captured before
            // RemoveFacility destroys it, and anyone on the phantom lands on the survivor.
            var queues = TakeQueueLinks(phantomKey);
            if (survivor.TryGetComponent<GenericFacilityControl>(out var surviving))
                DrawConsumerQueues(serviceKey, survivor, surviving, queues, consumed);

            NoteMoved(phantomKey, serviceKey);
            var shownAs = phantom.Tags != null && phantom.Tags.Length > 0 ? phantom.Tags[0] : null;
            RemoveFacility(phantomKey, go, phantom, null, "resolved", shownAs, carryTo: SurvivorLanding(serviceKey));
            _logger.LogInformation("[Phantom] '{PhantomKey}' merged into service '{ServiceKey}'.", phantomKey.LogValue(), serviceKey.LogValue());
        }

        /// <summary>Removes every edge that points at the phantom and returns the keys of the nodes that held one.</summary>
        List<string> TakeQueueLinks(string phantomKey)
        {
            // Each node that held an edge to the phantom loses it and is reported as one of the
            // phantom's queues.
            var queues = new List<string>();
            foreach (var pair in _facilities)
            {
                if (pair.Key == phantomKey || pair.Value == null)
                    continue;

                if (pair.Value.TryGetComponent<DirectedGraphEdgeManagerControl>(out var edges) && edges.TryRemoveEdge(phantomKey))
                    queues.Add(pair.Key);
            }

            return queues;
        }

        /// <summary>The consumer now draws an edge to each queue it consumes, including the peer the consumed span itself names.</summary>
        void DrawConsumerQueues(string serviceKey, GameObject service, GenericFacilityControl control, List<string> queues, Span consumed)
        {
            // The peer named by the consumed span joins the list when it is live and not yet
            // listed; self links and links to the same object are skipped.
            var firedPeer = Identity.PeerNodeIdFor(consumed);
            if (!string.IsNullOrEmpty(firedPeer) && !queues.Contains(firedPeer) && _facilities.ContainsKey(firedPeer))
                queues.Add(firedPeer);

            if (!service.TryGetComponent<DirectedGraphEdgeManagerControl>(out var serviceEdges))
                return;
            foreach (var queueKey in queues)
                if (queueKey != serviceKey && _facilities.TryGetValue(queueKey, out var queue) && queue != null && queue != service)
                {
                    serviceEdges.AddOrStrengthenEdge(queueKey, queue, 1f, 0f);
                    control.NoteConsumes(queueKey);
                }
        }

        /// <summary>If the service key was still warming, its pending edges, dependencies and parent links are drawn on the adopted node.</summary>
        void TakeOverWarming(string serviceKey, GameObject facility)
        {
            // Nothing to do when the service key was not warming. Otherwise the entry is removed
            // first, so BatchGraduateReadyEntries cannot also graduate it.
            if (!_warmingFacilities.TryRemove(serviceKey, out var warming))
                return;

            foreach (var spanId in warming.ObservedSpanIds)
                ResolvePendingEdges(spanId, serviceKey, facility);
            GraduateWarmingDependencies(facility, warming);
            GraduateWarmingParentEdges(serviceKey, facility, warming);
        }

        /// <summary>
        /// Order matters: the position source is chosen before anything can create a node, and the
        /// graph root is added to the engine only when SelectPositionSource left one in place. When
        /// the engine was retired, RestoreClientLayoutEngine adds the root later.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            _logger = this.GetLogger<ServiceDiagnosticsManagerControl>();

            Receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>(logUnavailable: false);
            PreferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>();
            PlayerControls = this.GetSingleInstanceComponent<PlayerControlsControl>(logUnavailable: false, logErrorIfNull: false);
            SelectPositionSource();

            CohortCameraGroupProvider = this.GetSingleInstanceComponent<CohortServiceCameraTargetGroupProvider>(logErrorIfNull: false);
            PhantomMeter = this.GetSingleInstanceComponent<ServicePhantomMeterProvider>(logErrorIfNull: false);

            FpsMonitorControl = GetComponent<FpsMonitorControl>();

            _traceTrail = this.GetSingleInstanceComponent<SpanTrailControl>(logUnavailable: false);
            _traceHighligher = this.GetSingleInstanceComponent<SpanHighlighterControl>(logUnavailable: false);
            _gridAffinity = new ResourceAffinityGridAffinity(
                this.GetSingleInstanceComponent<ResourceAffinityProviderControl>());

            Receiver.LogReceived
                .Subscribe(OnLogReceived)
                .DisposeWith(this);

            Receiver.SpanReceived
                .Subscribe(OnSpanReceived)
                .DisposeWith(this);

            // Removing before adding keeps a single listener across repeated enable cycles.
            Receiver.OnConnected.RemoveListener(RestartPhantomStandings);
            Receiver.OnConnected.AddListener(RestartPhantomStandings);

            if (LayoutEngine != null && GraphRoot != null)
            {
                LayoutEngine.AddNode(GraphRoot, GraphRoot.transform.position);
                LayoutEngine.PinNode(GraphRoot);
                _graphRootInEngine = true;
            }
            ConnectLayoutReceiver();
            StartCoroutine(PumpLayoutReceiver());

            StartCoroutine(LogPopulator());
            StartCoroutine(TracePopulator());
            StartCoroutine(Pruner());
            StartCoroutine(TeardownWhenVacated());
        }
        
        /// <summary>
        /// Disconnecting the receiver unsubscribes every layout event before it is disposed.
        /// </summary>
        protected override void OnDisable()
        {
            DisconnectLayoutReceiver();

            if (Receiver != null)
                Receiver.OnConnected.RemoveListener(RestartPhantomStandings);

            base.OnDisable();
        }

        /// <summary>
        /// On each receiver connection the caller ledger restarts its watch and every node restarts
        /// its phantom standing.
        /// </summary>
        void RestartPhantomStandings(DiagnosticsReceiverControl.ConnectData data)
        {
            _callerLedger.RestartWatch();
            foreach (var go in _facilities.Values)
                if (go != null && go.TryGetComponent<GenericFacilityControl>(out var node))
                    node.RestartPhantomStanding();
        }

        /// <summary>Picks where node positions come from; a server-owned selection installs the server layout.</summary>
        void SelectPositionSource()
        {
            // Already server-owned with a pipeline: return so the installed pipeline is not
            // replaced.
            if (ServerOwnedGrid && _serverGrid != null)
                return;

            // The factory runs only when Select picks the client source, so the spiral map
            // provider is built only in that case.
            _positionSource = global::Scenes.Grid.Scenes.Process.Scripts.Graph.NodePositionSources.Select(
                ServerOwnedGrid,
                ServerLayout,
                () =>
                {
                    CohortMapProvider = new SpiralMapProvider(1f, new Vector3(0f, 125f, 0f));
                    return new global::Scenes.Grid.Scenes.Process.Scripts.Graph.ClientLayoutPositionSource(CohortMapProvider, () => WarmingJitterRadius, null);
                });

            if (_positionSource is global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerLayoutPositionSource)
                InstallServerLayout();
        }

        /// <summary>Wires the server layout: the client layout engine stops and every frame the applier moves nodes to the server's positions.</summary>
        void InstallServerLayout()
        {
            // The engine is retired first so no force-directed step moves nodes that the server
            // now places.
            RetireClientLayoutEngine();

            _serverGrid = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerOwnedGridPipeline(ServerLayout);
            _positionSource = _serverGrid.Source;
            _serverLayoutApplier = gameObject.AddComponent<global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerLayoutPositionApplierControl>();
            // The delay preference and the server clock are read through delegates on every use;
            // RetireRecordFacility is the callback for nodes a record drops.
            _serverLayoutApplier.Initialize(
                _serverGrid,
                GraphNodes != null ? GraphNodes.transform : null,
                () => DelayMovingOccupiedPlatforms,
                _logger,
                RetireRecordFacility,
                () => _layoutReceiver?.Session?.ServerNowMs ?? UtcNowMs);
            _logger?.LogInformation("[Layout] Server-owned layout: the client sets no position of its own on this grid.");
        }

        /// <summary>
        /// A server-owned grid ended: the applier and the server pipeline go, and the client layout engine and spiral placement return.
        /// </summary>
        void UninstallServerLayout()
        {
            // Reverses InstallServerLayout: applier destroyed, pipeline cleared, layout table
            // emptied, then the engine and spiral placement restored.
            if (_serverLayoutApplier != null)
            {
                Destroy(_serverLayoutApplier);
                _serverLayoutApplier = null;
            }

            _serverGrid?.Clear();
            _serverGrid = null;
            ServerLayout.Replace(null, 0);

            RestoreClientLayoutEngine();
            CohortMapProvider = new SpiralMapProvider(1f, new Vector3(0f, 125f, 0f));
            _positionSource = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.ClientLayoutPositionSource(CohortMapProvider, () => WarmingJitterRadius, null);
        }

        /// <summary>
        /// LayoutEngine is set to null so every LayoutEngine null check in this class skips the
        /// engine; the parked reference lets it come back.
        /// </summary>
        void RetireClientLayoutEngine()
        {
            if (LayoutEngine == null)
                return;
            // The engine has no Reset of its own, so parking is the reset: off means its Update runs nothing.
            LayoutEngine.enabled = false;
            _retiredLayoutEngine = LayoutEngine;
            LayoutEngine = null;
        }

        /// <summary>
        /// The graph root is added and pinned only if that never happened, which is the case when
        /// the component was enabled straight into a server-owned grid.
        /// </summary>
        void RestoreClientLayoutEngine()
        {
            if (_retiredLayoutEngine == null)
                return;
            LayoutEngine = _retiredLayoutEngine;
            _retiredLayoutEngine = null;
            LayoutEngine.enabled = true;
            if (!_graphRootInEngine && GraphRoot != null)
            {
                LayoutEngine.AddNode(GraphRoot, GraphRoot.transform.position);
                LayoutEngine.PinNode(GraphRoot);
                _graphRootInEngine = true;
            }
        }

        /// <summary>
        /// Connects to layout records. Idempotent; the grid id is read when needed, so the receiver survives grid switches.
        /// </summary>
        void ConnectLayoutReceiver()
        {
            // Returns at once when already connected, so repeated enables build one receiver.
            if (_layoutReceiver != null)
                return;

            _layoutReceiver = new ServerLayoutReceiver(Receiver, () => _gridAffinity?.GridSecondaryId ?? Guid.Empty, _logger);
            _layoutReceiver.SessionStarted += OnLayoutSessionStarted;
            _layoutReceiver.ModeChanged += OnLayoutModeChanged;
            _layoutReceiver.QueueStateChanged += OnLayoutQueueStateChanged;
            _layoutReceiver.HoldingChanged += OnLayoutHoldingChanged;
            _layoutReceiver.DisplayedRecordChanged += OnDisplayedRecordChanged;
            _layoutReceiver.StatesAccepted += OnStatesAccepted;
            _layoutReceiver.StatesAvailabilityChanged += OnStatesAvailabilityChanged;
            _layoutReceiver.Start();
        }

        void DisconnectLayoutReceiver()
        {
            if (_layoutReceiver == null)
                return;

            _layoutReceiver.SessionStarted -= OnLayoutSessionStarted;
            _layoutReceiver.ModeChanged -= OnLayoutModeChanged;
            _layoutReceiver.QueueStateChanged -= OnLayoutQueueStateChanged;
            _layoutReceiver.HoldingChanged -= OnLayoutHoldingChanged;
            _layoutReceiver.DisplayedRecordChanged -= OnDisplayedRecordChanged;
            _layoutReceiver.StatesAccepted -= OnStatesAccepted;
            _layoutReceiver.StatesAvailabilityChanged -= OnStatesAvailabilityChanged;
            _layoutReceiver.Dispose();
            _layoutReceiver = null;
        }

        /// <summary>Keeps the receiver pumped every frame.</summary>
        IEnumerator PumpLayoutReceiver()
        {
            // Every step runs under a guard so a fault is caught and logged and the pump walks on.
            _pumpGuard ??= new global::IF.Unity.Diagnostics.Scripts.Layout.GuardedSteps(_logger);
            // Runs once per frame in a fixed order: the pump delivers events, then grid activity
            // is reported, replay is synchronised and any due record is applied.
            while (true)
            {
                _pumpGuard.Run("Layout receiver pump", () => _layoutReceiver?.Pump());
                _pumpGuard.Run("Layout grid activity", () => _layoutReceiver?.Session?.SetGridActive(
                    global::Scenes.Grid.Scenes.Process.Scripts.Graph.TelemetryActivity.IsActive(Interlocked.Read(ref _lastLiveSpanMs), _mono.NowMs)));
                _pumpGuard.Run("Layout replay", SyncReplay);
                _pumpGuard.Run("Layout record", () => ApplyThrottledRecord(false));
                yield return null;
            }
        }

        void OnLayoutSessionStarted(Guid grid)
        {
            // A true result means a different grid, so the throttle forgets any record from the
            // previous one; the retry state is reset for every session.
            if (_activation.OnSession(grid))
            {
                _displayThrottle.Clear();
                _logger?.LogInformation("[Layout] New layout session for grid {Grid}.", grid);
            }

            _recordRetry.Reset();
            UpdateActivation();
        }

        void OnLayoutModeChanged(LayoutGridMode mode) { _activation.OnMode(ServerOwnedGridPolicy.IsServerOwned(mode)); UpdateActivation(); }

        void OnLayoutQueueStateChanged(LayoutQueueState state)
        {
            // A deterministic failure makes the queue unusable for activation. Health is updated
            // before activation so the record-ready step sees the new mode.
            _activation.OnQueue(state != LayoutQueueState.DeterministicFailure);
            _health.OnQueueState(state);
            UpdateActivation();
            _health.OnRecordReady(_activation.ShouldBeServerOwned);
            ShowLayoutHealth();
        }

        void OnLayoutHoldingChanged(bool holding)
        {
            _health.SetHolding(holding);
            ShowLayoutHealth();
        }

        void ShowLayoutHealth()
        {
            // Takes at most one pending transition; QueueDown and Holding show as warnings,
            // anything else as the restored notice.
            var transition = _health.TakeTransition();
            if (!transition.HasValue)
                return;
            var text = transition.Value == global::Scenes.Grid.Scenes.Process.Scripts.Graph.LayoutHealthIndicator.Health.QueueDown
                ? "Server layout unavailable; showing the local layout"
                : transition.Value == global::Scenes.Grid.Scenes.Process.Scripts.Graph.LayoutHealthIndicator.Health.Holding
                    ? "Server layout is holding its last view"
                    : "Server layout restored";
            HealthGrowl(text, text != "Server layout restored");
            _logger?.LogInformation("[Layout] Server layout health is now {Health}.", transition.Value);
        }

        void UpdateActivation()
        {
            // When the wanted mode matches the current one, only health is refreshed. A switch
            // resets record retries first.
            var want = _activation.ShouldBeServerOwned;
            if (want == ServerOwnedGrid)
            {
                RefreshLayoutHealth();
                return;
            }
            _recordRetry.Reset();
            SetServerOwnedGrid(want);
            if (!want)
            {
                RefreshLayoutHealth();
                return;
            }

            // The states stream may already be held from before the grid became server-owned.
            if (_layoutReceiver?.Session?.States?.Held is { } held)
            {
                _serverStates.Accept(held);
                _serverGrid?.SetStates(held);
            }

            // A displayed record already held by the session is offered when none is pending, then
            // applied at once with force so the new grid is drawn without waiting on the throttle.
            if (!_displayThrottle.HasPending && _layoutReceiver?.Session?.Displayed != null)
                _displayThrottle.Offer(_layoutReceiver.Session.Displayed);
            ApplyThrottledRecord(force: true);
            RefreshLayoutHealth();
        }

        void RefreshLayoutHealth()
        {
            _health.OnRecordReady(_activation.ShouldBeServerOwned);
            ShowLayoutHealth();
        }

        /// <summary>On a server-owned grid the layout freezes during replay and nodes are drawn as having no state yet; when replay ends the live record and states apply again.</summary>
        void SyncReplay()
        {
            // SetReplaying reports a change, so work happens only on entering or leaving replay.
            if (!_replay.SetReplaying(ServerOwnedGrid && IsApplyingReplay))
                return;
            if (_replay.IsReplaying)
            {
                HealthGrowl("Replay: layout frozen at the last live view", false);
                _logger?.LogInformation("[Layout] Replay on a server-owned grid: layout frozen, states shown as no state yet.");
                if (_serverGrid != null)
                    foreach (var key in _serverGrid.Facilities)
                        ApplyServerState(key, _replay.LookFor(global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerNodeLook.NoStateYet));
            }
            else
            {
                _logger?.LogInformation("[Layout] Replay over: live layout and states again ({Dropped} replayed spans dropped).",
                    _replay.DroppedReplaySpans);
                // ForgetShown makes the next TakeChanges report every node again, so the live
                // looks replace the "no state yet" drawn during replay.
                _serverStates.ForgetShown();
                ApplyThrottledRecord(force: true);
                ApplyServerStates();
            }
        }

        /// <summary>Swaps the placement source between the server layout and the arrival-order fallback; idempotent.</summary>
        public void SetServerOwnedGrid(bool serverOwned)
        {
            // Created lazily with the current mode; Set returns false when nothing changes and
            // otherwise calls back through IServerGridModeHost.
            _modeSwitch ??= new global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridModeSwitch(ServerOwnedGrid);
            if (!_modeSwitch.Set(serverOwned, this))
                return;
            _logger?.LogInformation("[Layout] This grid is now {Owner}-owned.", serverOwned ? "server" : "client");
        }

        void global::Scenes.Grid.Scenes.Process.Scripts.Graph.IServerGridModeHost.TearDownFacilities(bool toServerOwned)
        {
            // ServerOwnedGrid is set before removal so the growls and removal paths already follow
            // the new mode.
            ServerOwnedGrid = toServerOwned;
            RemoveAllFacilities(toServerOwned ? "server layout" : "client layout");
            _warmingFacilities.Clear();
            _serverStates.Clear();
        }

        /// <summary>
        /// These host members let the mode switch drive installation, removal and the phantom
        /// detector restart.
        /// </summary>
        void global::Scenes.Grid.Scenes.Process.Scripts.Graph.IServerGridModeHost.InstallServerPath() => InstallServerLayout();
        void global::Scenes.Grid.Scenes.Process.Scripts.Graph.IServerGridModeHost.UninstallServerPath() => UninstallServerLayout();
        void global::Scenes.Grid.Scenes.Process.Scripts.Graph.IServerGridModeHost.RestartStateInference() => RestartPhantomDetector();

        /// <summary>Removes every live node. An occupied node is kept until it is vacated; only vacant nodes go now.</summary>
        void RemoveAllFacilities(string reason)
        {
            // Per instance, not per key: one object may be registered under several keys.
            var byToken = new Dictionary<string, (string Key, GameObject Facility)>(StringComparer.Ordinal);
            // Example: one node registered as "a" and "b" gives a single token such as "a#1234";
            // removing that key then also clears "b" through RemoveFacility's reference sweep.
            var instances = new HashSet<GameObject>();
            foreach (var pair in _facilities.ToArray())
            {
                var facility = pair.Value;
                if (facility == null || !instances.Add(facility))
                    continue;
                byToken[pair.Key + "#" + facility.GetInstanceID()] = (pair.Key, facility);
            }
            // Begin splits the tokens into ones removed now, written to _teardownScratch, and ones
            // held because occupied, reported in _teardown.Held.
            _teardown.Begin(byToken.Keys, token => IsOccupiedFacility(byToken[token].Facility), DelayMovingOccupiedPlatforms, _teardownScratch);
            foreach (var token in _teardownScratch)
            {
                var target = byToken[token];
                var key = target.Key;
                var facility = target.Facility;
                RemoveFacility(key, facility, facility.GetComponent<GenericFacilityControl>(), null, reason);
            }
            // Held nodes leave the layout engine but are not destroyed. TeardownWhenVacated
            // destroys them once they are vacated, even though the Clear below has already dropped
            // their keys.
            foreach (var token in _teardown.Held)
                if (byToken.TryGetValue(token, out var target) && !_teardownHeld.ContainsKey(token))
                {
                    _teardownHeld[token] = target.Facility;
                    LayoutEngine?.RemoveNode(target.Facility);
                    _logger?.LogInformation("[Layout] Keeping occupied node {NodeId} until it is vacated ({Reason}).", target.Key.LogValue(), reason);
                }
            _facilities.Clear();
            _callerLedger.Reset();
            _leavingWhenVacated.Clear();
            _movedKeys.Clear();
            _phantomCapReported = false;
        }

        /// <summary>The keys that feed a phantom: a producer key stands alone; a consumer key offers the nodes that hold an edge to it (null when there are none on a server-owned grid).</summary>
        IReadOnlyList<string> CallerFeedersOf(string phantomKey)
        {
            // A producer phantom is fed by its own key. A consumer phantom is fed by every node
            // with an edge into it.
            if (!PhantomPresentation.IsConsumerKey(phantomKey))
                return new[] { phantomKey };

            var feeders = new List<string>();
            foreach (var pair in _facilities)
            {
                if (pair.Key != phantomKey && pair.Value != null
                    && pair.Value.TryGetComponent<DirectedGraphEdgeManagerControl>(out var edges)
                    && edges.EdgeExists(phantomKey))
                    feeders.Add(pair.Key);
            }
            // No feeders yields null on a server-owned grid and an empty list on a client-owned
            // one.
            if (feeders.Count == 0 && ServerOwnedGrid)
                return null;

            return feeders;
        }

        /// <summary>Records a send from the caller to the node in the caller ledger.</summary>
        void RecordCaller(string nodeKey, string callerKey, Span message)
        {
            // The policy decides from the replay, client and producer flags whether the span
            // counts as a send; only sends reach the ledger.
            if (!ServerOwnedGridPolicy.CountsAsSend(
                    SpanExtensions.IsReplay(message), SpanExtensions.IsClient(message),
                    SpanExtensions.IsProducer(message)))
                return;

            object serviceName = null;
            message.ResourceAttributes?.TryGetValue("service.name", out serviceName);
            // The ledger gets the resource service.name when present, the sending instance, the
            // error flag and the span duration EndTime - StartTime.
            _callerLedger.Record(nodeKey, callerKey,
                serviceName != null ? serviceName.ToString() : null,
                Identity.InstanceOf(message),
                SpanExtensions.HasError(message),
                message.EndTime - message.StartTime,
                message);
        }

        /// <summary>
        /// Null, a node without a control, or an unoccupied node all count as vacant.
        /// </summary>
        static bool IsOccupiedFacility(GameObject facility)
            => facility != null && facility.TryGetComponent<GenericFacilityControl>(out var control) && control.IsOccupied;

        /// <summary>While anything is held, destroys each held node once it is vacated.</summary>
        IEnumerator TeardownWhenVacated()
        {
            // Every half second, while anything is held, the callback tells TakeVacated whether a
            // held token's node is still occupied; tokens it returns as ready are destroyed.
            while (true)
            {
                if (_teardownHeld.Count > 0)
                {
                    _teardown.TakeVacated(token => _teardownHeld.TryGetValue(token, out var facility) && IsOccupiedFacility(facility), _teardownReady);
                    foreach (var token in _teardownReady)
                        if (_teardownHeld.Remove(token, out var facility) && facility != null)
                            DestroyHeldFacility(facility);
                }
                yield return _waitHalfSecond;
            }
        }

        /// <summary>Teardown of a node removed while occupied, minus everything the removal already did.</summary>
        void DestroyHeldFacility(GameObject facility)
        {
            // Does only what the earlier removal skipped for a held node: clears its edges, drops
            // it from the camera group, decrements the phantom meter if it was a phantom, and
            // destroys it.
            if (facility.TryGetComponent<DirectedGraphEdgeManagerControl>(out var graphEdges))
                graphEdges.RemoveAllEdges();
            CohortCameraGroupProvider.GetCohortCameraGroup().Remove(facility.transform);
            if (facility.TryGetComponent<GenericFacilityControl>(out var control) && control is ServiceFacilityControl phantom && phantom.IsPhantom)
                PhantomMeter?.Phantom.Add(-1);
            Destroy(facility);
        }

        /// <summary>Toggles the phantom detector off and on so it restarts its inference.</summary>
        void RestartPhantomDetector()
        {
            // Turning the detector off and on runs its disable and enable paths again; NeedsToggle
            // skips the toggle when no detector is found or it is not active.
            var detector = FindAnyObjectByType<PhantomDetectorControl>(FindObjectsInactive.Include);
            if (!global::Scenes.Grid.Scenes.Process.Scripts.Graph.PhantomDetectorRestart.NeedsToggle(detector != null, detector != null && detector.isActiveAndEnabled))
                return;
            detector.enabled = false;
            detector.enabled = true;
        }

        void OnDisplayedRecordChanged(AcceptedLayoutRecord accepted)
        {
            // The record is offered to the throttle even before the grid is server-owned, so
            // UpdateActivation can force-apply it right after switching.
            _activation.OnDisplayed(accepted != null, accepted?.RecordDigestHex);
            if (accepted != null)
                _displayThrottle.Offer(accepted);
            UpdateActivation();
        }

        /// <summary>Applies the newest displayed layout record: creates the nodes it places, sets their instrumentation, and re-applies server states. A record that keeps failing is dropped until a newer one arrives.</summary>
        void ApplyThrottledRecord(bool force)
        {
            // Nothing is applied on a client-owned grid, before the pipeline exists, or while
            // replay freezes records.
            if (!ServerOwnedGrid || _serverGrid == null || !_replay.AppliesRecord)
                return;
            // force or a pending re-apply skips the throttle wait; a record already dropped by the
            // retry tracker is ignored.
            if (!_displayThrottle.TryTake(_mono.NowMs, out var accepted, force || _reapplyRecord))
                return;
            _reapplyRecord = false;
            if (_recordRetry.IsDropped(accepted))
                return;

            try
            {
                var record = global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridRecord.From(accepted);
                // Apply fills _recordCreate with the record nodes that have no facility yet. Those
                // are created, then every record node's instrumentation is set from the record,
                // including nodes that already existed.
                _serverGrid.Apply(record, _recordCreate);
                foreach (var node in _recordCreate)
                    CreateRecordFacility(node);
                foreach (var node in record.Nodes)
                    if (_facilities.TryGetValue(node.Id, out var facility) && facility != null && facility.TryGetComponent<GenericFacilityControl>(out var control))
                        control.IsInstrumented = global::Scenes.Grid.Scenes.Process.Scripts.Graph.RecordInstrumentation.IsInstrumented(node);
                _recordRetry.OnSuccess(accepted);
                ApplyServerStates();
                _serverLayoutApplier?.MarkReadoutDirty();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // OnFailure true means another attempt is allowed: the record is requeued and
                // re-applied on the next pump. Otherwise it is dropped, activation is
                // re-evaluated, and the grid may fall back to the local layout.
                if (_recordRetry.OnFailure(accepted))
                {
                    _displayThrottle.Requeue(accepted);
                    _reapplyRecord = true;
                }
                else
                {
                    _logger?.LogWarning("[Layout] A layout record failed to apply {Attempts} times ({Type}); dropped until a newer record (dropped {Count}).",
                        3, ex.GetType().Name, _recordRetry.DroppedRecords);
                    _activation.OnRecordDropped(accepted.RecordDigestHex);
                    HealthGrowl("Server layout could not be drawn; showing the local layout", true);
                    _pumpGuard?.Run("Layout activation after a dropped record", UpdateActivation);
                }

                // The exception is rethrown in both branches so the pump guard logs it.
                throw;
            }
        }

        void OnStatesAccepted(AcceptedLayoutStates accepted)
        {
            // States that arrive while the grid is client-owned are ignored here; UpdateActivation
            // picks up held states when the grid switches.
            if (!ServerOwnedGrid || _serverGrid == null || accepted == null)
                return;

            _serverStates.Accept(accepted.Snapshot);
            _serverGrid.SetStates(accepted.Snapshot);
            ApplyServerStates();
        }

        void OnStatesAvailabilityChanged(bool unavailable)
        {
            // Only a change of availability acts, so repeated reports of the same value do
            // nothing.
            if (_statesUnavailable == unavailable)
                return;

            _statesUnavailable = unavailable;
            if (unavailable)
            {
                _logger?.LogWarning("[Layout] Server states are unavailable (stale or refused); nodes are drawn as no state yet.");
                // The warning is logged in either mode, but the growl and the "no state yet" looks
                // apply only on a server-owned grid.
                if (!ServerOwnedGrid || _serverGrid == null)
                    return;

                HealthGrowl("Server states unavailable", true);
                foreach (var key in _serverGrid.Facilities)
                    ApplyServerState(key, global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerNodeLook.NoStateYet);
                return;
            }

            _logger?.LogInformation("[Layout] Server states are available again.");
            if (ServerOwnedGrid && _serverGrid != null)
                HealthGrowl("Server states restored", false);
            _serverStates.ForgetShown();
            ApplyServerStates();
        }

        void ApplyServerStates()
        {
            // Skipped during replay and while states are unavailable; TakeChanges lists only the
            // nodes whose look changed since last shown.
            if (!ServerOwnedGrid || _serverGrid == null || _replay.IsReplaying || _statesUnavailable)
                return;

            _serverStates.TakeChanges(_serverGrid.Facilities, _stateChanges);
            foreach (var (nodeId, look) in _stateChanges)
                ApplyServerState(nodeId, look);
        }

        void ApplyServerState(string nodeId, global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerNodeLook look)
        {
            // A node missing from the registry or without a control is skipped silently.
            if (!_facilities.TryGetValue(nodeId, out var facility) || facility == null || !facility.TryGetComponent<GenericFacilityControl>(out var control))
                return;

            // Phantom presentation shows the node as a phantom; any other look demotes it without
            // a touch, so server looks do not count as activity.
            if (look.Presentation == global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerStatePresentation.Phantom)
                TryShowServerPhantom(nodeId, look.PhantomReason);
            else
                TryDemoteDependencyPhantom(nodeId, false);

            control.ApplyServerLook(look);
            _serverLayoutApplier?.MarkReadoutDirty();
            _logger?.LogDebug("[State] '{Key}' is drawn as {Look}.", nodeId.LogValue(), look);
        }

        /// <summary>Draws a node the server declares a phantom as one, refreshing its tags when it already is.</summary>
        internal bool TryShowServerPhantom(string facilityKey, LayoutPhantomReason? reason)
        {
            if (string.IsNullOrEmpty(facilityKey))
                return false;
            if (!_facilities.TryGetValue(facilityKey, out var go) || go == null)
                return false;
            if (!(go.GetComponent<GenericFacilityControl>() is ServiceFacilityControl service))
                return false;

            // Tags keep the node's first tag and carry the server's reason. An existing phantom is
            // retagged and restood; a non-phantom is marked. No phantom cap is checked on this
            // path.
            var tags = global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerNodeStateMapper.PhantomTags(
                service.Tags != null && service.Tags.Length > 0 ? service.Tags[0] : null, facilityKey, reason);
            if (service.IsPhantom)
            {
                service.Tags = tags;
                service.StandAsPhantom(global::Scenes.Grid.Scripts.Table.PhantomSenders.IsQueue(null, tags));
            }
            else
            {
                service.MarkAsPhantom(tags);
            }

            return true;
        }

        void CreateRecordFacility(global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridNode node)
        {
            // The bool is ignored: when the source declines, the node is placed at the origin of
            // GraphNodes. Tags come from the node id alone, with empty attributes.
            TryGetArrivalPosition(new global::Scenes.Grid.Scenes.Process.Scripts.Graph.NodeArrival(node.Id), out var localPosition);
            CreateServiceFacility(node.Id, ServerNodeDisplay.Tags(node.Id, NoAttributes), localPosition,
                global::Scenes.Grid.Scenes.Process.Scripts.Graph.RecordInstrumentation.IsInstrumented(node));
        }

        /// <summary>A node the displayed record no longer holds is removed; anyone on it is carried to its survivor, if any.</summary>
        void RetireRecordFacility(string nodeId)
        {
            // When SurvivorOf yields nothing, SurvivorLanding returns null and Evacuate sends
            // occupants to the graph root.
            if (_facilities.TryGetValue(nodeId, out var facility) && facility != null)
            {
                RemoveFacility(nodeId, facility, facility.GetComponent<GenericFacilityControl>(), this.GetSingleInstanceComponent<GrowlManagerControl>(logUnavailable: false), reason: "no longer in the layout",
                shownAs: global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerNodeDisplay.Name(nodeId), carryTo: SurvivorLanding(_serverGrid?.SurvivorOf(nodeId)));
            }
        }

        /// <summary>
        /// Prefers the survivor's EntryTeleportTarget and falls back to the survivor's own
        /// transform.
        /// </summary>
        UnityEngine.Transform SurvivorLanding(string facilityKey)
        {
            if (facilityKey == null || !_facilities.TryGetValue(facilityKey, out var survivor) || survivor == null)
                return null;

            return survivor.TryGetComponent<GenericFacilityControl>(out var control) && control.EntryTeleportTarget != null
                ? control.EntryTeleportTarget
                : survivor.transform;
        }

        public string FacilityKeyForSpanNode(string computedNodeId)
        {
            // Null or empty ids are returned as given.
            if (string.IsNullOrEmpty(computedNodeId))
                return computedNodeId;
            return SpanFacilityKey(computedNodeId);
        }

        string SpanFacilityKey(string computedNodeId)
        {
            if (!ServerOwnedGrid || _serverGrid == null)
                return computedNodeId;
            // Recorded order first, then the record's aliases; an unmapped name passes through as itself.
            return _serverGrid.Resolve(computedNodeId) ?? computedNodeId;
        }

        /// <summary>A span resolves only through the current record or its aliases; replay admission is decided by the replay policy.</summary>
        bool TryGetServerOwnedFacility(string computedNodeId, bool isReplay, out GameObject facility)
        {
            // key ends null when the record does not resolve the id or the resolved node is not
            // live; AdmitSpan then decides whether the span is kept.
            facility = null;
            var key = _serverGrid?.Resolve(computedNodeId);
            if (key == null || !_facilities.TryGetValue(key, out facility) || facility == null)
                key = null;

            if (!_replay.AdmitSpan(isReplay && _replay.IsReplaying, key))
            { facility = null; return false; }

            // The node is touched with the computed id, the name the span itself gave before
            // record resolution.
            facility.GetComponent<GenericFacilityControl>()?.Touch(computedNodeId);
            return true;
        }

        bool TryGetArrivalPosition(global::Scenes.Grid.Scenes.Process.Scripts.Graph.NodeArrival arrival, out UnityEngine.Vector3 localPosition)
        {
            // No source, or a source that declines, gives Vector3.zero and false.
            if (_positionSource != null && _positionSource.TryGetArrivalPosition(arrival, out localPosition))
                return true;
            localPosition = UnityEngine.Vector3.zero;
            return false;
        }

        void TrackServerPosition(string nodeId, GameObject facility)
        {
            if (_serverLayoutApplier != null)
                _serverLayoutApplier.Track(nodeId, facility);
        }

        void UntrackServerPosition(string nodeId)
        {
            if (_serverLayoutApplier != null)
                _serverLayoutApplier.Untrack(nodeId);
        }

        /// <summary>
        /// Read through a delegate each frame by the applier and passed to OccupiedTeardown during
        /// teardown.
        /// </summary>
        [Tooltip("Server-owned grid only. When the record would move (or hide) a platform someone is standing on, wait until they leave, then apply the newest position. Read every frame.")]
        public bool DelayMovingOccupiedPlatforms = true;

        #region Layout Engine
        [Header("Layout Engine")]
        public global::Scenes.Grid.Scenes.Process.Scripts.Graph.ForceDirectedLayoutEngine LayoutEngine;
        /// <summary>
        /// The engine parked by RetireClientLayoutEngine; non-null only while the server layout is
        /// installed.
        /// </summary>
        global::Scenes.Grid.Scenes.Process.Scripts.Graph.ForceDirectedLayoutEngine _retiredLayoutEngine;
        /// <summary>
        /// Whether GraphRoot has been added and pinned in the engine, so it is added only once
        /// across retire and restore.
        /// </summary>
        bool _graphRootInEngine;
        #endregion Layout Engine

        #region Server-owned grid
        /// <summary>
        /// The Inspector value is only the start value; the mode switch sets this field at runtime
        /// when the layout receiver changes mode.
        /// </summary>
        [Header("Server-owned grid")]
        [Tooltip("PBI 3688. When on, the server decides this grid's node positions (layout record) and node states (state push), and the client draws them and infers neither. Layout: the force-directed engine is removed, the arrival-order spiral is never built, and a node the record does not place stays hidden. State: PhantomDetectorControl builds no pipeline. Follows the layout receiver's mode at runtime (PBI 3530: on only when the grid is ServerOwned); the Inspector value is the start value. Off by default.")]
        public bool ServerOwnedGrid = false;

        /// <summary>
        /// Current placement source; replaced whenever the layout is installed or uninstalled.
        /// </summary>
        global::Scenes.Grid.Scenes.Process.Scripts.Graph.INodePositionSource _positionSource;
        global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerLayoutPositionApplierControl _serverLayoutApplier;
        global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerOwnedGridPipeline _serverGrid;
        ServerLayoutReceiver _layoutReceiver;
        /// <summary>
        /// Combines session, mode, queue health and displayed record into ShouldBeServerOwned.
        /// </summary>
        readonly global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridActivation _activation = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridActivation();
        readonly global::Scenes.Grid.Scenes.Process.Scripts.Graph.LayoutHealthIndicator _health = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.LayoutHealthIndicator();
        /// <summary>
        /// Keeps only the newest offered record; the constructor argument is its wait between
        /// takes.
        /// </summary>
        readonly global::Scenes.Grid.Scenes.Process.Scripts.Graph.LatestWinsThrottle<global::IF.Unity.Diagnostics.Scripts.Layout.AcceptedLayoutRecord> _displayThrottle = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.LatestWinsThrottle<global::IF.Unity.Diagnostics.Scripts.Layout.AcceptedLayoutRecord>(500);
        /// <summary>
        /// Per-key limiter for client-owned growls about created and removed nodes.
        /// </summary>
        readonly global::Scenes.Grid.Scenes.Process.Scripts.Graph.GrowlLimiter _growlLimiter = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.GrowlLimiter();
        /// <summary>
        /// Stopwatch-based clock used by throttles and limiters, so wall-clock changes do not
        /// affect them.
        /// </summary>
        readonly IF.Unity.Diagnostics.Scripts.Layout.IMonotonicClock _mono = new IF.Unity.Diagnostics.Scripts.Layout.StopwatchMonotonicClock();
        readonly global::Scenes.Grid.Scenes.Process.Scripts.Graph.LayoutGrowlPolicy _growlPolicy = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.LayoutGrowlPolicy();
        // A record that failed is re-applied once the throttle would otherwise wait for a newer one.
        bool _reapplyRecord;
        global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridModeSwitch _modeSwitch;
        /// <summary>
        /// Counts failed applications per record and decides when a record is dropped until a newer
        /// one arrives.
        /// </summary>
        readonly global::Scenes.Grid.Scenes.Process.Scripts.Graph.RecordApplyRetry _recordRetry = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.RecordApplyRetry();
        IF.Unity.Diagnostics.Scripts.Layout.GuardedSteps _pumpGuard;
        public global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerLayoutTable ServerLayout { get; } = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerLayoutTable();
        /// <summary>
        /// Reused buffer that Apply fills with the nodes to create.
        /// </summary>
        readonly List<global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridNode> _recordCreate = new List<global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridNode>();

        readonly global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridReplayPolicy _replay = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerGridReplayPolicy();

        readonly global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerNodeStates _serverStates = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerNodeStates();

        readonly global::Scenes.Grid.Scenes.Process.Scripts.Graph.OccupiedTeardown _teardown = new global::Scenes.Grid.Scenes.Process.Scripts.Graph.OccupiedTeardown();
        /// <summary>
        /// Token → node for occupied nodes kept past teardown; emptied by TeardownWhenVacated.
        /// </summary>
        readonly Dictionary<string, GameObject> _teardownHeld = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Reusable lists for the immediate removals and for the tokens ready to destroy.
        /// </summary>
        readonly List<string> _teardownScratch = new List<string>();
        readonly List<string> _teardownReady = new List<string>();

        /// <summary>
        /// Reused buffer of node id and look pairs filled by TakeChanges.
        /// </summary>
        readonly List<System.ValueTuple<string, global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerNodeLook>> _stateChanges = new List<System.ValueTuple<string, global::Scenes.Grid.Scenes.Process.Scripts.Graph.ServerNodeLook>>();
        #endregion

        #region Guard-rails

        /// <summary>
        /// Enqueues an inbound log for the log populator if replay and filter rules permit.
        /// </summary>
        void OnLogReceived(global::IF.APM.Dto.Adx.Data.Log message)
        {
            // Filtering happens before enqueue, so refused logs never reach the populator.
            if (!ShouldAdmit(message.IsReplay()))
            {
                return;
            }

            _newLogMessages.Enqueue(message);
        }

        /// <summary>
        /// Enqueues an inbound span for the trace populator if replay and filter rules permit.
        /// </summary>
        void OnSpanReceived(global::IF.APM.Dto.Adx.Data.Span message)
        {
            // Only admitted live spans stamp _lastLiveSpanMs; replayed spans never make the grid
            // look active.
            if (!ShouldAdmit(message.IsReplay()))
            {
                return;
            }

            _newTraceMessages.Enqueue(message);

            if (!message.IsReplay())
                Interlocked.Exchange(ref _lastLiveSpanMs, _mono.NowMs);
        }

        #endregion

        #region Populators

        /// <summary>
        /// Drains the log queue and routes logs to service facilities.
        /// </summary>
        IEnumerator LogPopulator() => this.WhileApplicationPlaying(() =>
        {
            // The populator waits a second until preferences are configured and half a second
            // while the policy pauses it.
            if (!PreferencesManager.IsConfigured)
            {
                return _waitOneSecond;
            }

            if (!ShouldRunPopulator())
            {
                return _waitHalfSecond;
            }

            var count = 0;
            // Too-old messages count toward the batch budget and AddLog always returns true, so
            // every dequeued log counts. With a budget of 100, at most 100 logs are taken per
            // half-second pass.
            while (count < PreferencesManager.Value.MaxConsumablesPerIteration && _newLogMessages.TryDequeue(out var message))
            {
                if (IsTooOldToDraw(message.IsReplay(), message.Timestamp))
                {
                    count++;
                    continue;
                }

                if (AddLog(message))
                {
                    count++;
                }
            }

            return _waitHalfSecond;
        });

        /// <summary>
        /// Drains the trace queue and builds service facilities.
        /// </summary>
        IEnumerator TracePopulator() => this.WhileApplicationPlaying(() =>
        {
            if (!PreferencesManager.IsConfigured)
            {
                return _waitOneSecond;
            }

            if (!ShouldRunPopulator())
            {
                return _waitHalfSecond;
            }

            // Ready warming entries graduate before the batch, so spans in this batch find their
            // nodes.
            BatchGraduateReadyEntries();

            var count = 0;
            // Every dequeued span raises SpanObserved once, on each of the three branches.
            while (count < PreferencesManager.Value.MaxConsumablesPerIteration && _newTraceMessages.TryDequeue(out var message))
            {
                if (IsTooOldToDraw(message.IsReplay(), message.StartTime))
                {
                    count++;
                    SpanObserved?.Invoke(message);
                    continue;
                }

                if (AddTrace(message))
                {
                    count++;
                    SpanObserved?.Invoke(message);
                    continue;
                }

                SpanObserved?.Invoke(message);
            }

            return _waitHalfSecond;
        });

        #endregion

        #region Prune / teardown

        /// <summary>The idle service removal budget: the preference when configured, the default otherwise.</summary>
        float QuietServiceRemovalSeconds =>
            PreferencesManager != null && PreferencesManager.IsConfigured && PreferencesManager.Value != null
                ? PreferencesManager.Value.IdleServiceRemovalSeconds
                : DefaultQuietServiceRemovalSeconds;

        /// <summary>
        /// Consumer-keyed nodes currently drawn as phantoms.
        /// </summary>
        List<string> HeldQueuePhantomKeys() => _facilities
            .Where(pair => PhantomPresentation.IsConsumerKey(pair.Key) && pair.Value != null
                           && pair.Value.TryGetComponent<ServiceFacilityControl>(out var control) && control.IsPhantom)
            .Select(pair => pair.Key)
            .ToList();

        /// <summary>
        /// Union of the queue keys that any phantom consumes, compared with ordinal string rules.
        /// </summary>
        HashSet<string> QueuesOfHeldPhantoms() => new HashSet<string>(
            _facilities.Values
                .Where(facility => facility != null)
                .Select(facility => facility.GetComponent<ServiceFacilityControl>())
                .Where(control => control != null && control.IsPhantom)
                .SelectMany(control => control.ConsumedQueueKeys),
            StringComparer.Ordinal);

        /// <summary>
        /// True when the node has an edge to any of the given keys; an empty list is false without
        /// looking at edges.
        /// </summary>
        static bool FeedsAny(GameObject facility, List<string> keys)
            => keys.Count > 0 && facility.TryGetComponent<DirectedGraphEdgeManagerControl>(out var edges) && keys.Exists(edges.EdgeExists);

        /// <summary>
        /// False unless preferences are configured and phantom detection is switched on.
        /// </summary>
        bool PhantomInferenceEnabled =>
            PreferencesManager != null && PreferencesManager.IsConfigured && PreferencesManager.Value != null
            && PreferencesManager.Value.PhantomDetectionEnabled;

        /// <summary>Is there room for yet another phantom? Counted once per frame; past the bound, a warning and a growl are shown once per crossing.</summary>
        bool RoomForAnotherPhantom()
        {
            // The count is taken once per frame over distinct objects, so aliased nodes count
            // once. Each grant adds one, so with N phantoms at the first call, the second call in
            // the same frame sees N+1.
            if (_heldPhantomsFrame != Time.frameCount)
            {
                _heldPhantomsFrame = Time.frameCount;
                _heldPhantoms = _facilities.Values.Distinct().Count(facility =>
                    facility != null
                    && facility.TryGetComponent<ServiceFacilityControl>(out var node)
                    && node.IsPhantom);
            }

            if (ServerOwnedGridPolicy.MayHoldAnotherPhantom(_heldPhantoms))
            {
                _heldPhantoms++;
                // Any grant clears the report flag, so the next crossing of the cap is reported
                // again.
                _phantomCapReported = false;
                return true;
            }

            if (!_phantomCapReported)
            {
                _phantomCapReported = true;
                _logger.LogWarning("[Phantom] {Held} phantoms are held; further findings are not drawn.", _heldPhantoms);
                this.GetSingleInstanceComponent<GrowlManagerControl>(logUnavailable: false)?.AddNotification(
                    $"Showing {_heldPhantoms} phantoms. More were found but are not shown.");
            }

            return false;
        }

        /// <summary>Every five seconds removes at most a few nodes: vacated nodes waiting to leave, and nodes the idle policy says should go.</summary>
        IEnumerator Pruner() => this.WhileApplicationPlaying(() =>
        {
            // Runs every five seconds while time-driven work is allowed.
            if (!ShouldRunTimeDrivenWork())
            {
                return _waitFiveSeconds;
            }

            var pruned = 0;
            var growlManager = this.GetSingleInstanceComponent<GrowlManagerControl>(logUnavailable: false);
            var heldQueuePhantoms = HeldQueuePhantomKeys();
            var phantomQueues = QueuesOfHeldPhantoms();

            // Iterates a snapshot so removals during the loop do not disturb enumeration.
            foreach (var pair in _facilities.ToArray())
            {
                if (pruned >= MaxPrunesPerTick)
                    break;

                var facility = pair.Value;
                if (facility == null)
                {
                    // Destroyed entries are dropped without counting toward MaxPrunesPerTick.
                    _facilities.TryRemove(pair.Key, out _);
                    _callerLedger.Forget(pair.Key);
                    continue;
                }

                if (!facility.TryGetComponent<GenericFacilityControl>(out var control))
                    continue;

                // Nodes waiting to leave are never judged by the idle policy; they go only once
                // vacant, and each removal counts.
                if (_leavingWhenVacated.Contains(pair.Key))
                {
                    if (!control.IsOccupied)
                    {
                        RemoveResolvedPhantom(pair.Key, facility, control, true);
                        pruned++;
                    }
                    continue;
                }

                var service = control as ServiceFacilityControl;
                var isPhantom = service != null && service.IsPhantom;
                // Evidence age matters only for phantoms. A node that consumes from, or feeds
                // into, a held queue phantom is flagged to the policy so it can keep it.
                var evidenceAgeSeconds = isPhantom ? (DateTime.UtcNow - service.PhantomEvidenceUtc).TotalSeconds : 0d;
                if (ServerOwnedGridPolicy.PrunesWhenIdle(ServerOwnedGrid, isPhantom, control.IdleSeconds, evidenceAgeSeconds,
                        IdleTimeoutSeconds, QuietServiceRemovalSeconds, PhantomInferenceEnabled,
                        phantomQueues.Contains(pair.Key) || FeedsAny(facility, heldQueuePhantoms)))
                {
                    RemoveFacility(pair.Key, facility, control, growlManager, "idle");
                    pruned++;
                }
            }

            // Warming entries graduate after pruning, so an entry may graduate on this tick even
            // while populators are paused.
            BatchGraduateReadyEntries();
            return _waitFiveSeconds;
        });

        /// <summary>Starts clearing the graph in batches; the returned plan reports progress.</summary>
        public ServiceGraphClearPlan BeginClear()
        {
            // Keys are snapshotted into batches of the given size. Warming entries and the
            // pipeline history go at once; the nodes go one batch per frame.
            var plan = new ServiceGraphClearPlan(_facilities.Keys, 12);
            _warmingFacilities.Clear();
            _serverGrid?.ForgetHistory();
            // With nothing to remove no coroutine starts, so no summary growl is shown.
            if (!plan.IsComplete)
                StartCoroutine(DrainClear(plan));
            return plan;
        }

        IEnumerator DrainClear(ServiceGraphClearPlan plan)
        {
            while (!plan.IsComplete)
            {
                // Keys already gone or destroyed count as vanished; the rest go through
                // RemoveFacility and count as removed.
                foreach (var key in plan.NextBatch())
                {
                    if (!_facilities.TryGetValue(key, out var facility) || facility == null)
                    {
                        _facilities.TryRemove(key, out _);
                        plan.RecordVanished();
                    }
                    else
                    {
                        facility.TryGetComponent<GenericFacilityControl>(out var control);
                        RemoveFacility(key, facility, control, null, "cleared");
                        plan.RecordRemoved();
                    }
                }

                yield return null;
            }

            this.GetSingleInstanceComponent<GrowlManagerControl>(logUnavailable: false)?.AddNotification(plan.Summary());
        }

        /// <summary>
        /// Teardown order: own edges, edges into this key from every other node, camera group,
        /// occupants, layout engine, every registration of the object, notice, meter, destroy.
        /// </summary>
        void RemoveFacility(string facilityKey, GameObject facilityObj, GenericFacilityControl facilityControl, GrowlManagerControl growlManager, string reason, string shownAs = null, UnityEngine.Transform carryTo = null)
        {
            // The display name is fixed before anything is removed, from shownAs when given, else
            // the key.
            var destName = ServerNodeDisplay.Name(shownAs ?? facilityKey);
            
            if (facilityObj.TryGetComponent<DirectedGraphEdgeManagerControl>(out var facilityEdge))
            {
                facilityEdge.RemoveAllEdges();
            }

            foreach (var pair in _facilities)
            {
                if (pair.Key == facilityKey || pair.Value == null)
                    continue;

                // Removal sweeps the dead key out of everyone's edges, inflows included.
                if (pair.Value.TryGetComponent<DirectedGraphEdgeManagerControl>(out var graphEdges))
                    graphEdges.TryRemoveEdge(facilityKey);
            }

            var facilityCameraGroup = CohortCameraGroupProvider.GetCohortCameraGroup();
            facilityCameraGroup.Remove(facilityObj.transform);

            // A player standing on a facility that is about to be removed would otherwise be left falling in mid-air.
            var portalContainerParents = facilityObj.GetComponentsInChildren<ITransportable>();
            // Every ITransportable under the node is evacuated before Destroy, which would
            // otherwise take a parented occupant with it.
            foreach (var portalContainerParent in portalContainerParents)
            {
                Evacuate(portalContainerParent, facilityObj.transform, destName, reason, growlManager, carryTo);
            }

            if (LayoutEngine != null)
            {
                LayoutEngine.RemoveNode(facilityObj);
            }

            {
                _facilities.TryRemove(facilityKey, out _);
                _callerLedger.Forget(facilityKey);
                _leavingWhenVacated.Remove(facilityKey);
                UntrackServerPosition(facilityKey);
                // A node removed under one key is removed from every key it was registered under.
                foreach (var pair in _facilities.ToArray())
                    if (ReferenceEquals(pair.Value, facilityObj))
                    {
                        _facilities.TryRemove(pair.Key, out _);
                        _callerLedger.Forget(pair.Key);
                        _leavingWhenVacated.Remove(pair.Key);
                        UntrackServerPosition(pair.Key);
                    }

                // A server-owned grid routes the notice through LayoutGrowl keyed by node; a
                // client-owned one uses the per-key limiter, and a null growl manager shows
                // nothing.
                if (growlManager != null && ServerOwnedGrid)
                    LayoutGrowl($"{destName} removed ({reason}).", "removed:" + facilityKey);
                else if (_growlLimiter.Allow("removed:" + facilityKey, _mono.NowMs))
                    growlManager?.AddNotification($"{destName} removed ({reason}).");

                // Only a node that is a phantom at removal decrements the phantom meter.
                if (facilityControl is ServiceFacilityControl phantom && phantom.IsPhantom)
                    PhantomMeter?.Phantom.Add(-1);

                Destroy(facilityObj);
            }
        }

        /// <summary>Moves an occupant off a facility being removed: to the node it became part of, or back to the graph root.</summary>
        void Evacuate(ITransportable transportable, Transform facility, string facilityKey, string reason, GrowlManagerControl growlManager, UnityEngine.Transform carryTo)
        {
            // A null transportable or a missing transform means there is nothing to move.
            var transform = transportable?.GetTransform();

            if (transform == null)
            {
                return;
            }

            // Any carriage is severed before the move so the occupant is not pulled along a route
            // that no longer exists.
            var carrier = transform.GetComponent<PassengerCarriageControl>();
            if (carrier != null)
                carrier.Sever(CarriageReason.RouteChanged);

            // Unparenting keeps the occupant alive when the facility is destroyed.
            if (transform.IsChildOf(facility))
            {
                transform.SetParent(null);
            }

            var destination = carryTo != null ? carryTo : ResolveGraphRootDestination();
            if (destination == null)
            {
                _logger.LogError("[Evacuate] '{FacilityKey}' removed ({Reason}) with '{Occupant}' standing on it, and there is nowhere to put it: GraphRootTeleportPoint, FacilityPortalContainer and GraphRoot are all unassigned on ServiceDiagnosticsManagerControl. The occupant has been left in mid-air and will fall.",
                    facilityKey.LogValue(), reason, transform.name);
                return;
            }

            // Transients teleport themselves; anything else is moved directly and told the
            // displacement with no rotation change.
            if (transportable is ITransient transient)
            {
                transient.Teleport(destination.position, destination.rotation, destination, destination);
            }
            else
            {
                var before = transform.position;
                transform.SetPositionAndRotation(destination.position, destination.rotation);
                transportable.OnExternalMovement(transform.position - before, Quaternion.identity);
            }

            // A carried occupant is only logged; one returned to the root also gets a growl.
            if (carryTo != null)
            {
                _logger.LogInformation("[Evacuate] '{Occupant}' carried from '{FacilityKey}' ({Reason}) to the node it became part of.",
                    transform.name, facilityKey.LogValue(), reason);
                return;
            }

            growlManager?.AddNotificationSafe(ServerNodeDisplay.Name(facilityKey) + " was removed (" + reason + ") - returned to the root.");
            _logger.LogInformation("[Evacuate] '{Occupant}' returned to the graph root: '{FacilityKey}' was removed ({Reason}) while it was standing on it.",
                transform.name, facilityKey.LogValue(), reason);
        }

        /// <summary>Where an evacuee goes when no continuing node takes it: the teleport point, then the portal container, then the graph root.</summary>
        UnityEngine.Transform ResolveGraphRootDestination()
        {
            // Order: teleport point, portal container, graph root; null when none is assigned.
            if (GraphRootTeleportPoint != null)
                return GraphRootTeleportPoint;
            if (FacilityPortalContainer != null)
                return FacilityPortalContainer;
            return GraphRoot != null ? GraphRoot.transform : null;
        }
        #endregion

        #region Facility creation

        /// <summary>
        /// Resolves the service facility for a log; logs never create facilities.
        /// </summary>
        bool TryGetOrAddServiceFacility(global::IF.APM.Dto.Adx.Data.Log message, out GameObject facility)
        {
            // The key comes from resource attributes only. A server-owned grid resolves it through
            // the record; a client-owned grid needs the node to already exist.
            var facilityKey = Identity.NodeIdForResource(message.ResourceAttributes);

            if (ServerOwnedGrid)
                return TryGetServerOwnedFacility(facilityKey, message.IsReplay(), out facility);

            if (!_facilities.TryGetValue(facilityKey, out facility))
                return false;

            facility.GetComponent<GenericFacilityControl>().Touch(null);
            return true;
        }

        /// <summary>
        /// Ensures a service facility exists for a span, warming it first when a warming period is set.
        /// </summary>
        bool TryGetOrAddServiceFacility(global::IF.APM.Dto.Adx.Data.Span message, out GameObject facility)
        {
            // Attributes are merged once and reused for promotion tags, warming tags and immediate
            // creation.
            var allAttrs = MergeAttributes(message.ResourceAttributes, message.Attributes);

            var facilityKey = Identity.NodeIdFor(message);

            if (ServerOwnedGrid)
                return TryGetServerOwnedFacility(facilityKey, message.IsReplay(), out facility);

            // An existing node may be promoted to the instrumented service before it is touched.
            if (_facilities.TryGetValue(facilityKey, out facility))
            {
                var control = facility.GetComponent<GenericFacilityControl>();

                PromoteIfOwnService(facilityKey, control, () => FacilityNaming.PartsFor(facilityKey, allAttrs));

                control.Touch(null);

                return true;
            }

            if (_warmingFacilities.TryGetValue(facilityKey, out var warming))
            {
                // Example: first seen at t=10 with a 3 s period; a span at t=12 returns false and
                // is accumulated, a span at t=13.5 graduates the node.
                if (Time.time - warming.FirstSeenTime >= WarmingPeriodSeconds)
                {
                    // TryRemove fails when the batch graduation took the entry first; the span
                    // then returns false and is neither drawn nor accumulated.
                    if (_warmingFacilities.TryRemove(facilityKey, out warming))
                    {
                        facility = GraduateWarmingFacility(facilityKey, warming);
                        facility.GetComponent<GenericFacilityControl>().Touch(null);
                        return true;
                    }
                    else
                    {
                        _logger.LogDebug("[Warming] TryRemove failed for '{FacilityKey}' — pruner race", facilityKey);
                    }
                }

                facility = null;
                return false;
            }

            if (WarmingPeriodSeconds > 0f)
            {
                // The first span only creates the entry and returns false; AddTrace then
                // accumulates this same span into the entry it just added.
                _warmingFacilities.TryAdd(facilityKey, new WarmingEntry
                {
                    FirstSeenTime = Time.time,
                    TagParts = FacilityNaming.PartsFor(facilityKey, allAttrs)
                });
                facility = null;
                return false;
            }

            // Legacy path: immediate creation
            TryGetArrivalPosition(new global::Scenes.Grid.Scenes.Process.Scripts.Graph.NodeArrival(facilityKey), out var localPosition);

            // With no warming period, the node is created at its arrival position on its first
            // span.
            facility = CreateServiceFacility(facilityKey, FacilityNaming.PartsFor(facilityKey, allAttrs), localPosition);
            facility.GetComponent<GenericFacilityControl>().Touch(null);
            return true;
        }

        /// <summary>
        /// Creates a service facility at a local position; returns the existing node when the key is already live.
        /// </summary>
        GameObject CreateServiceFacility(string facilityKey, string[] tagParts, Vector3 localPosition, bool instrumented = true)
        {
            // An existing node is returned and promoted with the given tags instead of creating a
            // second one.
            if (_facilities.TryGetValue(facilityKey, out var existing) && existing != null)
            {
                PromoteIfOwnService(facilityKey, existing.GetComponent<GenericFacilityControl>(), () => tagParts);

                return existing;
            }

            var graphNodesTransform = GraphNodes.transform;

            var worldPosition = graphNodesTransform.TransformPoint(localPosition);
            var facility = Instantiate(Facility, worldPosition, Quaternion.identity, graphNodesTransform);

            // A failure after Instantiate and before registration must not orphan the node.
            try
            {
                // Setup runs between Instantiate and registration; any failure removes the
                // half-built node from the camera group and engine and destroys it before
                // rethrowing.
                var manager = facility.GetComponent<GenericFacilityControl>();
                manager.Parent = this;
                manager.IsInstrumented = instrumented;
                manager.Tags = tagParts;

                // On a server-owned grid the node keeps its history in the pipeline under its key.
                if (ServerOwnedGrid && _serverGrid != null)
                    manager.KeepHistoryIn(_serverGrid.History, facilityKey);

                WireTeleportToRoot(facility);

                CohortCameraGroupProvider.GetCohortCameraGroup().Add(facility.transform, 1, 30);

                if (LayoutEngine != null)
                    LayoutEngine.AddNode(facility, facility.transform.position);
            }
            catch (Exception)
            {
                global::Scenes.Grid.Scenes.Process.Scripts.Graph.FacilityRegistration.CleanUp(
                    () => CohortCameraGroupProvider?.GetCohortCameraGroup()?.Remove(facility.transform),
                    () => LayoutEngine?.RemoveNode(facility),
                    () => Destroy(facility));

                throw;
            }

            bool registered;
            try
            {
                // Registration adds to the registry, then tracks the server position; if tracking
                // fails, the rollback removes exactly this key and object pair and untracks it.
                registered = global::Scenes.Grid.Scenes.Process.Scripts.Graph.FacilityRegistration.Register(
                    add: () => _facilities.TryAdd(facilityKey, facility),
                    track: () => TrackServerPosition(facilityKey, facility),
                    rollback: () => global::Scenes.Grid.Scenes.Process.Scripts.Graph.FacilityRegistration.CleanUp(
                        () => ((ICollection<KeyValuePair<string, GameObject>>)_facilities).Remove(new KeyValuePair<string, GameObject>(facilityKey, facility)),
                        () => UntrackServerPosition(facilityKey)));
            }
            catch (Exception)
            {
                global::Scenes.Grid.Scenes.Process.Scripts.Graph.FacilityRegistration.CleanUp(
                    () => CohortCameraGroupProvider?.GetCohortCameraGroup()?.Remove(facility.transform),
                    () => LayoutEngine?.RemoveNode(facility),
                    () => Destroy(facility));

                throw;
            }

            // A lost race leaves another node under the key: this instance is cleaned up and the
            // winner is returned.
            if (!registered)
            {
                global::Scenes.Grid.Scenes.Process.Scripts.Graph.FacilityRegistration.CleanUp(
                    () => CohortCameraGroupProvider?.GetCohortCameraGroup()?.Remove(facility.transform),
                    () => LayoutEngine?.RemoveNode(facility),
                    () => Destroy(facility));

                return _facilities.TryGetValue(facilityKey, out var raced) ? raced : null;
            }

            // The notice is sent only for a newly registered node, through LayoutGrowl on a
            // server-owned grid and through the per-key limiter otherwise.
            if (ServerOwnedGrid)
            {
                var how = instrumented ? "Instrumented" : "Inferred";
                LayoutGrowl($"{how} service {ServerNodeDisplay.Name(facilityKey)} visualized.", "visualized:" + facilityKey);
            }
            else if (_growlLimiter.Allow("visualized:" + facilityKey, _mono.NowMs))
                this.GetSingleInstanceComponent<GrowlManagerControl>(logUnavailable: false)?.AddNotification($"Instrumented service {ServerNodeDisplay.Name(facilityKey)} visualized.");

            return facility;
        }

        /// <summary>Own-service evidence: when this service sends its own spans, its node becomes the instrumented service and takes the service's name.</summary>
        void PromoteIfOwnService(string facilityKey, GenericFacilityControl interactor, Func<string[]> serviceParts)
        {
            // FacilityConvergence decides from the instrumented and phantom flags; serviceParts is
            // computed only when promotion goes ahead, and the promoted tags merge it with the
            // existing tags.
            if (interactor == null)
                return;

            bool loudPhantom = interactor is ServiceFacilityControl service && service.IsPhantom;
            if (!FacilityConvergence.PromoteOnOwnSpan(interactor.IsInstrumented, loudPhantom))
                return;

            interactor.IsInstrumented = true;
            interactor.Tags = FacilityConvergence.PromotedTags(serviceParts(), interactor.Tags);
            _logger.LogDebug("[Identity] '{Key}' sent its own span: the caller-side node is now the instrumented service.", facilityKey);
        }

        /// <summary>
        /// Creates a phantom node for a key, or re-marks and returns the existing node when the key is already live. None on a server-owned grid or past the phantom bound.
        /// </summary>
        internal GameObject CreatePhantomFacility(string phantomKey, string[] tags, IReadOnlyCollection<string> referrerKeys = null)
        {
            // A missing prefab is logged and skipped, so nothing is created.
            if (Facility == null)
            {
                _logger.LogWarning("[Phantom] CreatePhantomFacility called but Facility prefab is null; skipping.");
                return null;
            }

            if (_facilities.TryGetValue(phantomKey, out var existing) && existing != null)
            {
                // A node that was waiting to leave is kept: it is taken off the leave queue and
                // marked a phantom again. It is then wired to the referrers like any existing
                // node.
                if (_leavingWhenVacated.Remove(phantomKey) && existing.TryGetComponent<ServiceFacilityControl>(out var leaving))
                    leaving.MarkAsPhantom(tags);
                WirePhantomReferrerEdges(phantomKey, existing, referrerKeys);
                return existing;
            }

            // On a server-owned grid and past the phantom cap, no new phantom is created; existing
            // keys were already answered above.
            if (ServerOwnedGrid)
                return null;

            if (!RoomForAnotherPhantom())
                return null;

            TryGetArrivalPosition(new global::Scenes.Grid.Scenes.Process.Scripts.Graph.NodeArrival(phantomKey), out var localPosition);
            var graphNodesTransform = GraphNodes.transform;
            var worldPosition = graphNodesTransform.TransformPoint(localPosition);
            var facility = Instantiate(Facility, worldPosition, Quaternion.identity, graphNodesTransform);
            var manager = facility.GetComponent<GenericFacilityControl>();
            manager.Parent = this;
            // A phantom starts uninstrumented and touched; a prefab without ServiceFacilityControl
            // only gets the tags.
            manager.IsInstrumented = false;
            if (manager is ServiceFacilityControl phantom)
                phantom.MarkAsPhantom(tags);
            else
                manager.Tags = tags;
            manager.Touch(null);

            WireTeleportToRoot(facility);

            // Registration comes before camera, engine and server tracking, so a lost race only
            // destroys the bare instance and returns the winner.
            if (!_facilities.TryAdd(phantomKey, facility))
            {
                Destroy(facility);
                return _facilities.TryGetValue(phantomKey, out var raced) ? raced : null;
            }

            TrackServerPosition(phantomKey, facility);
            CohortCameraGroupProvider.GetCohortCameraGroup().Add(facility.transform, 1, 30);
            if (LayoutEngine != null)
            {
                LayoutEngine.AddNode(facility, facility.transform.position);
                LayoutEngine.SetPhantom(facility, true);
            }

            WirePhantomReferrerEdges(phantomKey, facility, referrerKeys);

            _logger.LogDebug("[Phantom] Promoted '{Key}' tags=[{Tags}] referrers={Referrers}", phantomKey, string.Join(",", tags), referrerKeys?.Count ?? 0);
            return facility;
        }

        /// <summary>
        /// Draws referrer → phantom edges for the most informative callers, up to <see cref="MaxStrainLinesPerPhantom"/>; the rest are only counted.
        /// </summary>
        void WirePhantomReferrerEdges(string phantomKey, GameObject phantomFacility, IReadOnlyCollection<string> referrerKeys)
        {
            // No referrers or no phantom means no strain lines.
            if (referrerKeys == null || phantomFacility == null)
                return;

            var candidates = new List<global::Scenes.Grid.Scenes.Process.Scripts.Graph.StrainLineCaller>();
            foreach (var callerKey in referrerKeys)
            {
                // Candidates must be non-empty, not the phantom itself, live, and able to hold
                // edges.
                if (string.IsNullOrEmpty(callerKey) || callerKey == phantomKey ||
                    !_facilities.TryGetValue(callerKey, out var caller) || caller == null ||
                    caller.GetComponent<DirectedGraphEdgeManagerControl>() == null)
                    continue;

                var facility = caller.GetComponent<GenericFacilityControl>();
                var tags = facility?.Tags;
                // Each candidate carries its label (first tag, else the GameObject name), idle
                // seconds (float.MaxValue when it has no control) and operation count for Choose
                // to rank.
                candidates.Add(new global::Scenes.Grid.Scenes.Process.Scripts.Graph.StrainLineCaller(
                    callerKey, tags != null && tags.Length > 0 ? tags[0] : caller.name,
                    facility?.IdleSeconds ?? float.MaxValue, facility?.OperationCount ?? 0));
            }

            // chosen holds up to MaxStrainLinesPerPhantom callers; elided is how many were left
            // out.
            var (chosen, elided) = global::Scenes.Grid.Scenes.Process.Scripts.Graph.StrainLineSelection.Choose(candidates, MaxStrainLinesPerPhantom);
            foreach (var caller in chosen)
            {
                if (!_facilities.TryGetValue(caller.Key, out var callerFacility) || callerFacility == null)
                    continue;
                var graph = callerFacility.GetComponent<DirectedGraphEdgeManagerControl>();
                if (graph == null)
                    continue;
                // Each chosen caller gets an edge to the phantom, marked persistent with the
                // constant given here.
                graph.AddOrStrengthenEdge(phantomKey, phantomFacility, 1f, 0f);
                graph.MarkEdgePersistent(phantomKey, 250f);
            }

            if (elided > 0)
                _logger.LogDebug("[Phantom] '{Key}' drew {Drawn} strain-lines and summarised {Remaining}.", phantomKey, chosen.Count, elided);
        }

        /// <summary>
        /// Materialises a graduating warming entry as an instrumented service node, then replays the edges its spans were waiting on.
        /// </summary>
        GameObject GraduateWarmingFacility(string facilityKey, WarmingEntry warming)
        {
            // Graduation order: place, create, replay children waiting on this service's spans,
            // draw dependency edges, then parent edges.
            _logger.LogDebug(
                "[Warming] Graduating '{FacilityKey}' — {Connections} connections, {Spans} spans, {Deferred} deferred parents",
                facilityKey,
                warming.ConnectedFacilityKeys.Count,
                warming.ObservedSpanIds.Count,
                warming.UnresolvedParentSpanIds.Count);

            var globalized = ComputeOptimalPosition(facilityKey, warming);
            var facility = CreateServiceFacility(facilityKey, warming.TagParts, globalized);

            // Now that this service is registered, replay pointers the span ids were waiting on.
            foreach (var spanId in warming.ObservedSpanIds)
            {
                ResolvePendingEdges(spanId, facilityKey, facility);
            }

            GraduateWarmingDependencies(facility, warming);

            GraduateWarmingParentEdges(facilityKey, facility, warming);

            return facility;
        }

        /// <summary>
        /// Draws the parent → child edges of a graduated entry: at a live parent directly, otherwise as a pending edge.
        /// </summary>
        void GraduateWarmingParentEdges(string facilityKey, GameObject facility, WarmingEntry warming)
        {
            // A parent found in _trail and live gets the edge at once; a parent of the same key is
            // skipped; anything else becomes a pending edge on that parent span id.
            foreach (var parentSpanId in warming.ParentSpanIds)
            {
                if (_trail.TryGetValue<string>(parentSpanId, out var parentKey))
                {
                    if (parentKey == facilityKey)
                        continue;

                    if (_facilities.TryGetValue(parentKey, out var parentFacility) && parentFacility != null)
                    {
                        parentFacility.GetComponent<DirectedGraphEdgeManagerControl>()
                            .AddOrStrengthenEdge(facilityKey, facility, 1f, 0f);
                        continue;
                    }
                }

                RegisterPendingEdge(parentSpanId, facilityKey, facility);
            }
        }

        /// <summary>Draws the dependency edges recorded while the service was warming.</summary>
        void GraduateWarmingDependencies(GameObject facility, WarmingEntry warming)
        {
            // Distinct replays each span object once even if stored under more than one key.
            var directedGraphEdges = facility.GetComponent<DirectedGraphEdgeManagerControl>();
            foreach (var dependencySpan in warming.DependencySpans.Values.Distinct())
            {
                // Dependencies resolve through the same path as a live span, passing the new node
                // as the caller.
                if (!TryGetOrAddDependencyFacility(
                        dependencySpan,
                        facility,
                        out var dependencyFacilities,
                        out _) || dependencyFacilities == null)
                    continue;

                foreach (var pair in dependencyFacilities)
                {
                    // A self link is skipped. Whether the replayed span adds a process block or
                    // marks an error is decided by the DependencyCallFailure rules.
                    if (pair.Value == facility)
                        continue;

                    if (DependencyCallFailure.ReplayedSpanCountsAsCall)
                        pair.Value.GetComponent<GenericFacilityControl>()?.AddProcessBlock(dependencySpan, null);
                    directedGraphEdges.AddOrStrengthenEdge(pair.Key, pair.Value, 1f, 0f);

                    if (DependencyCallFailure.ReplayedSpanMarksEdgeError(SpanExtensions.HasError(dependencySpan))
                        && directedGraphEdges.TryGetEdge(pair.Key, out var edge))
                        edge.MarkError();
                }
            }
        }

        void BatchGraduateReadyEntries()
        {
            // Expired entries are taken out of the warming map first, so a concurrent lookup
            // cannot graduate them a second time.
            var ready = new List<(string Key, WarmingEntry Entry)>();

            foreach (var pair in _warmingFacilities.ToArray())
            {
                if (Time.time - pair.Value.FirstSeenTime < WarmingPeriodSeconds)
                    continue;

                if (_warmingFacilities.TryRemove(pair.Key, out var removed))
                    ready.Add((pair.Key, removed));
            }

            if (ready.Count == 0)
                return;

            // Parents that have been seen since warming started become connections.
            foreach (var entry in ready)
            {
                var key = entry.Key;
                // Parents that reached _trail since the entry was made become connections, unless
                // they share the entry's key.
                foreach (var parentSpanId in entry.Entry.UnresolvedParentSpanIds)
                {
                    if (_trail.TryGetValue<string>(parentSpanId, out var parentKey)
                        && parentKey != key)
                    {
                        entry.Entry.ConnectedFacilityKeys.Add(parentKey);
                    }
                }
            }

            var readyKeys = new HashSet<string>(ready.Select(r => r.Key));

            _logger.LogDebug("[Warming] Batch graduating {Count} entries", ready.Count);

            // Graduate in waves so chained dependencies resolve regardless of their position in the ready list.
            var madeProgress = true;
            // Waves: an entry graduates when one of its connections is live, or when none of them
            // is still waiting in this batch. The loop runs backwards so RemoveAt does not skip
            // entries. Example: ready [B, A] with A connected to B: A waits, B graduates, and the
            // next wave places A beside B.
            while (madeProgress && ready.Count > 0)
            {
                madeProgress = false;

                for (var i = ready.Count - 1; i >= 0; i--)
                {
                    var pair = ready[i];
                    var key = pair.Key;
                    var entry = pair.Entry;

                    var hasResolvedConnection = false;
                    foreach (var connKey in entry.ConnectedFacilityKeys)
                    {
                        if (_facilities.ContainsKey(connKey))
                        {
                            hasResolvedConnection = true;
                            break;
                        }
                    }

                    var isWaitingOnBatch = false;
                    foreach (var connKey in entry.ConnectedFacilityKeys)
                    {
                        if (readyKeys.Contains(connKey))
                        {
                            isWaitingOnBatch = true;
                            break;
                        }
                    }

                    if (hasResolvedConnection || !isWaitingOnBatch)
                    {
                        GraduateWarmingFacility(key, entry);
                        ready.RemoveAt(i);
                        readyKeys.Remove(key);
                        madeProgress = true;
                    }
                }
            }

            // If any remained due to a dependency cycle, graduate them anyway
            foreach (var pair in ready)
            {
                var key = pair.Key;
                var entry = pair.Entry;
                GraduateWarmingFacility(key, entry);
            }
        }

        Vector3 ComputeOptimalPosition(string facilityKey, WarmingEntry warming)
        {
            // Parents seen since warming started, and live or still warming, join the connections
            // used for placement.
            foreach (var parentSpanId in warming.UnresolvedParentSpanIds)
            {
                if (_trail.TryGetValue<string>(parentSpanId, out var parentKey) && parentKey != facilityKey)
                {
                    if (_facilities.ContainsKey(parentKey) || _warmingFacilities.ContainsKey(parentKey))
                    {
                        warming.ConnectedFacilityKeys.Add(parentKey);
                    }
                }
            }

            // The neighbours are only gathered when the position source asks for them.
            List<Vector3> neighbours = null;
            // The source asks for neighbours or for all node positions only when it needs them;
            // both lists are local to GraphNodes. neighbours stays null if the source never asked.
            TryGetArrivalPosition(new global::Scenes.Grid.Scenes.Process.Scripts.Graph.NodeArrival(facilityKey,
                () =>
                {
                    if (neighbours != null)
                        return neighbours;

                    neighbours = new List<Vector3>();
                    foreach (var connKey in warming.ConnectedFacilityKeys)
                    {
                        if (_facilities.TryGetValue(connKey, out var neighbour) && neighbour != null)
                            neighbours.Add(GraphNodes.transform.InverseTransformPoint(neighbour.transform.position));
                    }
                    return neighbours;
                },
                () =>
                {
                    var all = new List<Vector3>();
                    foreach (var pair in _facilities)
                    {
                        if (pair.Value != null)
                            all.Add(GraphNodes.transform.InverseTransformPoint(pair.Value.transform.position));
                    }
                    return all;
                }), out var localPosition);

            // Null neighbours means the source never asked, which the log reports as server-owned.
            // An empty list reports the fallback, and any other count reports the centroid.
            if (neighbours == null)
                _logger.LogDebug("[Warming] '{FacilityKey}': SERVER-OWNED, placed from the layout record or not at all", facilityKey.LogValue());
            else if (neighbours.Count == 0)
                _logger.LogDebug("[Warming] '{FacilityKey}': FALLBACK ({Tracked} tracked, {Deferred} deferred)",
                    facilityKey.LogValue(), warming.ConnectedFacilityKeys.Count, warming.UnresolvedParentSpanIds.Count);
            else
                _logger.LogDebug("[Warming] '{FacilityKey}': CENTROID ({Connections} connections)", facilityKey.LogValue(), neighbours.Count);

            return localPosition;
        }
        #endregion Facility creation

        #region Identity

        /// <summary>Environment attributes, in preference order.</summary>
        static readonly string[] DeploymentEnvironmentAttributes =
        {
            "deployment.environment.name",
            "deployment.environment",
        };

        /// <summary>
        /// Merges resource and span attributes, span winning on conflicts.
        /// </summary>
        static IDictionary<string, object> MergeAttributes(IDictionary<string, object> resourceAttrs, IDictionary<string, object> spanAttrs)
        {
            // Example: resource {a:1, b:2} and span {b:3} give {a:1, b:3}. Null inputs are skipped
            // and a new dictionary is always returned.
            Dictionary<string, object> merged = new Dictionary<string, object>();
            if (resourceAttrs != null)
            {
                foreach (KeyValuePair<string, object> pair in resourceAttrs)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            if (spanAttrs != null)
            {
                foreach (KeyValuePair<string, object> pair in spanAttrs)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            return merged;
        }
        #endregion Identity

        #region Dependency and facility edges

        /// <summary>
        /// Dependency discovery on a non-server span: resolves the peer node, moving a node first seen under its address to the peer's service key, or creating the peer node when absent.
        /// </summary>
        bool TryGetOrAddDependencyFacility(global::IF.APM.Dto.Adx.Data.Span message, GameObject facility, out IDictionary<string, GameObject> dependencyFacilities, out string peerSpanNodeId)
        {
            // Server spans are not dependency calls, so they return false with no map.
            peerSpanNodeId = null;

            if (message.SpanKind == ServerSpanKind)
            {
                dependencyFacilities = null;
                return false;
            }

            var dependencyFacilitiesResult = new Dictionary<string, GameObject>();

            var allAttrs = MergeAttributes(message.ResourceAttributes, message.Attributes);

            var peerServiceName = Identity.PeerNodeIdFor(message);
            var peerAddressKey = Identity.PeerAddressNodeIdFor(message);

            // On a server-owned grid the peer's service key is tried first and its address key
            // second. A node is added only when it resolves, is not the calling node, and is
            // admitted by the replay policy. The result is true even when the map is empty.
            if (ServerOwnedGrid)
            {
                var wantedKey = peerServiceName;
                var key = _serverGrid?.Resolve(wantedKey);
                if (key == null)
                { wantedKey = peerAddressKey; key = _serverGrid?.Resolve(wantedKey); }
                if (key != null && (_facilities.TryGetValue(key, out var existing) ? existing : null) != facility
                    && TryGetServerOwnedFacility(wantedKey, message.IsReplay(), out var peerNode))
                {
                    peerSpanNodeId = wantedKey;
                    dependencyFacilitiesResult.Add(key, peerNode);
                }
                dependencyFacilities = dependencyFacilitiesResult;
                return true;
            }

            if (!string.IsNullOrEmpty(peerServiceName))
            {
                if (!_facilities.TryGetValue(peerServiceName, out var facilityFromKey) || facilityFromKey == null)
                {
                    GameObject legacyPeer;
                    // When the peer is live only under its address key, that node is moved to the
                    // service key: promoted out of phantom, re-registered, and its ledger,
                    // leave-queue entry and server tracking moved with it.
                    if (!string.IsNullOrEmpty(peerAddressKey) && peerAddressKey != peerServiceName && _facilities.TryGetValue(peerAddressKey, out legacyPeer) && legacyPeer != null)
                    {
                        // A node first seen under the peer's address is moved to the service key, keeping its history.
                        var existingPeer = legacyPeer.GetComponent<GenericFacilityControl>();
                        if (existingPeer != null)
                        {
                            if (existingPeer is ServiceFacilityControl legacyService && legacyService.IsPhantom)
                                legacyService.PromoteFromPhantom(touch: false);
                            _facilities.TryAdd(peerServiceName, legacyPeer);
                            _facilities.TryRemove(peerAddressKey, out _);
                            _leavingWhenVacated.Remove(peerAddressKey);
                            NoteMoved(peerAddressKey, peerServiceName);
                            _callerLedger.Rename(peerAddressKey, peerServiceName);
                            if (_serverLayoutApplier != null)
                                _serverLayoutApplier.Retrack(peerAddressKey, peerServiceName, legacyPeer);
                            // Union drops duplicates. Example: parts ["svc","x"] plus environment
                            // "prod" give ["svc","x","prod"]; a missing environment appends ""
                            // once.
                            existingPeer.Tags = FacilityNaming.PartsFor(peerServiceName, allAttrs).Union(new[] { FirstAttributeValue(message.ResourceAttributes, DeploymentEnvironmentAttributes) ?? string.Empty }).ToArray();
                            existingPeer.Touch(null);
                            _logger.LogDebug("[Identity] '{Address}' answered as '{Peer}' — node moved, history kept.", peerAddressKey, peerServiceName);
                            dependencyFacilitiesResult.Add(peerServiceName, legacyPeer);
                            dependencyFacilities = dependencyFacilitiesResult;
                            return true;
                        }
                    }

                    // A new peer node is created directly rather than through
                    // CreateServiceFacility, so IsInstrumented is not set here and there is no
                    // registration rollback.
                    TryGetArrivalPosition(new global::Scenes.Grid.Scenes.Process.Scripts.Graph.NodeArrival(peerServiceName), out var localPosition);
                    var worldPosition = GraphNodes.transform.TransformPoint(localPosition);
                    facilityFromKey = Instantiate(Facility, worldPosition, Quaternion.identity, GraphNodes.transform);

                    var peerFacilityControl = facilityFromKey.GetComponent<GenericFacilityControl>();
                    peerFacilityControl.Parent = this;

                    var facilityEnvironment = FirstAttributeValue(message.ResourceAttributes, DeploymentEnvironmentAttributes) ?? string.Empty;
                    peerFacilityControl.Tags = FacilityNaming.PartsFor(peerServiceName, allAttrs).Union(new[] { facilityEnvironment }).ToArray();

                    WireTeleportToRoot(facilityFromKey);
                    _facilities.TryAdd(peerServiceName, facilityFromKey);
                    TrackServerPosition(peerServiceName, facilityFromKey);
                    this.GetSingleInstanceComponent<GrowlManagerControl>(logUnavailable: false)?.AddNotification($@"Inferred service {FacilityNaming.NameFor(peerServiceName, allAttrs)} visualized.");

                    CohortCameraGroupProvider.GetCohortCameraGroup().Add(facilityFromKey.transform, 1, 30);
                    if (LayoutEngine != null)
                    {
                        LayoutEngine.AddNode(facilityFromKey, facilityFromKey.transform.position);
                    }
                }

                // An empty peer service name yields an empty map and true, so no dependency edge
                // is drawn.
                dependencyFacilitiesResult.Add(peerServiceName, facilityFromKey);
                facilityFromKey.GetComponent<GenericFacilityControl>().Touch(null);
            }

            dependencyFacilities = dependencyFacilitiesResult;
            return true;
        }

        /// <summary>
        /// Draws the edges and pulses of a span: from its parent's facility, or pending until the parent is seen, and to its dependencies.
        /// </summary>
        bool TryGetOrAddFacilityEdge(global::IF.APM.Dto.Adx.Data.Span message, GameObject facility, IDictionary<string, GameObject> dependencyFacilities)
        {
            // Collects the targets of one combined pulse spawned from this facility at the end.
            var replayTraces = new List<Transform>();

            var facilityDirectedEdges = facility.GetComponent<DirectedGraphEdgeManagerControl>();
            var failed = SpanExtensions.HasError(message);
            var isProducer = SpanExtensions.IsProducer(message);
            // A span counts as completed when StatusCode is 0 or it has an error. Producers raise
            // in-flight counts on their edges, and completed non-producers lower them.
            var messageCompleted = message.StatusCode == 0 || SpanExtensions.HasError(message);
            var parentSpanId = message.ParentSpanId;

            // A consumer span with a resolved dependency draws its link through the dependency, so
            // the parent edge is skipped.
            var wiredDependency = message.SpanKind == ConsumerSpanKind
                                  && dependencyFacilities != null
                                  && dependencyFacilities.Any();

            if (!wiredDependency && !string.IsNullOrEmpty(parentSpanId)
                && _trail.TryGetValue<string>(parentSpanId, out var parentKey))
            {
                var thisKey = Identity.NodeIdFor(message);
                // A live parent of another key pulses toward this node and gets or strengthens the
                // parent → child edge.
                if (parentKey != thisKey
                    && _facilities.TryGetValue(parentKey, out var parentFacility))
                {
                    if (FpsMonitorControl.IsWithinAllowedFps)
                        parentFacility.GetComponent<PulseManagerControl>().SpawnTrace(facility.transform, failed);
                    var edges = parentFacility.GetComponent<DirectedGraphEdgeManagerControl>();
                    edges.AddOrStrengthenEdge(thisKey, facility, 1f, 0f);
                    if (edges.TryGetEdge(thisKey, out var edge))
                    {
                        if (isProducer) edge.IncrementInFlight();
                        else if (messageCompleted) edge.DecrementInFlight();
                        if (failed) edge.MarkError();
                    }
                }
                else if (parentKey != thisKey
                         && _warmingFacilities.TryGetValue(parentKey, out var parentWarming))
                {
                    // Parent is warming: the edge is drawn when it graduates.
                    parentWarming.ConnectedFacilityKeys.Add(thisKey);
                    RegisterPendingEdge(parentSpanId, thisKey, facility);
                    replayTraces.Add(facility.transform);
                }
                else
                {
                    replayTraces.Add(facility.transform);
                }
            }
            else if (!wiredDependency && !SpanExtensions.HasError(message) && !SpanExtensions.IsProducer(message))
            {
                replayTraces.Add(facility.transform);
            }

            // Parent not seen yet: the edge waits for it.
            if (!wiredDependency && !string.IsNullOrEmpty(parentSpanId)
                && !_trail.TryGetValue<string>(parentSpanId, out _))
            {
                RegisterPendingEdge(parentSpanId, Identity.NodeIdFor(message), facility);
            }

            if (dependencyFacilities != null && dependencyFacilities.Any())
            {
                foreach (var pair in dependencyFacilities)
                {
                    facilityDirectedEdges.AddOrStrengthenEdge(pair.Key, pair.Value, 1f, 0f);
                    if (facilityDirectedEdges.TryGetEdge(pair.Key, out var edge))
                    {
                        if (isProducer) edge.IncrementInFlight();
                        else if (messageCompleted) edge.DecrementInFlight();
                        if (failed) edge.MarkError();
                    }

                    // Consumer spans pulse from the dependency toward this node. Other spans pulse
                    // toward the dependency, and back to this node unless they are producers.
                    if (message.SpanKind == ConsumerSpanKind)
                    {
                        if (FpsMonitorControl.IsWithinAllowedFps) pair.Value.GetComponent<PulseManagerControl>().SpawnTrace(facility.transform, failed);
                    }
                    else
                    {
                        replayTraces.Add(pair.Value.transform);
                        if (!SpanExtensions.IsProducer(message))
                            replayTraces.Add(facility.transform);
                    }
                }
            }

            if (!replayTraces.Any())
                return true;

            // Pulses are spawned only while the frame rate is within limits; the method returns
            // true either way.
            if (FpsMonitorControl.IsWithinAllowedFps)
                facility.GetComponent<PulseManagerControl>().SpawnTrace(replayTraces, failed);

            return true;
        }

        #endregion Dependency and facility edges

        #region Deferred parent registry

        /// <summary>
        /// Registers a pending child→parent edge: <c>parentSpanId</c> → (childFacilityKey, childFacility).
        /// </summary>
        void RegisterPendingEdge(string parentSpanId, string childFacilityKey, GameObject childFacility)
        {
            // An empty parent id cannot be resolved later, so nothing is stored.
            if (string.IsNullOrEmpty(parentSpanId))
            {
                return;
            }

            if (!_pendingEdges.TryGetValue<List<(string, GameObject)>>(parentSpanId, out var children))
            {
                children = new List<(string, GameObject)>();
            }

            children.Add((childFacilityKey, childFacility));
            // The cached list is extended in place and stored again, which restarts its 60 s
            // expiry.
            _pendingEdges.Set(parentSpanId, children, _pendingEdgeCacheOptions);
        }

        /// <summary>
        /// Draws edges from all pending children to their now-known parent facility, then clears the pending entry.
        /// </summary>
        void ResolvePendingEdges(string spanId, string parentFacilityKey, GameObject parentFacility)
        {
            if (!_pendingEdges.TryGetValue<List<(string Key, GameObject Facility)>>(spanId, out var children))
            {
                return;
            }

            // The entry is removed before drawing, so each parent span resolves its children once.
            _pendingEdges.Remove(spanId);

            foreach (var (childKey, childFacility) in children)
            {
                // Destroyed children and children of the parent's own key get no edge.
                if (childFacility == null || parentFacilityKey == childKey)
                {
                    continue;
                }

                parentFacility.GetComponent<DirectedGraphEdgeManagerControl>().AddOrStrengthenEdge(childKey, childFacility, 1f, 0f);

                if (FpsMonitorControl.IsWithinAllowedFps)
                {
                    parentFacility.GetComponent<PulseManagerControl>().SpawnTrace(childFacility.transform, false);
                }
            }
        }
        #endregion Deferred parent registry

        #region Trace and log processing

        /// <summary>
        /// Routes a log message to its service facility's process card.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        bool AddLog(Log message)
        {
            // Logs that carry a span id and RPC attributes are skipped but still reported as
            // handled.
            if (message.SpanId != null
                && DependencyKeyResolver.IsRpc((IDictionary<string, object>)message.Attributes))
                return true;

            if (TryGetOrAddServiceFacility(message, out var facility))
            {
                // Logs never create nodes; a log whose node is not found is dropped.
                facility.GetComponent<GenericFacilityControl>().AddLogBlock(message, Identity.NodeIdForResource(message.ResourceAttributes));
            }

            return true;
        }

        /// <summary>
        /// Routes a trace span to its service facility and draws edges/pulses.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        bool AddTrace(Span message)
        {
            // Internal spans are skipped but still counted as handled by the populator.
            if (message.IsInternal())
            {
                return true;
            }

            // The computed id is the span's own name; facilityKey is that id resolved through the
            // record on a server-owned grid.
            var computedNodeId = Identity.NodeIdFor(message);
            var facilityKey = SpanFacilityKey(computedNodeId);
            if (TryGetOrAddServiceFacility(message, out var facility))
            {
                var control = facility.GetComponent<GenericFacilityControl>();
                control.AddProcessBlock(message, computedNodeId);
                control.RecordInstance(Identity.InstanceOf(message), message, computedNodeId);
                // Each peer node gets the span as a process block under the peer's span node id,
                // and the caller ledger records a send from this facility to the peer.
                if (TryGetOrAddDependencyFacility(message, facility, out var dependencyFacilities, out var peerSpanNodeId) && dependencyFacilities != null)
                {
                    foreach (var pair in dependencyFacilities)
                    {
                        pair.Value.GetComponent<GenericFacilityControl>()?.AddProcessBlock(message, peerSpanNodeId);
                        RecordCaller(pair.Key, facilityKey, message);
                    }
                }
                TryGetOrAddFacilityEdge(message, facility, dependencyFacilities);
                // Children that arrived before this span get their edges from this node now.
                ResolvePendingEdges(message.SpanId, facilityKey, facility);
            }
            else
            {
                AccumulateWarmingConnections(facilityKey, message);
            }

            // The span's key is recorded whether or not a node was drawn, so later child spans of
            // a warming service can still find their parent's key.
            _trail.Set(message.SpanId, facilityKey, _memoryCacheEntryOptions);

            return true;
        }

        /// <summary>
        /// Accumulates a span's parent and dependency links into its service's warming entry.
        /// </summary>
        void AccumulateWarmingConnections(string warmingKey, Span message)
        {
            // No entry means no warming service to feed, for example after a lost graduation race
            // or on a server-owned grid.
            if (!_warmingFacilities.TryGetValue(warmingKey, out var warming))
                return;

            warming.ObservedSpanIds.Add(message.SpanId);

            var parentSpanId = message.ParentSpanId;
            // A parent key found in _trail becomes a connection if live; if the parent is warming
            // too, both entries record each other. A parent not yet in _trail is checked again at
            // graduation.
            if (!string.IsNullOrEmpty(parentSpanId) && _trail.TryGetValue<string>(parentSpanId, out var parentKey))
            {
                if (parentKey != warmingKey)
                {
                    if (_facilities.ContainsKey(parentKey))
                    {
                        // Resolved parent — include in centroid calculation
                        warming.ConnectedFacilityKeys.Add(parentKey);
                    }
                    else if (_warmingFacilities.TryGetValue(parentKey, out var parentWarming))
                    {
                        // Parent warming too — track both directions.
                        warming.ConnectedFacilityKeys.Add(parentKey);
                        parentWarming.ConnectedFacilityKeys.Add(warmingKey);
                    }
                }
            }
            else if (!string.IsNullOrEmpty(parentSpanId))
            {
                // Unresolved parent: re-checked at graduation.
                warming.UnresolvedParentSpanIds.Add(parentSpanId);
            }

            var dependencyFacilityNodeId = Identity.PeerNodeIdFor(message);
            var dependencyFacilityNodeIds = !string.IsNullOrEmpty(dependencyFacilityNodeId)
                ? new List<string> { dependencyFacilityNodeId }
                : new List<string>();

            // Parent edges are recorded unless the span is a consumer naming a peer, matching the
            // edge rule for live spans.
            if (!(message.SpanKind == ConsumerSpanKind && dependencyFacilityNodeIds.Count > 0) && !string.IsNullOrEmpty(parentSpanId))
            {
                warming.ParentSpanIds.Add(parentSpanId);
            }

            foreach (var dependencyFacilityKey in dependencyFacilityNodeIds)
            {
                // Only the first non-server span per peer is kept for replay; a live peer becomes
                // a connection, and a warming peer links both entries.
                if (message.SpanKind != ServerSpanKind && !warming.DependencySpans.ContainsKey(dependencyFacilityKey))
                    warming.DependencySpans.Add(dependencyFacilityKey, message);
                if (_facilities.ContainsKey(dependencyFacilityKey))
                {
                    warming.ConnectedFacilityKeys.Add(dependencyFacilityKey);
                }
                else if (dependencyFacilityKey != warmingKey
                         && _warmingFacilities.TryGetValue(dependencyFacilityKey, out var depWarming))
                {
                    warming.ConnectedFacilityKeys.Add(dependencyFacilityKey);
                    depWarming.ConnectedFacilityKeys.Add(warmingKey);
                }
            }
        }
        #endregion Trace and log processing

        #region Small helpers

        /// <summary>
        /// Span kind values these names compare against.
        /// </summary>
        const int ServerSpanKind = 2;
        const int ConsumerSpanKind = 5;

        /// <summary>
        /// Returns the first non-null value among the attributes, for the given key chain.
        /// </summary>
        static string FirstAttributeValue(IDictionary<string, object> attributes, string[] names)
        {
            // Example: with ["deployment.environment.name", "deployment.environment"] and only the
            // second present, its value is returned; a null attribute map or no match gives null.
            if (attributes == null)
                return null;

            foreach (var name in names)
            {
                if (attributes.TryGetValue(name, out var value) && value != null)
                    return value.ToString();
            }

            return null;
        }

        /// <summary>
        /// Shared empty attribute map for record-created nodes.
        /// </summary>
        static readonly IDictionary<string, object> NoAttributes = new Dictionary<string, object>();

        #endregion Small helpers

        /// <summary>
        /// Queues are emptied and both caches disposed when the component is destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            _newTraceMessages.Clear();
            _newLogMessages.Clear();
            _trail.Dispose();
            _pendingEdges.Dispose();
            _warmingFacilities.Clear();
            base.OnDestroy();
        }

        private void WireTeleportToRoot(GameObject facility)
        {
            // Without a portal container, or without an exit portal on the node, nothing is wired.
            if (FacilityPortalContainer == null)
            {
                return;
            }

            var control = facility.GetComponent<GenericFacilityControl>();
            if (control == null || control.ExitPortal == null)
            {
                return;
            }

            control.ExitPortalAnchor = FacilityPortalContainer;

            // Disable the portal's physics affector and box volume so the exit portal uses the anchor.
            var moveTrigger = control.ExitPortal.transform.Find("Portal1PhysicsAffector");
            if (moveTrigger != null) moveTrigger.gameObject.SetActive(false);

            var boxVolume = control.ExitPortal.transform.Find("Portal1BoxVolume");
            if (boxVolume != null) boxVolume.gameObject.SetActive(false);
        }

        /// <summary>
        /// Delay in seconds before PopExitPortal hides a portal; 0 hides it immediately.
        /// </summary>
        [Tooltip("Seconds the exit portal stays active after leaving a facility. 0 = disables immediately.")]
        [Range(0f, 300f)]
        public float ExitPortalLingerSeconds = 60f;

        /// <summary>
        /// Ring slots sit at index × step degrees on a circle of this radius. Example: step 30 and
        /// radius 15 put the third active portal (index 2) at 60°.
        /// </summary>
        [Header("Portal Ring")]
        [Tooltip("Radius of the portal circle on the RootFacility.")]
        public float PortalRingRadius = 15f;
        [Tooltip("Degrees between each portal slot in the ring.")]
        public int PortalRingStepDegrees = 30;

        /// <summary>
        /// Active portals in ring order, the pending linger coroutine per portal, and each portal's
        /// assigned ring offset.
        /// </summary>
        readonly List<GenericFacilityControl> _activePortals = new List<GenericFacilityControl>();
        readonly Dictionary<GenericFacilityControl, UnityEngine.Coroutine> _portalLingerCoroutines = new Dictionary<GenericFacilityControl, UnityEngine.Coroutine>();
        readonly Dictionary<GenericFacilityControl, UnityEngine.Vector3> _portalRingPositions = new Dictionary<GenericFacilityControl, UnityEngine.Vector3>();

        /// <summary>
        /// Activates a facility's exit portal on the RootFacility at a position on the portal ring.
        /// </summary>
        public void PushExitPortal(GenericFacilityControl facility)
        {
            // Needs a facility with an exit portal and a container to anchor to.
            if (facility == null || facility.ExitPortal == null || FacilityPortalContainer == null)
                return;

            // If this portal is still lingering from a previous pop, cancel the linger.
            if (_portalLingerCoroutines.TryGetValue(facility, out var lingerCoroutine))
            {
                StopCoroutine(lingerCoroutine);
                _portalLingerCoroutines.Remove(facility);
            }

            if (!_activePortals.Contains(facility))
            {
                _activePortals.Add(facility);
            }

            // A slot is assigned only once per activation, so pushing again keeps the portal where
            // it was.
            if (!_portalRingPositions.ContainsKey(facility))
            {
                var (ringX, ringZ) = CircleMath.GetPositionOnCircle(_activePortals.IndexOf(facility) * PortalRingStepDegrees, PortalRingRadius);
                _portalRingPositions[facility] = new Vector3(ringX, 0f, ringZ);
            }

            facility.ExitPortalAnchor = FacilityPortalContainer;
            facility.ExitPortalRingOffset = _portalRingPositions[facility];

            facility.ExitPortal.SetActive(true);
        }

        /// <summary>
        /// Deactivates a facility's exit portal, after the linger period when one is set.
        /// </summary>
        public void PopExitPortal(GenericFacilityControl facility)
        {
            // Ignored for facilities whose portal is not active.
            if (facility == null || facility.ExitPortal == null)
                return;

            if (!_activePortals.Contains(facility))
                return;

            // With a linger period the portal hides later through LingerThenHide; otherwise it is
            // removed at once.
            if (ExitPortalLingerSeconds > 0f)
            {
                var coroutine = StartCoroutine(LingerThenHide(facility));
                _portalLingerCoroutines[facility] = coroutine;
            }
            else
            {
                RemovePortal(facility);
            }
        }

        /// <summary>
        /// The portal is cleared and the remaining ones re-spaced, so the ring has no gaps.
        /// </summary>
        void RemovePortal(GenericFacilityControl facility)
        {
            facility.ExitPortal.SetActive(false);
            facility.ExitPortalAnchor = null;
            facility.ExitPortalRingOffset = Vector3.zero;

            _portalRingPositions.Remove(facility);
            _activePortals.Remove(facility);
            ReassignRingPositions();
        }

        /// <summary>Re-spaces the remaining active portals around the ring.</summary>
        void ReassignRingPositions()
        {
            // Example with step 30: portals at 0°, 30° and 60°; removing the middle one moves the
            // last to 30°.
            _portalRingPositions.Clear();
            for (var i = 0; i < _activePortals.Count; i++)
            {
                var facility = _activePortals[i];
                var (ringX, ringZ) = CircleMath.GetPositionOnCircle(i * PortalRingStepDegrees, PortalRingRadius);
                var ringOffset = new Vector3(ringX, 0f, ringZ);
                _portalRingPositions[facility] = ringOffset;
                facility.ExitPortalRingOffset = ringOffset;
            }
        }

        /// <summary>
        /// The coroutine removes its own dictionary entry, then stops if the facility or its portal
        /// was destroyed while it waited.
        /// </summary>
        IEnumerator LingerThenHide(GenericFacilityControl facility)
        {
            yield return new WaitForSeconds(ExitPortalLingerSeconds);
            _portalLingerCoroutines.Remove(facility);
            if (facility == null || facility.ExitPortal == null)
                yield break;

            RemovePortal(facility);
        }
    }
}
