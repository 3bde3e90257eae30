using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;
using IF.Unity.Engine.Scripts;
using IF.Unity.Pulse.Scripts;
using IF.Unity.Spacial.Scripts.Map;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Growl.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using IF.Unity.UX.Scripts;
using JohnStairs.RCC.Character;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scenes.Scripts.Cohort;
using Scenes.Grid.Scenes.Trace.Scripts;
using Scenes.Grid.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
public class ServiceDiagnosticsManagerControl : StrictMonoBehaviour
{
    protected FpsMonitorControl FpsMonitorControl;
    protected DiagnosticsReceiverControl Receiver { get; private set; }
    public PreferencesManagerControl PreferencesManager { get; private set; }
    public PlayerControlsControl PlayerControls { get; private set; }
    public GameObject GraphRoot;

    public GameObject GraphNodes;

    [Header("Layout Engine")]
    public ForceDirectedLayoutEngine LayoutEngine;

    [Header("Portal")]
    [Tooltip("The RootFacility's FacilityPortalContainer transform. Exit portals are pinned to this position.")]
    public Transform FacilityPortalContainer;

    protected IMapProvider CohortMapProvider { get; private set; }
    protected CohortServiceCameraTargetGroupProvider CohortCameraGroupProvider { get; private set; }

    private SpanTrailControl _traceTrail;
    private SpanHighlighterControl _traceHighligher;

    public SpanTrailControl TraceTrail => _traceTrail;
    public SpanHighlighterControl TraceHighlighter => _traceHighligher;

    private readonly ConcurrentQueue<Log> _newLogMessages = new ConcurrentQueue<Log>();
    private readonly ConcurrentQueue<Span> _newTraceMessages = new ConcurrentQueue<Span>();
    private readonly ConcurrentDictionary<string, GameObject> _facilities = new ConcurrentDictionary<string, GameObject>();
    private readonly PeerServiceIndex _peerServiceIndex = new PeerServiceIndex();

    /// <summary>
    /// Seconds to accumulate connection data before creating a process facility. 0 = immediate (legacy).
    /// During the warming period, the facility is placed at the centroid of its connections and graduated
    /// with its final position and all edges known upfront.
    /// </summary>
    [Header("Warming Period")]
    [Tooltip("Seconds to accumulate connection data before creating a process facility. 0 = immediate (legacy).")]
    public float WarmingPeriodSeconds = 3.0f;

    /// <summary>
    /// Random offset applied to centroid placement to prevent exact stacking
    /// </summary>
    [Tooltip("Random offset applied to centroid placement to prevent exact stacking")]
    public float WarmingJitterRadius = 75.0f;

    /// <summary>
    /// This holds placement data gathered for a service before its facility exists. It is discarded
    /// once the service graduates.
    /// </summary>
    private class WarmingEntry
    {
        public float FirstSeenTime;
        public HashSet<string> ConnectedFacilityKeys = new();
        public List<string> ObservedSpanIds = new();
        public List<string> UnresolvedParentSpanIds = new();
        public string[] TagParts;
    }

    /// <summary>
    /// Keys here are never in _facilities at the same time, apart from the brief moment during
    /// graduation.
    /// </summary>
    private readonly ConcurrentDictionary<string, WarmingEntry> _warmingFacilities = new ConcurrentDictionary<string, WarmingEntry>();

    /// <summary>
    /// This maps span id to the facility key of the service that produced it. The 30 second sliding
    /// window limits how late a child span can still find its parent.
    /// </summary>
    private readonly MemoryCache _trail = new MemoryCache(new MemoryCacheOptions());
    private readonly MemoryCache _pendingEdges = new MemoryCache(new MemoryCacheOptions());
    private readonly MemoryCacheEntryOptions _pendingEdgeCacheOptions = new MemoryCacheEntryOptions
    {
        AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(60.0f),
    };
    public GameObject Facility;

    [Tooltip("Seconds the exit portal stays active after leaving a facility. 0 = disables immediately.")]
    [Range(0.0f, 300.0f)]
    public float ExitPortalLingerSeconds = 60.0f;

    private Microsoft.Extensions.Logging.ILogger _logger;

    private readonly YieldInstruction _waitHalfSecond = new WaitForSeconds(0.5f);
    private readonly YieldInstruction _waitOneSecond = new WaitForSeconds(1f);
    private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);
    private const float IdleTimeoutSeconds = 300f;
    private const int MaxPrunesPerTick = 3;

    /// <summary>
    /// Snapshot of all active facility GameObjects.
    /// </summary>
    public GameObject[] FacilitiesSnapshot()
    {
        return _facilities.Values.ToArray();
    }

    /// <summary>
    /// Gets the facility key for a given GameObject, or null if not found.
    /// </summary>
    public string GetFacilityKey(GameObject facility)
    {
        // This is a linear scan that returns the first key found. When aliases exist, which key is
        // returned depends on dictionary order.
        foreach (KeyValuePair<string, GameObject> kvp in _facilities)
        {
            if (kvp.Value == facility)
            {
                return kvp.Key;
            }
        }

        return null;
    }


    private readonly MemoryCacheEntryOptions _memoryCacheEntryOptions = new MemoryCacheEntryOptions
    {
        SlidingExpiration = TimeSpan.FromSeconds(30.0f),
    };

    private readonly List<GenericFacilityControl> _activePortals = new List<GenericFacilityControl>();
    private readonly Dictionary<GenericFacilityControl, Coroutine> _portalLingerCoroutines = new Dictionary<GenericFacilityControl, Coroutine>();
    private readonly Dictionary<GenericFacilityControl, Vector3> _portalRingPositions = new Dictionary<GenericFacilityControl, Vector3>();

    [Header("Portal Ring")]
    [Tooltip("Radius of the portal circle on the RootFacility.")]
    public float PortalRingRadius = 15f;
    [Tooltip("Degrees between each portal slot in the ring.")]
    public int PortalRingStepDegrees = 30;

    protected override void OnEnable()
    {
        base.OnEnable();

        _logger = this.GetLogger();

        Receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>();

        PreferencesManager = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);

        PlayerControls = this.GetSingleInstanceComponent<PlayerControlsControl>(false, false);

        CohortMapProvider = new SpiralMapProvider(100f, new Vector3(0f, 125f, 0f));

        CohortCameraGroupProvider = this.GetSingleInstanceComponent<CohortServiceCameraTargetGroupProvider>(true, false);

        FpsMonitorControl = GetComponent<FpsMonitorControl>();

        _traceTrail = this.GetSingleInstanceComponent<SpanTrailControl>();

        _traceHighligher = this.GetSingleInstanceComponent<SpanHighlighterControl>();

        Receiver.LogReceived.Subscribe(OnLogReceived)
            .DisposeWith(this);

        Receiver.SpanReceived.Subscribe(OnSpanReceived)
            .DisposeWith(this);

        // The root is pinned so the force layout arranges facilities around a fixed centre.
        if (LayoutEngine != null && GraphRoot != null)
        {
            LayoutEngine.AddNode(GraphRoot, GraphRoot.transform.position);
            LayoutEngine.PinNode(GraphRoot);
        }

        StartCoroutine(LogPopulator());

        StartCoroutine(TracePopulator());

        StartCoroutine(Pruner());
    }

    protected override void OnDisable()
    {
        base.OnDisable();
    }

    private void OnLogReceived(Log message)
    {
        // Skip replayed telemetry — Replayer stamps if.replay=true in resource attributes
        if (message.ResourceAttributes is not null &&
            message.ResourceAttributes.TryGetValue("if.replay", out object _))
        {
            return;
        }

        _newLogMessages.Enqueue(message);
    }

    private void OnSpanReceived(Span message)
    {
        // Skip replayed telemetry — Replayer stamps if.replay=true in resource attributes
        if (message.ResourceAttributes is not null &&
            message.ResourceAttributes.TryGetValue("if.replay", out object _))
        {
            return;
        }

        _newTraceMessages.Enqueue(message);
    }

    private IEnumerator LogPopulator()
    {
        return this.WhileApplicationPlaying(() =>
        {
            if (!PreferencesManager.IsConfigured)
            {
                return _waitOneSecond;
            }

            if (PlayerControls != null && !PlayerControls.IsPlaying)
            {
                return _waitHalfSecond;
            }

            int count = 0;

            // Dropped stale items count toward the per-iteration budget, so a backlog of old
            // messages is cleared at the same bounded rate.
            while (count < PreferencesManager.Value.MaxConsumablesPerIteration &&
                   _newLogMessages.TryDequeue(out Log insightsLog))
            {
                // Messages more than 30 seconds old are discarded because the view only shows live
                // traffic.
                if (insightsLog.Timestamp + TimeSpan.FromSeconds(30.0f) < DateTime.UtcNow)
                {
                    // drop it...
                    count++;
                }
                else
                {
                    if (AddLog(insightsLog))
                    {
                        count++;
                    }
                }
            }

            return _waitHalfSecond;
        });
    }

    private IEnumerator TracePopulator()
    {
        return this.WhileApplicationPlaying(() =>
        {
            if (!PreferencesManager.IsConfigured)
            {
                return _waitOneSecond;
            }

            if (PlayerControls != null && !PlayerControls.IsPlaying)
            {
                return _waitHalfSecond;
            }

            // Ready warming entries are graduated before new spans are processed, so this batch
            // can attach to the new facilities.
            BatchGraduateReadyEntries();

            int count = 0;

            while (count < PreferencesManager.Value.MaxConsumablesPerIteration &&
                   _newTraceMessages.TryDequeue(out Span insightsTrace))
            {
                // Spans are aged by start time, so a span longer than 30 seconds is discarded even
                // if it just finished.
                if (insightsTrace.StartTime + TimeSpan.FromSeconds(30.0f) < DateTime.UtcNow.ToUniversalTime())
                {
                    // drop it...
                    count++;
                }
                else
                {
                    if (AddTrace(insightsTrace))
                    {
                        count++;
                    }
                }
            }

            return _waitHalfSecond;
        });
    }

    private IEnumerator Pruner()
    {
        return this.WhileApplicationPlaying(() =>
        {
            if (PlayerControls != null && !PlayerControls.IsPlaying)
            {
                return _waitFiveSeconds;
            }

            int prunedThisTick = 0;
            var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();

            // The loop works on a copy because entries are removed during it, including alias keys
            // for the same GameObject.
            foreach (KeyValuePair<string, GameObject> candidate in _facilities.ToArray())
            {
                // At most 3 facilities are pruned every 5 seconds. This spreads out the Destroy
                // calls and edge cleanup across ticks.
                if (prunedThisTick >= MaxPrunesPerTick)
                    break;

                var key = candidate.Key;
                var facility = candidate.Value;

                if (facility == null)
                {
                    _facilities.TryRemove(key, out _);
                    continue;
                }

                if (!facility.TryGetComponent<GenericFacilityControl>(out var facilityControl))
                    continue;

                // IdleSeconds is reset by Touch, which every matching log, span or dependency use
                // calls. A facility goes only after 300 idle seconds.
                if (facilityControl.IdleSeconds < IdleTimeoutSeconds)
                    continue;

                // Remove outgoing edges
                if (facility.TryGetComponent<DirectedGraphEdgeManagerControl>(out var edgeManager))
                {
                    edgeManager.RemoveAllEdges();
                }

                // Remove inbound edges from other facilities
                foreach (KeyValuePair<string, GameObject> other in _facilities)
                {
                    if (other.Key == key || other.Value == null)
                        continue;

                    if (other.Value.TryGetComponent<DirectedGraphEdgeManagerControl>(out var otherEdgeManager))
                    {
                        otherEdgeManager.TryRemoveEdge(key);
                    }
                }

                // Unfocus camera, unlink children
                CohortCameraGroupProvider.GetCohortCameraGroup().Remove(facility.transform);

                foreach (ITransportable transportable in facility.GetComponentsInChildren<ITransportable>())
                {
                    // Transportable children are unparented so Destroy does not take them with the
                    // facility.
                    transportable.GetTransform().SetParent(null);
                }

                // Remove from layout engine
                if (LayoutEngine != null)
                {
                    LayoutEngine.RemoveNode(facility);
                }

                // Remove from dictionaries
                _facilities.TryRemove(key, out _);

                // Also remove any _facilities entries alias-pointing at this facility
                foreach (KeyValuePair<string, GameObject> facilityKvp in _facilities.ToArray())
                {
                    if (facilityKvp.Value is GameObject go && go == facility)
                        _facilities.TryRemove(facilityKvp.Key, out _);
                }
                _peerServiceIndex.RemoveByFacilityKey(key);

                growl.AddNotification(key + " removed (idle).");

                // Destroy the GameObject
                Destroy(facility);
                prunedThisTick++;
            }

            // Graduation also runs here so warming entries still graduate while no new spans
            // arrive.
            BatchGraduateReadyEntries();

            return _waitFiveSeconds;
        });
    }

    private bool TryGetOrAddServiceFacility(Log message, out GameObject facility)
    {
        IDictionary<string, object> mergedAttributes = MergeAttributes(message.ResourceAttributes, message.Attributes);
        string facilityKey = GetServiceFacilityKey(mergedAttributes, out FacilityKeyBuilder _);

        // Logs never create or warm a facility. A log for a service that no span has yet produced
        // is ignored.
        if (!_facilities.TryGetValue(facilityKey, out facility))
        {
            return false;
        }

        var svcControl = facility.GetComponent<GenericFacilityControl>();
        svcControl.Touch();
        return true;
    }

    private bool TryGetOrAddServiceFacility(Span message, out GameObject facility)
    {
        IDictionary<string, object> mergedAttributes = MergeAttributes(message.ResourceAttributes, message.Attributes);
        string facilityKey = GetServiceFacilityKey(mergedAttributes, out FacilityKeyBuilder keyBuilder);

        if (_facilities.TryGetValue(facilityKey, out facility))
        {
            var svcControl = facility.GetComponent<GenericFacilityControl>();
            svcControl.Touch();
            return true;
        }

        // Check if this service is already in the warming period
        if (_warmingFacilities.TryGetValue(facilityKey, out WarmingEntry warmingEntry))
        {
            // Graduation is also attempted here, not only in the batch pass, so a service whose
            // own span arrives after its warming period becomes a facility on that span instead of
            // waiting up to half a second for the next populator tick.
            if (Time.time - warmingEntry.FirstSeenTime >= WarmingPeriodSeconds)
            {
                // Graduate: remove atomically — only if we still own this key.
                if (_warmingFacilities.TryRemove(facilityKey, out warmingEntry))
                {
                    GameObject graduatedFacility = GraduateWarmingFacility(facilityKey, warmingEntry);
                    graduatedFacility.GetComponent<GenericFacilityControl>().Touch();
                    facility = graduatedFacility;
                    return true;
                }

                // Pruner raced us — entry is gone. Return null; next span will
                // either find the facility or create a fresh warming entry.
                _logger.LogDebug("[Warming] TryRemove failed for '{FacilityKey}' — pruner race", facilityKey);
            }

            // Still warming
            facility = null;
            return false;
        }

        // New service facility
        if (WarmingPeriodSeconds > 0f)
        {
            // Enter warming period
            _warmingFacilities.TryAdd(facilityKey, new WarmingEntry
            {
                FirstSeenTime = Time.time,
                TagParts = keyBuilder.Parts,
            });

            facility = null;
            return false;
        }

        // Warming disabled — immediate creation (legacy behavior)
        Vector3 spawnPosition = CohortMapProvider.GetNextAvailablePosition();
        spawnPosition.y += UnityEngine.Random.Range(-40f, 40f);

        facility = CreateServiceFacility(facilityKey, keyBuilder.Parts, spawnPosition);
        facility.GetComponent<GenericFacilityControl>().Touch();
        return true;
    }

    private GameObject CreateServiceFacility(string facilityKey, string[] tagParts, Vector3 localPosition)
    {
        // Peer service check: if the raw facility key matches a peer_service alias,
        // alias this span's service facility onto the dependency's existing facility
        // instead of creating a new service facility. This prevents duplicate nodes
        // when the same physical service emits spans from multiple instrumentation layers
        // (e.g. HttpClient spans + ExternalCallEventSource spans).
        if (tagParts.Length > 0)
        {
            // Parts[0] is the first matched key part. The peer service index is looked up with it,
            // not with the full facility key.
            string perServiceFacilityKey = tagParts[0]; // raw service key

            // Try to resolve through the peer service index
            // (handles case where peer_service span arrived+graduated before a service span)
            string existingKey = _peerServiceIndex.TryResolve(perServiceFacilityKey);

            if (existingKey is not null &&
                _facilities.TryGetValue(existingKey, out GameObject existingFacility) &&
                existingFacility != null)
            {
                GenericFacilityControl existingControl =
                    existingFacility.GetComponent<GenericFacilityControl>();

                // Only an inferred facility is adopted. An instrumented one with the same peer
                // alias is left alone, and a separate facility is created.
                if (existingControl != null && !existingControl.IsInstrumented)
                {
                    // Upgrade: the existing facility was inferred (db:/messaging: path).
                    // Mark it as instrumented and point facilityKey at it.
                    existingControl.IsInstrumented = true;
                    existingControl.Tags = tagParts;
                    // The service key becomes an alias of the inferred facility, so no new node,
                    // notification, camera target or layout node is added.
                    _facilities.TryAdd(facilityKey, existingFacility);
                    _logger.LogDebug("[PeerService] Service '{ServiceKey}' upgraded inferred facility '{DepKey}' via peer.service",
                        facilityKey, existingKey);
                    return existingFacility;
                }
            }
        }

        Vector3 worldPos = GraphNodes.transform.TransformPoint(localPosition);
        GameObject newFacility = Instantiate(Facility, worldPos, Quaternion.identity, GraphNodes.transform);
        GenericFacilityControl svcFacility = newFacility.GetComponent<GenericFacilityControl>();
        svcFacility.Parent = this;
        svcFacility.IsInstrumented = true;
        svcFacility.Tags = tagParts;

        WireTeleportToRoot(newFacility);

        _facilities.TryAdd(facilityKey, newFacility);

        var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();

        growl.AddNotification("Instrumented service " + facilityKey + " visualized.");

        CohortCameraGroupProvider.GetCohortCameraGroup().Add(newFacility.transform, 1.0f, 30.0f);

        if (LayoutEngine != null)
        {
            LayoutEngine.AddNode(newFacility, newFacility.transform.position);
        }

        return newFacility;
    }

    private GameObject GraduateWarmingFacility(string facilityKey, WarmingEntry warming)
    {
        _logger.LogDebug("[Warming] Graduating '{FacilityKey}' — {Connections} connections, {Spans} spans, {Deferred} deferred parents",
            facilityKey, warming.ConnectedFacilityKeys.Count, warming.ObservedSpanIds.Count, warming.UnresolvedParentSpanIds.Count);

        // Compute optimal position from accumulated connections
        Vector3 finalPosition = ComputeOptimalPosition(facilityKey, warming);

        GameObject newFacility = CreateServiceFacility(facilityKey, warming.TagParts, finalPosition);

        // Resolve any pending edges that were waiting on this facility
        foreach (string spanId in warming.ObservedSpanIds)
        {
            ResolvePendingEdges(spanId, facilityKey, newFacility);
        }

        return newFacility;
    }

    /// <summary>
    /// Graduates all warming entries that have completed their warming period, in bulk.
    /// Handles cursor misses where an entry's own span/connections don't trigger graduation.
    /// </summary>
    ///
    /// <remarks>
    /// Graduation conditions (either triggers):
    /// 1. At least one connected facility has already graduated (direct match via ConnectedFacilityKeys)
    /// 2. None of its connected entries is still waiting in this batch
    /// </remarks>
    private void BatchGraduateReadyEntries()
    {
        // Pass 1: collect all ready entries and move them out of _warmingFacilities
        var ready = new List<(string key, WarmingEntry entry)>();

        foreach (var kvp in _warmingFacilities.ToArray())
        {
            if (Time.time - kvp.Value.FirstSeenTime < WarmingPeriodSeconds)
                continue;

            if (_warmingFacilities.TryRemove(kvp.Key, out WarmingEntry entry))
            {
                ready.Add((kvp.Key, entry));
            }
        }

        if (ready.Count == 0)
            return;

        // Pass 1.5: Connect deferred parents before graduation.
        // Batch graduation removes all ready entries from _warmingFacilities upfront,
        // so ComputeOptimalPosition cannot resolve _warmingFacilities connections for
        // parents that are also graduating in this batch. Connect them here.
        foreach ((string key, WarmingEntry entry) in ready)
        {
            foreach (var deferredParent in entry.UnresolvedParentSpanIds)
            {
                if (_trail.TryGetValue(deferredParent, out string parentKey) && parentKey != key)
                {
                    entry.ConnectedFacilityKeys.Add(parentKey);
                }
            }
        }

        // Keys of the entries graduating in this batch.
        HashSet<string> readyKeys = new(ready.Select(r => r.key));

        _logger.LogDebug("[Warming] Batch graduating {Count} entries", ready.Count);

        // Pass 2: iteratively graduate entries (readyKeys was computed above)
        bool changed = true;

        // Each sweep graduates every entry that has a graduated neighbour or no neighbour still
        // waiting in the batch. The loop repeats while any sweep made progress. Example: A
        // connects to B, both are in the batch, and B has no connections. The first sweep
        // graduates B, and the next graduates A near B.
        while (changed && ready.Count > 0)
        {
            changed = false;

            // The list is walked backwards so RemoveAt(i) does not shift the entries still to be
            // visited.
            for (int i = ready.Count - 1; i >= 0; i--)
            {
                (string key, WarmingEntry entry) = ready[i];

                // Direct check: any connected facility already graduated (in _facilities)
                bool anyGraduated = entry.ConnectedFacilityKeys.Any(k => _facilities.ContainsKey(k));

                // Pairwise check: if any connected facility is also in this batch,
                // wait for it to graduate first. Circular deps within the same batch
                // fall through to pass 3.
                bool allInBatch = !entry.ConnectedFacilityKeys.Any(k => readyKeys.Contains(k));

                if (anyGraduated || allInBatch)
                {
                    GraduateWarmingFacility(key, entry);

                    ready.RemoveAt(i);
                    readyKeys.Remove(key);
                    changed = true;
                }
            }
        }

        // Pass 3: graduate remaining entries (true circular dependencies or stale references).
        foreach ((string key, WarmingEntry entry) in ready)
        {
            GraduateWarmingFacility(key, entry);
        }
    }

    /// <summary>
    /// Computes the warming position as the local space centroid of all connected facilities that have
    /// already graduated, then searches spiral slots around it for a free position.
    /// Falls back to the next spiral position if no connections are known yet.
    /// </summary>
    private Vector3 ComputeOptimalPosition(string facilityKey, WarmingEntry warming)
    {
        // The fallback is computed on every call, before it is known whether it will be used. The
        // spiral provider therefore advances once per graduation even when the centroid wins.
        Vector3 fallback = CohortMapProvider.GetNextAvailablePosition();
        fallback.y += UnityEngine.Random.Range(-40f, 40f);

        // 1. Resolve deferred parents (spans seen before parent span had a facility assigned)
        foreach (string deferredParent in warming.UnresolvedParentSpanIds)
        {
            if (!_trail.TryGetValue(deferredParent, out string parentKey))
                continue;

            if (parentKey == facilityKey)
                continue;

            // Parent may be in _facilities (graduated) or _warmingFacilities (still warming)
            if (_facilities.ContainsKey(parentKey) || _warmingFacilities.ContainsKey(parentKey))
            {
                warming.ConnectedFacilityKeys.Add(parentKey);
            }
        }

        // 2. Gather local positions (graph space) of all connected graduated facilities
        List<Vector3> connections = new();

        foreach (string connectedKey in warming.ConnectedFacilityKeys)
        {
            if (_facilities.TryGetValue(connectedKey, out GameObject graduatedFacility))
            {
                if (graduatedFacility != null)
                {
                    // Positions are converted into GraphNodes local space because
                    // CreateServiceFacility expects a local position and transforms it back to
                    // world space itself.
                    connections.Add(GraphNodes.transform.InverseTransformPoint(graduatedFacility.transform.position));
                }
            }
        }

        if (connections.Count == 0)
        {
            _logger.LogDebug("[Warming] '{FacilityKey}' — FALLBACK ({Tracked} tracked, {Deferred} deferred)",
                facilityKey, warming.ConnectedFacilityKeys.Count, warming.UnresolvedParentSpanIds.Count);
            return fallback;
        }

        // 3. Centroid of connections in object space
        Vector3 centroid = Vector3.zero;

        foreach (Vector3 pos in connections)
        {
            centroid += pos;
        }

        // Example: connected facilities at local (0,0,0) and (100,0,0) give a centroid of
        // (50,0,0).
        centroid /= (float)connections.Count;

        // 4. Search spiral slots around the centroid for a free position in object space
        float jitter = WarmingJitterRadius;
        Vector3 bestPosition = centroid;
        // Up to 20 spiral offsets, scaled by jitter, are tried in order. If all 20 are occupied,
        // bestPosition stays at the bare centroid.
        foreach (var slot in SpiralMath.GenerateSpiralPositions(0, 0, 0, false, count: 20))
        {
            Vector3 candidate = centroid + (new Vector3(slot.X, slot.Y, slot.Z) * jitter);
            bool occupied = false;
            foreach (var kvp in _facilities)
            {
                if (kvp.Value == null) continue;
                Vector3 fLocal = GraphNodes.transform.InverseTransformPoint(kvp.Value.transform.position);
                // A slot counts as occupied when any facility lies within jitter times the square
                // root of 0.5. With the default 75 that is about 53 units.
                if ((candidate - fLocal).sqrMagnitude < jitter * jitter * 0.5f)
                { occupied = true; break; }
            }
            if (!occupied) { bestPosition = candidate; break; }
        }

        // 5. Add a bit of vertical variety toward the end
        bestPosition.y += UnityEngine.Random.Range(-40f, 40f);

        _logger.LogDebug("[Warming] '{FacilityKey}' — CENTROID ({Connections} connections)",
            facilityKey, connections.Count);

        return bestPosition;
    }

    private bool TryGetOrAddDependencyFacility(Span message, GameObject facility, out IDictionary<string, GameObject> dependencyFacilities)
    {
        // Server spans never produce dependency facilities. Callers then receive a null map, and
        // TryGetOrAddFacilityEdge treats that the same as an empty one.
        if (message.SpanKind == (int)SpanKind.Server)
        {
            dependencyFacilities = null;
            return false;
        }

        Dictionary<string, GameObject> dependencyFacilityMap = new Dictionary<string, GameObject>();
        IDictionary<string, object> mergedAttributes = MergeAttributes(message.ResourceAttributes, message.Attributes);

        // Note: this is a collection in case of peer service, server address, or net peer name but we only take the first.
        IEnumerable<string> dependencyFacilityKeys = GetDependencyFacilityKeys(mergedAttributes, out FacilityKeyBuilder _);

        foreach (string dependencyFacilityKey in dependencyFacilityKeys)
        {
            // A dependency key that is already present, including one that is an alias, is reused
            // directly. Only a miss can create an inferred facility.
            if (!_facilities.TryGetValue(dependencyFacilityKey, out GameObject dependencyFacility))
            {
                // Peer service check: if span has peer.service that matches an existing
                // service facility, alias this dep key to that facility instead of creating
                // a new one. This prevents duplicate facility nodes for the same service.
                string peerService = mergedAttributes != null &&
                    mergedAttributes.TryGetValue("peer.service", out object peerServiceObj)
                        ? peerServiceObj?.ToString()
                        : null;

                if (!string.IsNullOrEmpty(peerService) &&
                    _facilities.TryGetValue(peerService, out GameObject existingFacility) &&
                    existingFacility != null)
                {
                    GenericFacilityControl existingControl = existingFacility.GetComponent<GenericFacilityControl>();
                    if (existingControl is not null)
                    {
                        // Alias the dedup key to the existing facility
                        _facilities.TryAdd(dependencyFacilityKey, existingFacility);
                        dependencyFacilityMap.Add(dependencyFacilityKey, existingFacility);
                        existingControl.Touch();
                        _logger.LogDebug("[PeerService] Dependency '{DepKey}' aliased to existing facility via peer.service='{PeerService}'",
                            dependencyFacilityKey, peerService);
                        // The alias was already added to the map above, so the loop skips the
                        // shared add at the bottom. Adding it again would throw on the duplicate
                        // key.
                        continue;
                    }
                }

                // Randomized spawn position
                Vector3 spawnPosition = CohortMapProvider.GetNextAvailablePosition();
                spawnPosition.y += UnityEngine.Random.Range(-40f, 40f);

                // Instantiate in world space as a child of GraphNodes
                Vector3 spawnWorldPos = GraphNodes.transform.TransformPoint(spawnPosition);
                dependencyFacility = Instantiate(Facility, spawnWorldPos, Quaternion.identity, GraphNodes.transform);

                // Set Startup Values
                GenericFacilityControl dependencyFacilityControl = dependencyFacility.GetComponent<GenericFacilityControl>();
                dependencyFacilityControl.Parent = this;

                string env = message.ResourceAttributes != null &&
                    message.ResourceAttributes.TryGetValue("deployment.environment", out object value)
                        ? value?.ToString()
                        : string.Empty;

                // The tags are the colon-separated key parts plus the environment. Union also
                // drops duplicates, so an empty environment or a repeated part appears only once.
                dependencyFacilityControl.Tags = dependencyFacilityKey.Split(':')
                    .Union(new string[] { env })
                    .ToArray();

                WireTeleportToRoot(dependencyFacility);

                _facilities.TryAdd(dependencyFacilityKey, dependencyFacility);

                // Register in peer service index so service spans can find this facility
                if (!string.IsNullOrEmpty(peerService))
                {
                    // Recording the mapping lets a later service span whose service key equals
                    // this peer.service adopt this inferred facility in CreateServiceFacility
                    // instead of spawning a second node.
                    _peerServiceIndex.Register(peerService, dependencyFacilityKey);
                }

                var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();

                growl.AddNotification("Inferred service " + dependencyFacilityKey + " visualized.");

                CohortCameraGroupProvider.GetCohortCameraGroup().Add(dependencyFacility.transform, 1.0f, 30.0f);

                if (LayoutEngine != null)
                {
                    LayoutEngine.AddNode(dependencyFacility, dependencyFacility.transform.position);
                }
            }

            // Always add to dependency map so callers can strengthen edges
            dependencyFacilityMap.Add(dependencyFacilityKey, dependencyFacility);
            dependencyFacility.GetComponent<GenericFacilityControl>().Touch();
        }

        dependencyFacilities = dependencyFacilityMap;
        return true;
    }

    private bool TryGetOrAddFacilityEdge(Span message, GameObject facility, IDictionary<string, GameObject> dependencyFacilities)
    {
        var facilities = new List<Transform>();

        var facilityEdges = facility.GetComponent<DirectedGraphEdgeManagerControl>();

        // We validate these in case a parent span fell down the queue or we are starting up fresh.
        bool hasError = message.HasError();
        bool isProducer = message.IsProducer();
        // Unset or error status counts as finished and closes one in-flight call on the edge.
        // Producer spans open one instead, and the producer check runs first.
        bool isCompletedSpan = message.StatusCode == (int)SpanStatusCode.Unset || message.HasError();

        if (!string.IsNullOrEmpty(message.ParentSpanId) &&
            _trail.TryGetValue(message.ParentSpanId, out string existingDirectedFacilityEdgeKey))
        {
            IDictionary<string, object> mergedAttributes = MergeAttributes(message.ResourceAttributes, message.Attributes);
            string parentFacilityKey = GetServiceFacilityKey(mergedAttributes, out FacilityKeyBuilder _);

            // The edge goes from the parent span's facility to this one only when they differ. A
            // parent in the same service only adds a local pulse.
            if (existingDirectedFacilityEdgeKey != parentFacilityKey &&
                _facilities.TryGetValue(existingDirectedFacilityEdgeKey, out GameObject parentFacility))
            {
                if (FpsMonitorControl.IsWithinAllowedFps)
                {
                    parentFacility.GetComponent<PulseManagerControl>()
                        .SpawnTrace(facility.transform, hasError);
                }

                // If this spans parent is in a different facility...
                var directedFacilityEdgeToLinkParentFacilityToCurrentSpanManager =
                    parentFacility.GetComponent<DirectedGraphEdgeManagerControl>();

                directedFacilityEdgeToLinkParentFacilityToCurrentSpanManager.AddOrStrengthenEdge(parentFacilityKey,
                    facility, 1.0f, 0.0f);

                if (directedFacilityEdgeToLinkParentFacilityToCurrentSpanManager.TryGetEdge(parentFacilityKey, out DirectedGraphEdgeControl edgeToUpdate))
                {
                    if (isProducer)
                    {
                        edgeToUpdate.IncrementInFlight();
                    }
                    else if (isCompletedSpan)
                    {
                        edgeToUpdate.DecrementInFlight();
                    }

                    if (hasError)
                    {
                        edgeToUpdate.MarkError();
                    }
                }
            }
            else if (existingDirectedFacilityEdgeKey != parentFacilityKey &&
                     _warmingFacilities.TryGetValue(existingDirectedFacilityEdgeKey, out WarmingEntry parentWarming))
            {
                // Parent service is also in warming period — track connection for convergence
                parentWarming.ConnectedFacilityKeys.Add(parentFacilityKey);

                // Register this span's outbound edge so it can be resolved when the
                // parent facility graduates
                RegisterPendingEdge(message.ParentSpanId, parentFacilityKey, facility);

                facilities.Add(facility.transform);
            }
            else
            {
                // Parent here is the same service
                facilities.Add(facility.transform);
            }
        }
        else if (!(message.HasError() || message.IsProducer()))
        {
            facilities.Add(facility.transform);
        }

        // Parent span's facility not yet assigned.
        // Register a pending edge so it resolves when the parent span's service facility appears.
        if (!string.IsNullOrEmpty(message.ParentSpanId) &&
            !_trail.TryGetValue(message.ParentSpanId, out _))
        {
            IDictionary<string, object> mergedAttributes = MergeAttributes(message.ResourceAttributes, message.Attributes);
            string parentFacilityKey = GetServiceFacilityKey(mergedAttributes, out FacilityKeyBuilder _);
            RegisterPendingEdge(message.ParentSpanId, parentFacilityKey, facility);
        }

        if (dependencyFacilities is not null && dependencyFacilities.Any())
        {
            foreach (KeyValuePair<string, GameObject> depobj in dependencyFacilities)
            {
                facilityEdges.AddOrStrengthenEdge(depobj.Key, depobj.Value, 1.0f, 0.0f);

                if (facilityEdges.TryGetEdge(depobj.Key, out DirectedGraphEdgeControl edge))
                {
                    if (isProducer)
                    {
                        edge.IncrementInFlight();
                    }
                    else if (isCompletedSpan)
                    {
                        edge.DecrementInFlight();
                    }

                    if (hasError)
                    {
                        edge.MarkError();
                    }
                }

                // For consumer spans the pulse travels from the dependency to this facility. For
                // other kinds the dependency is added to this facility's outgoing pulse path.
                if (message.SpanKind == (int)SpanKind.Consumer)
                {
                    if (FpsMonitorControl.IsWithinAllowedFps)
                    {
                        depobj.Value.GetComponent<PulseManagerControl>()
                            .SpawnTrace(facility.transform, hasError);
                    }
                }
                else
                {
                    facilities.Add(depobj.Value.transform);

                    if (!message.IsProducer())
                    {
                        facilities.Add(facility.transform);
                    }
                }
            }
        }

        if (!facilities.Any())
        {
            return true;
        }

        if (FpsMonitorControl.IsWithinAllowedFps)
        {
            facility.GetComponent<PulseManagerControl>()
                .SpawnTrace(facilities, hasError);
        }

        return true;
    }

    /// <summary>
    /// Each parent span id maps to a list of child facilities waiting for it. Duplicate children
    /// are kept, so the resolved edge is strengthened once per registration.
    /// </summary>
    private void RegisterPendingEdge(string parentSpanId, string childFacilityKey, GameObject childFacility)
    {
        if (string.IsNullOrEmpty(parentSpanId))
        {
            return;
        }

        if (!_pendingEdges.TryGetValue(parentSpanId, out List<(string childFacilityKey, GameObject childFacility)> list))
        {
            list = new List<(string childFacilityKey, GameObject childFacility)>();
        }

        list.Add((childFacilityKey, childFacility));
        // Set replaces the entry, so the 60 second absolute expiry restarts on every registration
        // for the same parent span id.
        _pendingEdges.Set(parentSpanId, list, _pendingEdgeCacheOptions);
    }

    private void ResolvePendingEdges(string spanId, string parentFacilityKey, GameObject parentFacility)
    {
        if (!_pendingEdges.TryGetValue(spanId, out List<(string childFacilityKey, GameObject childFacility)> pendingList))
        {
            return;
        }

        // The entry is removed before its edges are built, so each pending list is resolved at
        // most once.
        _pendingEdges.Remove(spanId);

        foreach ((string childFacilityKey, GameObject childFacility) in pendingList)
        {
            // Self edges are skipped, and so are children whose GameObject has since been
            // destroyed, for example by the pruner.
            if (childFacility == null || parentFacilityKey == childFacilityKey)
            {
                continue;
            }

            parentFacility.GetComponent<DirectedGraphEdgeManagerControl>()
                .AddOrStrengthenEdge(childFacilityKey, childFacility, 1.0f, 0.0f);

            if (FpsMonitorControl.IsWithinAllowedFps)
            {
                parentFacility.GetComponent<PulseManagerControl>()
                    .SpawnTrace(childFacility.transform, false);
            }
        }
    }

    private bool AddLog(Log message)
    {
        // Logs with a SpanId and an rpc.system attribute are dropped; AddLog still returns success.
        if (message.SpanId is not null &&
            message.Attributes is not null &&
            message.Attributes.TryGetValue("rpc.system", out object _))
        {
            return true;
        }

        if (TryGetOrAddServiceFacility(message, out GameObject facility))
        {
            facility.GetComponent<GenericFacilityControl>()
                .AddLogBlock(message);
        }

        return true;
    }

    private bool AddTrace(Span message)
    {
        // Internal spans are consumed and counted but never touch the map.
        if (message.IsInternal())
        {
            return true;
        }

        IDictionary<string, object> mergedAttributes = MergeAttributes(message.ResourceAttributes, message.Attributes);
        string facilityKey = GetServiceFacilityKey(mergedAttributes, out FacilityKeyBuilder _);

        // A false result means the service is warming. Its span still feeds placement data through
        // AccumulateWarmingConnections.
        if (TryGetOrAddServiceFacility(message, out GameObject facility))
        {
            facility.GetComponent<GenericFacilityControl>()
                .AddProcessBlock(message);

            if (TryGetOrAddDependencyFacility(message, facility, out IDictionary<string, GameObject> dependencyFacilities))
            {
                if (dependencyFacilities is not null)
                {
                    foreach (GameObject depFacility in dependencyFacilities.Values)
                    {
                        depFacility.GetComponent<GenericFacilityControl>()?.AddProcessBlock(message);
                    }
                }
            }

            TryGetOrAddFacilityEdge(message, facility, dependencyFacilities);

            // Resolve any pending cross-service edges that were waiting for THIS span to become a facility
            ResolvePendingEdges(message.SpanId, facilityKey, facility);
        }
        else
        {
            // Service facility is in warming period — check for connections to other warming entries
            AccumulateWarmingConnections(facilityKey, message);
        }

        // Cache regardless of warming state — prevents false "root span" exemption when
        // facility graduates and spans try to catch up via TryGetOrAddFacilityEdge
        _trail.Set(message.SpanId, facilityKey, _memoryCacheEntryOptions);

        return true;
    }

    private void AccumulateWarmingConnections(string warmingKey, Span message)
    {
        if (!_warmingFacilities.TryGetValue(warmingKey, out WarmingEntry warming))
        {
            return;
        }

        // These span ids are replayed through ResolvePendingEdges at graduation, so children that
        // arrived during warming get their edges.
        warming.ObservedSpanIds.Add(message.SpanId);

        // Track connection to parent span's facility (may be in either dictionary)
        if (!string.IsNullOrEmpty(message.ParentSpanId) &&
            _trail.TryGetValue(message.ParentSpanId, out string parentCachedKey))
        {
            if (parentCachedKey != warmingKey)
            {
                if (_facilities.ContainsKey(parentCachedKey))
                {
                    // Parent already graduated — immediate connection
                    warming.ConnectedFacilityKeys.Add(parentCachedKey);
                }
                else if (_warmingFacilities.TryGetValue(parentCachedKey, out WarmingEntry parentWarming))
                {
                    // Parent also still warming — connect both ways for bidirectional convergence
                    warming.ConnectedFacilityKeys.Add(parentCachedKey);
                    // Both entries record the link, so whichever graduates second is placed next
                    // to the first.
                    parentWarming.ConnectedFacilityKeys.Add(warmingKey);
                }
            }
        }
        else if (!string.IsNullOrEmpty(message.ParentSpanId))
        {
            // Parent span not seen yet — defer connection resolution until parent graduates
            warming.UnresolvedParentSpanIds.Add(message.ParentSpanId);
        }

        // Track connections to dependency facilities (db:, messaging:, etc.)
        IDictionary<string, object> mergedAttributes = MergeAttributes(message.ResourceAttributes, message.Attributes);
        IEnumerable<string> dependencyFacilityKeys = GetDependencyFacilityKeys(mergedAttributes, out FacilityKeyBuilder _);

        foreach (string depFacilityKey in dependencyFacilityKeys)
        {
            if (_facilities.ContainsKey(depFacilityKey))
            {
                warming.ConnectedFacilityKeys.Add(depFacilityKey);
            }
            else if (depFacilityKey != warmingKey &&
                     _warmingFacilities.TryGetValue(depFacilityKey, out WarmingEntry depWarming))
            {
                // Dependency is also warming — connect both ways
                warming.ConnectedFacilityKeys.Add(depFacilityKey);
                depWarming.ConnectedFacilityKeys.Add(warmingKey);
            }
        }
    }

    /// <summary>
    /// Returns "unknown" when no service name, instance id or peer address is present. All such
    /// telemetry then shares one facility.
    /// </summary>
    private string GetServiceFacilityKey(IDictionary<string, object> attributes, out FacilityKeyBuilder keyBuilder)
    {
        try
        {
            bool validFacilityKeyFound = false;
            keyBuilder = new FacilityKeyBuilder();

            string[] serviceNameKeys = { "service.name" };
            if (keyBuilder.TryParse(attributes, serviceNameKeys))
            {
                validFacilityKeyFound = true;
            }

            string[] serviceInstanceKeys = { "service.instance.id" };
            if (keyBuilder.TryParse(attributes, serviceInstanceKeys))
            {
                validFacilityKeyFound = true;
            }

            // Micro-services frequently lack service.instance.id or service.name but are otherwise instrumented.
            // This fallback ensures such services are still visualized.
            if (validFacilityKeyFound)
            {
                return keyBuilder.ToString();
            }

            string[] peerServiceKeys = { "server.address", "net.peer.name", "peer.service" };

            if (keyBuilder.TryParse(attributes, peerServiceKeys, NormalizeUri))
            {
                validFacilityKeyFound = true;
            }

            return validFacilityKeyFound
                ? keyBuilder.ToString()
                : "unknown";
        }
        catch (Exception)
        {
            // On an exception the builder is null. Callers that read keyBuilder.Parts depend on
            // this path not being reached for spans that go on to create facilities.
            keyBuilder = null;
            return "unknown";
        }
    }

    private IEnumerable<string> GetDependencyFacilityKeys(IDictionary<string, object> attributes, out FacilityKeyBuilder keyBuilder)
    {
        try
        {
            bool validFacilityKeyFound = false;
            keyBuilder = new FacilityKeyBuilder();
            // With no attributes there is nothing to build a dependency key from, so no dependency
            // facility is created.
            if (attributes is null || !attributes.Any())
            {
                return Array.Empty<string>();
            }

            string[] peerSvcKeys = { "server.address", "net.peer.name", "peer.service" };

            if (keyBuilder.TryParse(attributes, peerSvcKeys, NormalizeUri))
            {
                validFacilityKeyFound = true;
            }

            string[] dbKeys = { "db.system", "messaging.system" };
            if (keyBuilder.TryParse(attributes, dbKeys))
            {
                validFacilityKeyFound = true;
            }

            // Handles mysql, postgres, solaces, eventhub, etc
            string[] dbSubKeys = { "db.name", "message.destination" };
            if (keyBuilder.TryParse(attributes, dbSubKeys))
            {
                validFacilityKeyFound = true;
            }

            string[] serverPortKeys = { "server.port", "net.peer.port" };
            if (keyBuilder.TryParse(attributes, serverPortKeys))
            {
                validFacilityKeyFound = true;
            }

            // At most one key is returned, combining every matching group, for example a peer
            // host, db.system, db.name and port.
            return validFacilityKeyFound
                ? new[] { keyBuilder.ToString() }
                : Enumerable.Empty<string>();
        }
        catch (Exception)
        {
            keyBuilder = null;
            return Enumerable.Empty<string>();
        }
    }

    private string NormalizeUri(string rawUri)
    {
        try
        {
            if (Uri.TryCreate(rawUri, UriKind.Absolute, out Uri uri) &&
                !string.IsNullOrWhiteSpace(uri.Host))
            {
                return uri.Host ?? ""; // Normalize host to string
            }

            if (Uri.TryCreate($"unknown://{rawUri}", UriKind.Absolute, out uri))
            {
                return uri.Host ?? ""; // Normalize host to string
            }

            throw new InvalidOperationException();
        }
        catch
        {
            // Fallback: return raw cleaned value
            return rawUri;
        }
    }

    /// <summary>
    /// Merges resource and span attributes. Span attribute values take precedence.
    /// </summary>
    /// <param name="resourceAttrs">The resource attributes dictionary.</param>
    /// <param name="spanAttrs">The span attributes dictionary.</param>
    /// <returns>A merged dictionary containing all attributes.</returns>
    private static IDictionary<string, object> MergeAttributes(
        IDictionary<string, object> resourceAttrs,
        IDictionary<string, object> spanAttrs)
    {
        // Resource attributes are copied first so that span attributes with the same key overwrite
        // them.
        var merged = new Dictionary<string, object>();

        if (resourceAttrs is not null)
        {
            foreach (KeyValuePair<string, object> kvp in resourceAttrs)
            {
                merged[kvp.Key] = kvp.Value;
            }
        }

        // Span attributes take precedence over resource attributes
        if (spanAttrs is not null)
        {
            foreach (KeyValuePair<string, object> kvp in spanAttrs)
            {
                merged[kvp.Key] = kvp.Value;
            }
        }

        return merged;
    }

    protected override void OnDestroy()
    {
        _newTraceMessages.Clear();
        _newLogMessages.Clear();
        // The caches are disposed here because MemoryCache holds resources that are not released
        // when the component is destroyed.
        _trail.Dispose();
        _pendingEdges.Dispose();
        _warmingFacilities.Clear();

        base.OnDestroy();
    }

    /// <summary>
    /// Sets the exit portal's teleport destination to the FacilityPortalContainer transform.
    /// Disables relativity components so the portal stays pinned to world space instead of
    /// following the parent facility during layout operations.
    /// </summary>
    private void WireTeleportToRoot(GameObject facility)
    {
        if (FacilityPortalContainer == null)
        {
            return;
        }

        GenericFacilityControl control = facility.GetComponent<GenericFacilityControl>();
        if (control == null || control.ExitPortal == null)
        {
            return;
        }

        // The exit portal anchors to the shared container rather than to the facility.
        control.ExitPortalAnchor = FacilityPortalContainer;

        // Disable the physics affector so the portal doesn't follow the facility during layout.
        Transform physAffector = control.ExitPortal.transform.Find("Portal1PhysicsAffector");
        if (physAffector != null)
        {
            physAffector.gameObject.SetActive(false);
        }

        // Disable the box volume so the portal stays pinned to FacilityPortalContainer
        Transform boxTeleport = control.ExitPortal.transform.Find("Portal1BoxVolume");
        if (boxTeleport != null)
        {
            boxTeleport.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Activates the exit portal for a facility and repositions it to its ring slot on the RootFacility container.
    /// </summary>
    public void PushExitPortal(GenericFacilityControl facility)
    {
        if (facility == null || facility.ExitPortal == null || FacilityPortalContainer == null)
        {
            return;
        }

        // Cancel any pending hide — reuses the slot immediately, no recalculation needed
        if (_portalLingerCoroutines.TryGetValue(facility, out Coroutine pending))
        {
            StopCoroutine(pending);
            _portalLingerCoroutines.Remove(facility);
        }

        // Assign ring slot by index — position fixed on entry, never recalculated while active
        if (!_activePortals.Contains(facility))
        {
            _activePortals.Add(facility);
        }

        if (!_portalRingPositions.ContainsKey(facility))
        {
            (float polarX, float polarZ) = CircleMath.GetPositionOnCircle(_activePortals.IndexOf(facility) * PortalRingStepDegrees, PortalRingRadius);
            float xPos = polarX;
            float zPos = polarZ;
            _portalRingPositions[facility] = new Vector3(xPos, 0f, zPos);
        }

        facility.ExitPortalAnchor = FacilityPortalContainer;
        facility.ExitPortalRingOffset = _portalRingPositions[facility];
        facility.ExitPortal.SetActive(true);
    }

    /// <summary>
    /// Deactivates the exit portal for a facility.
    /// </summary>
    public void PopExitPortal(GenericFacilityControl facility)
    {
        if (facility == null || facility.ExitPortal == null)
        {
            return;
        }

        // Never entered the ring — nothing to do
        if (!_activePortals.Contains(facility))
        {
            return;
        }

        // While lingering the portal stays in _activePortals and keeps its slot, so a
        // PushExitPortal within ExitPortalLingerSeconds restores it unchanged.
        if (ExitPortalLingerSeconds > 0f)
        {
            var c = StartCoroutine(LingerThenHide(facility));
            _portalLingerCoroutines[facility] = c;
        }
        else
        {
            RemovePortal(facility);
        }
    }

    private void RemovePortal(GenericFacilityControl facility)
    {
        facility.ExitPortal.SetActive(false);
        facility.ExitPortalAnchor = null;
        facility.ExitPortalRingOffset = Vector3.zero;

        _portalRingPositions.Remove(facility);
        _activePortals.Remove(facility);

        // Removing a portal compacts the ring. Every remaining portal moves to the slot matching
        // its new index, so the ring has no gaps.
        ReassignRingPositions();
    }

    private void ReassignRingPositions()
    {
        _portalRingPositions.Clear();
        for (int ringTargetSlot = 0; ringTargetSlot < _activePortals.Count; ringTargetSlot++)
        {
            GenericFacilityControl targetFacility = _activePortals[ringTargetSlot];
            (float polarX, float polarZ) = CircleMath.GetPositionOnCircle(ringTargetSlot * PortalRingStepDegrees, PortalRingRadius);
            float xPos = polarX;
            float zPos = polarZ;
            Vector3 ringPosition = new Vector3(xPos, 0f, zPos);
            _portalRingPositions[targetFacility] = ringPosition;
            targetFacility.ExitPortalRingOffset = ringPosition;
        }
    }

    private IEnumerator LingerThenHide(GenericFacilityControl facility)
    {
        // This reads the current ExitPortalLingerSeconds when the hide starts, so changing it
        // later does not affect portals already lingering.
        yield return new WaitForSeconds(ExitPortalLingerSeconds);

        _portalLingerCoroutines.Remove(facility);

        // The facility may have been destroyed, for example by the pruner, while the coroutine
        // waited.
        if (facility != null && facility.ExitPortal != null)
        {
            RemovePortal(facility);
        }
    }
}
}
