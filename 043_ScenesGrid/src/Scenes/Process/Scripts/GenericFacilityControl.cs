/*
 * Base Unity component for one facility node in a service graph. Spans, logs and instance records
 * are written into a history, which is this facility's own segment or a shared store's entry once
 * KeepHistoryIn is called. Each refresh interval, Update redraws the count label, neon and error
 * ambiance from that history and any server look. On a separate, staggered interval it sets an
 * effects level from idleness, failure and viewer distance, pauses ambient portal effects when Off
 * and gives up its error-fire grant. The registered fire budget turns the fire back on through
 * SetErrorFireGranted. Phantom facilities show sender rates and standing instead of counts, and
 * LateUpdate keeps the exit portal pinned to its anchor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Spatial.Scripts;
using IF.Unity.UI;
using IF.Unity.UI.Binding.Scripts;
using IF.Unity.UI.Binding.Scripts.OneWay;
using IF.Unity.UI.PlayerControls.Scripts;
using IF.Unity.UI.Input.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scenes.Process.Scripts.GenAi;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;
using Scenes.Grid.Scripts.Table;
using Span = IF.APM.Dto.Adx.Data.Span;
using TMPro;
using Unity.Profiling;
using UnityEngine;
using Log = IF.APM.Dto.Adx.Data.Log;

namespace Scenes.Grid.Scenes.Process.Scripts;
using Log = IF.APM.Dto.Adx.Data.Log;

/// <summary>
/// Runs this component's Awake, OnEnable and per-frame methods before those of scripts left at the
/// default order of 0.
/// </summary>
[DefaultExecutionOrder(-100)]
public abstract class GenericFacilityControl : InteractableControl, IArrivalAnchor, IUpdateBehaviour, ILateUpdateBehaviour
{
    /// <summary>
    /// Picks the label and neon path. When false, the label shows a caller rate from the statistics
    /// snapshot. When true, it shows an abbreviated lifetime operation count, and consumer spans
    /// and instance counts are also recorded.
    /// </summary>
    public bool IsInstrumented;
    
    /// <summary>
    /// Idle threshold in seconds, used both by the neon idle test and by the effects policy, so the
    /// two agree.
    /// </summary>
    [UnityEngine.Range(15, 300)] public int MaxSecondsBeforeIdle = 300;
    /// <summary>
    /// Update redraws labels and neon only on frames where _timeSinceLastUpdate is exactly zero. It
    /// is reset once it passes this value, so with 15 a redraw happens roughly every 15 seconds
    /// plus one frame.
    /// </summary>
    [UnityEngine.Range(5, 300)] public int MaxSecondsBeforeRefresh = 15;
    [Header("Effects follow traffic")]
    [Tooltip("Seconds between effects-level evaluations. Independent of MaxSecondsBeforeRefresh so a facility " +
             "that goes quiet, or wakes up, is noticed within about this long rather than within a label refresh.")]
    [UnityEngine.Range(0.1f, 10f)]
    public float EffectsEvaluationIntervalSeconds = 1f;
    [Tooltip("Beyond this distance from the main camera an active facility drops to Reduced: its error fire " +
             "stops competing for the fire budget, while neon, the red spot light and ambient effects stay. " +
             "0 disables.")]
    public float ReducedEffectsDistance = 200f;
    [Tooltip("Rotators stopped while idle. Leave empty to use every RotationControl on a GameObject named " +
             "'Pyramid' under this facility.")]
    public List<RotationControl> AmbientRotators = new();
    [Tooltip("The fire under ErrorAmbiance, rationed by FacilityFireBudgetControl. Leave empty to use each " +
             "direct child of ErrorAmbiance that contains a ParticleSystem (the red spot light has none, so " +
             "it always shows).")]
    public List<GameObject> ErrorFireObjects = new();
    static readonly ProfilerMarker UpdateMarker = new("GenericFacilityControl.Update");
    static readonly ProfilerMarker EffectsMarker = new("GenericFacilityControl.EvaluateEffects");
    /// <summary>
    /// Accumulates frame time since the last redraw; zero means a redraw is due on this frame.
    /// </summary>
    float _timeSinceLastUpdate;
    /// <summary>
    /// The failing state last reported to the layout engine, so SetError is called only on a
    /// change.
    /// </summary>
    bool _errorFlinchActive;
    readonly FacilityEffectsPolicy _effectsPolicy = new();
    /// <summary>
    /// Each target array below has a matching bool array of the same length, sized in
    /// ResolveEffectTargets. It holds the state saved when suppression starts, so lifting
    /// suppression restores what was there rather than forcing everything on.
    /// </summary>
    Light[] _portalLights = System.Array.Empty<Light>();
    bool[] _portalLightsEnabled = System.Array.Empty<bool>();
    ParticleSystem[] _portalParticles = System.Array.Empty<ParticleSystem>();
    bool[] _portalParticlesPlaying = System.Array.Empty<bool>();
    SkinnedMeshRenderer[] _portalSkins = System.Array.Empty<SkinnedMeshRenderer>();
    bool[] _portalSkinsUpdateWhenOffscreen = System.Array.Empty<bool>();
    RotationControl[] _ambientRotators = System.Array.Empty<RotationControl>();
    bool[] _ambientRotatorsEnabled = System.Array.Empty<bool>();
    GameObject[] _errorFireObjects = System.Array.Empty<GameObject>();
    bool[] _errorFireObjectsActive = System.Array.Empty<bool>();

    /// <summary>
    /// Null when no player controls are found; Update then never freezes.
    /// </summary>
    PlayerControlsControl _playerControls;

    [Tooltip("Landing transform when the avatar teleports TO this facility (e.g. from a table row tap). " +
             "Typically the ResolutionPoint on the platform.")]
    [Header("Teleport")]
    public Transform EntryTeleportTarget;

    [Tooltip("The facility's exit portal (Portal1 GameObject). Stays in hierarchy but world position " +
             "pinned to ExitPortalAnchor.")]
    [Header("Portal")]
    public GameObject ExitPortal;

    [Tooltip("Label on the exit portal. Set to the facility name so the user knows where the portal leads.")]
    public TMP_Text ExitPortalLabel;

    /// <summary>
    /// LateUpdate places ExitPortal at this anchor plus ExitPortalRingOffset, with the offset taken
    /// in the anchor's local space.
    /// </summary>
    [HideInInspector] public Transform ExitPortalAnchor;
    [HideInInspector] public Vector3 ExitPortalRingOffset;

    public GameObject IdleNeon;
    public GameObject SuccessNeon;
    public GameObject ErrorNeon;

    public GameObject ErrorAmbiance;

    [Tooltip("The always-active entry portal whose light, particles and skinned meshes are ambient. Leave " +
             "empty to use the 'Portal2' sibling of ExitPortal, or 'PortalTunnel/Portal2' under this facility.")]
    public GameObject IdlePortal;

    const string PortalTunnelName = "PortalTunnel";
    const string IdlePortalName = "Portal2";
    const string PyramidName = "Pyramid";

    FacilityEffectsLevel _effectsLevel;
    float _timeSinceEffectsEvaluation;
    /// <summary>
    /// Set by Touch and ApplyServerLook. While the level is Off, it makes the next evaluation run
    /// on the very next frame instead of waiting out the interval.
    /// </summary>
    bool _effectsWakeRequested;
    FacilityFireBudgetControl _fireBudget;
    /// <summary>
    /// These flags make SetAmbientSuppressed and SetErrorFireGranted do nothing on a repeated call.
    /// Without them, a second suppress would save the already-disabled states and a later restore
    /// would leave everything off.
    /// </summary>
    bool _ambientSuppressed;
    bool _errorFireSuppressed;

    /// <summary>
    /// A facility is in its local error window when its last error is less than five minutes before
    /// the current UTC time.
    /// </summary>
    static readonly TimeSpan ErrorWindow = TimeSpan.FromMinutes(5d);

    public static TimeSpan ErrorWindowLength => ErrorWindow;

    /* the history shown is the store's entry for this facility, or _ownHistory built on _ownSegment when there is no store */
    readonly FacilityHistorySegment _ownSegment = new();

    FacilityHistory _ownHistory;
    FacilityHistoryStore _historyStore;
    string _historyKey;

    /// <summary>
    /// Without a store, the own history is built lazily around _ownSegment on first read. With a
    /// store, every read goes to the store's entry for _historyKey.
    /// </summary>
    FacilityHistory History => _historyStore == null ? _ownHistory ??= new FacilityHistory([_ownSegment]) : _historyStore.ShownOn(_historyKey);

    /// <summary>
    /// Without a store, all writes land on _ownSegment whatever node id the span carries. With a
    /// store, a write goes to the segment for spanNodeId, or for the facility's own key when that
    /// is null or empty, filed under the facility key.
    /// </summary>
    FacilityHistorySegment Writing(string spanNodeId) => _historyStore == null
        ? _ownSegment
        : _historyStore.Write(string.IsNullOrEmpty(spanNodeId) ? _historyKey : spanNodeId, _historyKey);

    /// <summary>
    /// A null or empty node id is ignored, so the facility keeps its own history. Once a store is
    /// set, History no longer reads _ownSegment, so anything written before this call stops being
    /// shown.
    /// </summary>
    public void KeepHistoryIn(FacilityHistoryStore store, string nodeId)
    {
        if (string.IsNullOrEmpty(nodeId)) return;
        _historyStore = store;
        _historyKey = nodeId;
    }

    // static so a run, box or facility created later picks up the rates that were loaded at bootstrap
    static GenAiCostCalculator _genAiCalculator;

    /// <summary>
    /// Replaces the calculator shared by every facility. If this is never called, the first
    /// AddProcessBlock creates one from a default GenAiPricing.
    /// </summary>
    public static void SetGenAiPricing(GenAiPricing pricing)
    {
        _genAiCalculator = new GenAiCostCalculator(pricing);
    }

    /* what this facility has seen, for the table and the detail panel */
    public ServiceStatisticsBuffer Statistics => History.Statistics;
    public ServiceInstanceRoster Instances => History.Instances;
    public ConcurrentQueue<Span> RecentErrorSpans => History.RecentErrorSpans;
    public ConcurrentQueue<Log> RecentLogs => History.RecentLogs;
    public bool HasGenAiActivity => History.HasGenAiActivity;

    public long OperationCount => History.OperationCount;

    public TMP_TextForwarder OperationCountValue;
    public List<TMP_TextForwarder> TagValues;
    /// <summary>
    /// Both bindings are created in OnEnable. While _tagBindings is null, setting Tags only stores
    /// the value and draws nothing.
    /// </summary>
    TextOneWayBinding<TMP_TextForwarder> _operationCountBinding;
    List<TextOneWayBinding<TMP_TextForwarder>> _tagBindings;

    [HideInInspector] public ServiceDiagnosticsManagerControl Parent;

    /// <summary>
    /// Never null, because the setter turns null into an empty array.
    /// </summary>
    string[] _tags = Array.Empty<string>();

    /* the line describing a phantom's senders, kept on the tags while it is shown; null while there is none */
    string _senderLine;

    public string[] Tags
    {
        get => _tags;
        set
        {
            // While a phantom sender line is held, it is re-applied to every new tag set, so a tag
            // update from outside does not drop it.
            _tags = value ?? [];
            if (_senderLine != null)
                _tags = StrainLineSelection.WithCallerLine(_tags, _senderLine, "phantom");
            
            // Before OnEnable there is nothing to render into, so the tags are only stored.
            if (_tagBindings == null) return;

            RenderNameplate();

            // The exit portal shows the first tag, or nothing when there are no tags.
            if (ExitPortalLabel != null)
                ExitPortalLabel.text = _tags.Length > 0 ? _tags[0] : string.Empty;
        }
    }

    /// <summary>
    /// Fills one nameplate slot per binding, up to the smaller of the binding and TagValues counts.
    /// NameplateSlots.TextFor picks each slot's text from the tags, the server badge, the slot
    /// index and the slot count.
    /// </summary>
    void RenderNameplate()
    {
        if (_tagBindings == null) return;
        var length = Math.Min(_tagBindings.Count, TagValues.Count);
        for (var i = 0; i < length; i++)
            _tagBindings[i].Next(NameplateSlots.TextFor(_tags, _nameplateBadge, i, length));
    }

    public PhantomStanding Standing { get; private set; }

    /// <summary>
    /// A non-null Standing makes ShowsAsPhantom true even when IsPhantomNode is false. The existing
    /// standing is passed to Mark along with the queue flag and the current time.
    /// </summary>
    public void StandAsPhantom(bool isQueue)
    {
        Standing = PhantomStanding.Mark(Standing, isQueue, PhantomStanding.Now);
    }

    /* a phantom box is reused rather than destroyed, so its standing and sender line are cleared */
    public void EndPhantomStanding()
    {
        Standing = null;
        _senderLine = null;
    }

    /* queue keys, so a phantom's senders can be looked up and consumed work is not counted twice */
    readonly ConsumedQueues _consumedQueues = new();
    /// <summary>
    /// Orders sender names by the current time before they are described on the nameplate.
    /// </summary>
    readonly SteadyOrder _senderOrder = new();
    public IReadOnlyList<string> ConsumedQueueKeys => _consumedQueues.Keys;
    public void NoteConsumes(string queueKey) => _consumedQueues.Add(queueKey);

    /* starts the standing over, keeping whether it is a queue */
    public void RestartPhantomStanding()
    {
        // Does nothing without a standing. Passing null as the previous standing makes Mark start
        // afresh while keeping the queue flag.
        if (Standing != null)
            Standing = PhantomStanding.Mark(null, Standing.IsQueue, PhantomStanding.Now);
    }

    public bool ShowsAsPhantom => IsPhantomNode || Standing != null;

    public bool IsQueuePhantom => PhantomSenders.IsQueue(Standing, _tags);

    public PhantomCallers ReadSenders(IPhantomCallerSource source, string key) =>
        PhantomSenders.Read(source, key, _consumedQueues.Keys, ShowsAsPhantom);

    public PhantomCallers ReadSenders()
    {
        // Returns null without a Parent, or when Parent has no key for this GameObject.
        // ShowPhantomCount then shows empty caller text.
        if (Parent == null) return null;
        var key = Parent.GetFacilityKey(gameObject);
        return key == null ? null : ReadSenders(Parent.PhantomCallers, key);
    }

    /* a phantom consumer records no spans of its own, so its usage is summed from the facilities with an edge to it */
    public ServiceStatisticsBuffer.Snapshot ReadPhantomUsage()
    {
        // Starts from this facility's own snapshot. For a key that is not a consumer key, that
        // snapshot is returned unchanged.
        var snapshot = Statistics.GetSnapshot(60);
        var key = Parent == null ? null : Parent.GetFacilityKey(gameObject);

        if (!PhantomPresentation.IsConsumerKey(key)) return snapshot;

        // Adds in every other facility with an edge to this key. For example, two senders with 10
        // and 4 spans, added to the consumer's own 0, give TotalSpans 14. Tokens, calls, cost and
        // cost per second are summed the same way.
        foreach (var candidate in Parent.FacilitiesSnapshot())
        {
            if (candidate == null || candidate == gameObject) continue;

            if (!candidate.TryGetComponent<DirectedGraphEdgeManagerControl>(out var edges) ||
                !edges.EdgeExists(key)) continue;

            if (!candidate.TryGetComponent<GenericFacilityControl>(out var sender)) continue;

            var usage = sender.Statistics.GetSnapshot(60);
            snapshot.TotalSpans += usage.TotalSpans;
            snapshot.GenAiInputTokens += usage.GenAiInputTokens;
            snapshot.GenAiOutputTokens += usage.GenAiOutputTokens;
            snapshot.GenAiCalls += usage.GenAiCalls;
            snapshot.GenAiCostUsd += usage.GenAiCostUsd;
            snapshot.GenAiCostPerSecond += usage.GenAiCostPerSecond;
        }

        return snapshot;
    }

    /// <summary>
    /// Throttles the phantom nameplate. Once shown, the sender line is recomputed at most every
    /// PhantomRefreshSeconds of Time.time, while the first showing happens at once.
    /// </summary>
    float _nextPhantomRefresh;
    const float PhantomRefreshSeconds = 5f;
    bool _showingPhantom;

    void RefreshPhantomNameplate()
    {
        if (!ShowsAsPhantom)
        {
            // The switch back runs once, on the transition out of phantom. It drops the sender
            // line and redraws the normal label.
            if (!_showingPhantom) return;
            _showingPhantom = false;
            _senderLine = null;
            UpdateOperationCountValueLabel();
            return;
        }

        if (_showingPhantom && Time.time < _nextPhantomRefresh) return;
        _showingPhantom = true;
        _nextPhantomRefresh = Time.time + PhantomRefreshSeconds;

        var senders = ReadSenders();
        ShowPhantomCount(senders);

        if (senders == null) return;

        // Senders are ordered before naming so the line does not reshuffle between refreshes.
        var names = _senderOrder.Apply(senders.Callers, PhantomStanding.Now).Select(c => c.Name).ToList();
        _senderLine = StrainLineSelection.DescribeSenders(names, IsQueuePhantom);

        /* the senders are also written onto the tags the strain line reads */
        var withLine = StrainLineSelection.WithCallerLine(_tags, _senderLine, "phantom");
        // Tags is reassigned, and the nameplate redrawn, only when WithCallerLine hands back a
        // different array.
        if (!ReferenceEquals(withLine, _tags)) Tags = withLine;
    }

    void ShowPhantomCount(PhantomCallers senders)
    {
        // Standing text is null without a standing, and caller text is empty without senders.
        // FormatPhantomLabel joins whichever parts exist.
        var standing = Standing == null
            ? null
            : FacilityFormat.FormatStanding(Standing.IsQueue, Standing.For(PhantomStanding.Now).TotalSeconds);
        var callers = senders == null
            ? string.Empty
            : FacilityFormat.FormatCallerRate(
                senders.CallsPerMinute, false, true, senders.SinceLastCall?.TotalSeconds, IsQueuePhantom);

        OperationCountValue.text = FacilityFormat.FormatPhantomLabel(standing, callers);
    }

    /* the badge for the server look's presentation, shown on the nameplate */
    string _nameplateBadge;

    public ServerNodeLook? ServerLook { get; private set; }

    /// <summary>
    /// Redraws the nameplate with the new badge at once. Zeroing the refresh timer makes the next
    /// Update redraw labels and neon. Presetting the evaluation timer to the interval means the
    /// added frame time carries it past the interval, so effects are re-evaluated on that frame
    /// too.
    /// </summary>
    public void ApplyServerLook(ServerNodeLook look)
    {
        ServerLook = look;
        _nameplateBadge = ServerNodeStateWords.Badge(look.Presentation);
        RenderNameplate();
        _timeSinceLastUpdate = 0f;
        _effectsWakeRequested = true;
        _timeSinceEffectsEvaluation = EffectsEvaluationIntervalSeconds;
    }

    public FacilityEffectsLevel EffectsLevel => _effectsLevel;
    /// <summary>
    /// Overridden by subclasses and passed to FacilityStateSource.EffectsIdleSeconds to decide
    /// which idle time the effects level uses.
    /// </summary>
    protected virtual bool EffectsFollowTraffic => true;

    /* what the budget's grant for this facility is spent on, and therefore whether being granted it is
       worth anything at all: only an active facility with fire to show can turn a grant into work done */
    public bool WantsErrorFire =>
        _effectsLevel == FacilityEffectsLevel.Full && _errorFireObjects.Length > 0 && ErrorAmbiance != null &&
        ErrorAmbiance.activeSelf;

    /// <summary>
    /// True unless the fire is currently suppressed; starts false because Awake withholds the fire.
    /// </summary>
    public bool IsErrorFireGranted => !_errorFireSuppressed;

    /// <summary>
    /// ResolveEffectTargets must run first so SetErrorFireGranted finds the fire objects. Since
    /// _errorFireSuppressed starts false, the call below passes its guard, records each fire's
    /// state and deactivates it.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        ResolveEffectTargets();

        /* the fire stays off until the budget grants it */
        SetErrorFireGranted(false);
    }

    float _lastTouchTime;

    protected override void OnEnable()
    {
        _playerControls = this.GetSingleInstanceComponent<PlayerControlsControl>(false, false);
        // Idle time is counted from the moment the component is enabled, not from scene start.
        _lastTouchTime = Time.time;
        // OperationCountValue and every TagValues entry must be assigned here; their bindings
        // start out showing empty text.
        _operationCountBinding = OperationCountValue.Bind();
        _operationCountBinding.Next(string.Empty);

        _tagBindings = [];
        foreach (var tagValue in TagValues)
        {
            var binding = tagValue.Bind();
            _tagBindings.Add(binding);
            binding.Next(string.Empty);
        }

        _fireBudget = this.GetSingleInstanceComponent<FacilityFireBudgetControl>(false, true);
        _fireBudget.Register(this);
        // A random starting offset spreads the effect evaluations of many facilities across the
        // interval instead of running them all on the same frame.
        _timeSinceEffectsEvaluation = UnityEngine.Random.Range(0f, EffectsEvaluationIntervalSeconds);
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (_fireBudget != null)
            _fireBudget.Unregister(this);
    }

    public void Update()
    {
        using var timing = UpdateMarker.Auto();

        /* frozen while the playback window is paused or stopped */
        if (_playerControls != null && !_playerControls.IsPlaying) return;

        // Once the accumulator passes the refresh interval it drops back to zero, which triggers
        // the redraw below.
        if (_timeSinceLastUpdate > MaxSecondsBeforeRefresh) _timeSinceLastUpdate = 0f;

        // The exact-zero test is true only on the frame after a reset or ApplyServerLook; adding
        // deltaTime makes it positive again.
        if (_timeSinceLastUpdate == 0)
        {
            UpdateOperationCountValueLabel();
            UpdateNeon();
            UpdateErrorAmbiance();
            SyncErrorFlinch();
        }

        _timeSinceLastUpdate += Time.deltaTime;
        // Runs every playing frame. The effects level keeps its own timer, independent of the
        // redraw interval.
        EvaluateEffectsIfDue();
    }

    public void LateUpdate()
    {
        PinExitPortal();
    }

    /// <summary>
    /// No-op while the portal or anchor is missing, or the portal is inactive. Otherwise the ring
    /// offset is rotated into the anchor's space and added to the anchor position.
    /// </summary>
    void PinExitPortal()
    {
        if (ExitPortal == null || ExitPortalAnchor == null || !ExitPortal.activeSelf) return;

        var offset = ExitPortalAnchor.TransformDirection(ExitPortalRingOffset);
        var position = ExitPortalAnchor.position + offset;

        /* the mouth faces outward, along the horizontal offset from the anchor */
        var rotation = ExitPortalAnchor.rotation;
        // The portal looks along the offset flattened onto the horizontal plane. For an offset of
        // (2, 1, 0) that is (2, 0, 0), facing +x. A near-zero or purely vertical offset keeps the
        // anchor's own rotation.
        if (offset.sqrMagnitude > 0.0001f)
        {
            var outward = offset;
            outward.y = 0f;
            if (outward.sqrMagnitude > 0.0001f)
                rotation = Quaternion.LookRotation(outward, ExitPortalAnchor.up);
        }

        /* most frames nothing has moved, so the write is skipped */
        var transform = ExitPortal.transform;
        transform.GetPositionAndRotation(out var current, out var currentRotation);
        // Unity's Vector3 and Quaternion equality are approximate, so tiny drifts also skip the
        // write.
        if (current == position && currentRotation == rotation) return;

        transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// Seconds since the last Touch, or since OnEnable if nothing has touched it.
    /// </summary>
    public float IdleSeconds => Time.time - _lastTouchTime;

    public bool IsInErrorState => FacilityStateSource.IsInErrorState(ServerLook, IsInLocalErrorWindow);

    /// <summary>
    /// A LastErrorUtc of default(DateTime) is never inside the window, so a facility with no errors
    /// is never in it.
    /// </summary>
    bool IsInLocalErrorWindow => History.LastErrorUtc > DateTime.UtcNow - ErrorWindow;

    public float SecondsSinceLastError
    {
        get
        {
            var lastError = History.LastErrorUtc;
            // float.MaxValue stands for no error recorded. Otherwise a last error 90 seconds ago
            // gives 90.
            return lastError == default ? float.MaxValue : (float)(DateTime.UtcNow - lastError).TotalSeconds;
        }
    }


    /* counts an operation on the segment for the span's node, or on this facility's own */
    public void Touch(string spanNodeId = null)
    {
        // The count goes to whichever segment Writing picks. The wake flag lets an Off facility
        // light up on the next frame.
        Writing(spanNodeId).CountOperation();
        _lastTouchTime = Time.time;
        _effectsWakeRequested = true;
    }

    /// <summary>
    /// Three cases: a phantom shows standing and senders, an uninstrumented facility shows a caller
    /// rate, and an instrumented one shows its abbreviated operation count.
    /// </summary>
    protected virtual void UpdateOperationCountValueLabel()
    {
        if (ShowsAsPhantom)
        {
            ShowPhantomCount(ReadSenders());
        }
        else if (!IsInstrumented)
        {
            var snapshot = Statistics.GetSnapshot(60);
            OperationCountValue.text = FacilityFormat.FormatCallerRate(
                snapshot.TotalSpans, OperationCount > 0, false, null, false);
            return;
        }
        else
        {
            if (OperationCount == 0)
            {
                OperationCountValue.text = string.Empty;
                return;
            }

            var n = OperationCount;

            // Integer division truncates. 1000 stays "1000", 1500 gives "1K", 10,000,000 gives
            // "10000K", 10,000,001 gives "10M", and anything over ten billion is shown in B.
            OperationCountValue.text = n switch
            {
                _ when n <= 1_000 => n.ToString(),
                _ when n <= 10_000_000 => $"{n / 1_000L}K",
                _ when n <= 10_000_000_000 => $"{n / 1_000_000L}M",
                _ => $"{n / 1_000_000_000L}B"
            };
        }
    }

    /// <summary>
    /// A server look takes precedence over local state. Uninstrumented phantom nodes leave their
    /// neon untouched, and other uninstrumented nodes switch only between error and idle.
    /// </summary>
    protected virtual void UpdateNeon()
    {
        if (ServerLook.HasValue)
        {
            ShowServerNeon(FacilityStateSource.ServerNeon(ServerLook.Value.Presentation, ShowsCallFailure));
            return;
        }

        if (!IsInstrumented)
        {
            if (IsPhantomNode) return;

            var failing = ShowsCallFailure;
            if (ErrorNeon != null) ErrorNeon.SetActive(failing);
            if (IdleNeon != null) IdleNeon.SetActive(!failing);
            if (SuccessNeon != null) SuccessNeon.SetActive(false);
            return;
        }

        // An instrumented failing facility shows only the error neon and turns its error ambiance
        // on.
        if (ShowsCallFailure)
        {
            if (SuccessNeon != null) SuccessNeon.SetActive(false);
            if (IdleNeon != null) IdleNeon.SetActive(false);
            if (ErrorNeon != null) ErrorNeon.SetActive(true);
            if (ErrorAmbiance != null) ErrorAmbiance.SetActive(true);
            return;
        }

        if (ErrorNeon != null) ErrorNeon.SetActive(false);
        if (ErrorAmbiance != null) ErrorAmbiance.SetActive(false);

        /* Idle at exactly the same threshold the ambient effects use, so the two can never disagree about
           how long a facility has been doing nothing. */
        var idle = IsIdle;
        if (SuccessNeon != null) SuccessNeon.SetActive(!idle);
        if (IdleNeon != null) IdleNeon.SetActive(idle);
    }

    void ShowServerNeon(FacilityNeonLook neon)
    {
        if (SuccessNeon != null) SuccessNeon.SetActive(neon == FacilityNeonLook.Success);
        if (IdleNeon != null) IdleNeon.SetActive(neon == FacilityNeonLook.Idle);
        if (ErrorNeon != null) ErrorNeon.SetActive(neon == FacilityNeonLook.Error);
        if (ErrorAmbiance != null) ErrorAmbiance.SetActive(neon == FacilityNeonLook.Error);
    }

    /// <summary>
    /// With a server look, FacilityStateSource decides from it; the locally computed idle test is
    /// passed in alongside.
    /// </summary>
    protected bool IsIdle => FacilityStateSource.IsIdle(ServerLook, _effectsPolicy.IsIdle(IdleSeconds, MaxSecondsBeforeIdle));

    /* the red neon and the error ambiance follow the shared failure decision */
    protected virtual void UpdateErrorAmbiance()
    {
        // Update calls this after UpdateNeon, so ErrorNeon and ErrorAmbiance end each redraw
        // following ShowsCallFailure, whatever UpdateNeon set. Subclasses may override it.
        var failing = ShowsCallFailure;
        if (ErrorNeon != null) ErrorNeon.SetActive(failing);
        if (ErrorAmbiance != null) ErrorAmbiance.SetActive(failing);
    }

    protected virtual bool IsPhantomNode => false;

    protected bool ShowsCallFailure => FacilityStateSource.ShowsCallFailure(ServerLook, IsInLocalErrorWindow, IsPhantomNode);

    /* The layout's error flinch only reports a transition into or out of the failing state. */
    void SyncErrorFlinch()
    {
        var failing = ShowsCallFailure;
        // Only a change of failing state is passed on, so the layout engine sees one call per
        // transition.
        if (failing == _errorFlinchActive) return;

        _errorFlinchActive = failing;
        Parent?.LayoutEngine?.SetError(gameObject, failing);
    }

    void EvaluateEffectsIfDue()
    {
        // Keeps counting even on frames where no evaluation runs.
        _timeSinceEffectsEvaluation += Time.deltaTime;

        /* a facility that is off and asked to wake is evaluated at once; otherwise the interval governs */
        var interval = _effectsWakeRequested && _effectsLevel == FacilityEffectsLevel.Off
            ? 0f
            : EffectsEvaluationIntervalSeconds;
        // With the default one-second interval and no wake request, this returns early until a
        // second of playing time has built up.
        if (_timeSinceEffectsEvaluation < interval) return;

        using var timing = EffectsMarker.Auto();
        _effectsWakeRequested = false;
        _timeSinceEffectsEvaluation = 0f;
        // Off suppresses the ambient portal effects; any other level restores what was saved.
        _effectsLevel = EvaluateEffectsLevel();
        // The fire grant is only withdrawn here; switching fire on is left to the budget through
        // SetErrorFireGranted.
        SetAmbientSuppressed(_effectsLevel == FacilityEffectsLevel.Off);

        /* a facility that no longer wants fire gives up its grant */
        if (!WantsErrorFire) SetErrorFireGranted(false);

        // The instance label and the phantom nameplate follow the effects interval rather than
        // MaxSecondsBeforeRefresh.
        RefreshInstanceLabel();
        RefreshPhantomNameplate();
    }

    FacilityEffectsLevel EvaluateEffectsLevel()
    {
        var idle = FacilityStateSource.EffectsIdleSeconds(ServerLook, EffectsFollowTraffic, IdleSeconds);
        // Without a viewer position the distance stays 0, so the facility is treated as close to
        // the viewer.
        var distance = 0f;
        /* the budget holds the viewer position, so a facility measures against the actual viewer */
        if (_fireBudget != null && _fireBudget.TryGetViewerPosition(out var viewer)) distance = Vector3.Distance(viewer, transform.position);

        // Copied on every evaluation so a change to ReducedEffectsDistance takes effect on the
        // next one.
        _effectsPolicy.ReducedDistance = ReducedEffectsDistance;
        return _effectsPolicy.Evaluate(idle, MaxSecondsBeforeIdle, ShowsCallFailure, distance);
    }

    void SetAmbientSuppressed(bool suppress)
    {
        // Lights and rotators have their enabled state saved, and skinned meshes their
        // updateWhenOffscreen flag. Particle systems are stopped and cleared only if playing, and
        // on restore only those that were playing restart.
        if (suppress == _ambientSuppressed) return;
        _ambientSuppressed = suppress;

        /* lights, particles, skinned mesh updates and rotators are stopped while suppressed and restored afterwards */
        for (var i = 0; i < _portalLights.Length; i++)
        {
            var light = _portalLights[i];
            if (light == null) continue;

            if (suppress)
            {
                _portalLightsEnabled[i] = light.enabled;
                light.enabled = false;
            }
            else light.enabled = _portalLightsEnabled[i];
        }

        // Play and Stop are called without children because GetComponentsInChildren already listed
        // every particle system individually.
        for (var i = 0; i < _portalParticles.Length; i++)
        {
            var particle = _portalParticles[i];
            if (particle == null) continue;

            if (suppress)
            {
                _portalParticlesPlaying[i] = particle.isPlaying;
                if (_portalParticlesPlaying[i]) particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            else if (_portalParticlesPlaying[i]) particle.Play(false);
        }

        for (var i = 0; i < _portalSkins.Length; i++)
        {
            var skin = _portalSkins[i];
            if (skin == null) continue;

            if (suppress)
            {
                _portalSkinsUpdateWhenOffscreen[i] = skin.updateWhenOffscreen;
                skin.updateWhenOffscreen = false;
            }
            else skin.updateWhenOffscreen = _portalSkinsUpdateWhenOffscreen[i];
        }

        for (var i = 0; i < _ambientRotators.Length; i++)
        {
            var rotator = _ambientRotators[i];
            if (rotator == null) continue;

            if (suppress)
            {
                _ambientRotatorsEnabled[i] = rotator.enabled;
                rotator.enabled = false;
            }
            else rotator.enabled = _ambientRotatorsEnabled[i];
        }
    }

    /* the fire's own switch, kept separate from the rest of the ambiance so the budget can withhold what an
       active facility is asking for */
    public void SetErrorFireGranted(bool granted)
    {
        // Suppressing saves each fire's activeSelf before deactivating it. Granting sets each fire
        // back to that saved state, so a fire that was inactive stays inactive.
        var suppress = !granted;
        if (suppress == _errorFireSuppressed) return;
        _errorFireSuppressed = suppress;

        for (var i = 0; i < _errorFireObjects.Length; i++)
        {
            var fire = _errorFireObjects[i];
            if (fire == null) continue;

            if (suppress)
            {
                _errorFireObjectsActive[i] = fire.activeSelf;
                fire.SetActive(false);
            }
            else fire.SetActive(_errorFireObjectsActive[i]);
        }
    }

    /// <summary>
    /// Inspector lists take precedence over the searches. Every saved-state array is sized to match
    /// its target array, so the suppression loops can index both together. Searches include
    /// inactive objects.
    /// </summary>
    void ResolveEffectTargets()
    {
        var idlePortal = IdlePortal != null ? IdlePortal : FindIdlePortal();
        if (idlePortal != null)
        {
            _portalLights = idlePortal.GetComponentsInChildren<Light>(true);
            _portalParticles = idlePortal.GetComponentsInChildren<ParticleSystem>(true);
            _portalSkins = idlePortal.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        }
        _portalLightsEnabled = new bool[_portalLights.Length];
        _portalParticlesPlaying = new bool[_portalParticles.Length];
        _portalSkinsUpdateWhenOffscreen = new bool[_portalSkins.Length];

        // Without an explicit list, only RotationControls on GameObjects named exactly Pyramid,
        // anywhere under this facility, are used.
        _ambientRotators = AmbientRotators is { Count: > 0 }
            ? AmbientRotators.ToArray()
            : GetComponentsInChildren<RotationControl>(true).Where(rotator => rotator.gameObject.name == PyramidName).ToArray();
        _ambientRotatorsEnabled = new bool[_ambientRotators.Length];

        _errorFireObjects = ErrorFireObjects is { Count: > 0 } ? ErrorFireObjects.ToArray() : FindErrorFireObjects();
        _errorFireObjectsActive = new bool[_errorFireObjects.Length];
    }

    /// <summary>
    /// Looks for an immediate child named Portal2 of ExitPortal's parent. If ExitPortal or its
    /// parent is missing, the first PortalTunnel found by depth-first search is used instead.
    /// Returns null when neither is found.
    /// </summary>
    GameObject FindIdlePortal()
    {
        /* the idle entry portal sits beside the exit portal, or under PortalTunnel */
        var portalTunnel = ExitPortal != null && ExitPortal.transform.parent != null
            ? ExitPortal.transform.parent
            : FindDescendant(transform, PortalTunnelName);

        // Transform.Find with a plain name checks only direct children.
        var found = portalTunnel != null ? portalTunnel.Find(IdlePortalName) : null;
        return found != null ? found.gameObject : null;
    }

    /* the fire is each direct child of ErrorAmbiance that holds a ParticleSystem; the spotlight carries none,
       so it is never rationed */
    GameObject[] FindErrorFireObjects()
    {
        if (ErrorAmbiance == null) return Array.Empty<GameObject>();

        var fires = new List<GameObject>();
        foreach (Transform child in ErrorAmbiance.transform)
            if (child.GetComponentInChildren<ParticleSystem>(true) != null)
                fires.Add(child.gameObject);

        return fires.ToArray();
    }

    /// <summary>
    /// Depth-first and pre-order: each child is tested before its own subtree, and the root itself
    /// is never tested.
    /// </summary>
    static Transform FindDescendant(Transform root, string name)
    {
        foreach (Transform child in root)
        {
            if (child.name == name) return child;

            var match = FindDescendant(child, name);
            if (match != null) return match;
        }

        return null;
    }

    public void AddLogBlock(Log message, string spanNodeId = null)
    {
        // Flags severity numbers of 17 and above; on the OpenTelemetry log scale these are ERROR
        // and FATAL.
        Writing(spanNodeId).AddLog(message, message.SeverityNumber >= 17);
    }

    public void AddProcessBlock(Span message, string spanNodeId = null)
    {
        var segment = Writing(spanNodeId);

        // Error spans are kept apart for RecentErrorSpans, and every span, error or not, also
        // feeds the statistics.
        if (message.HasError()) segment.AddErrorSpan(message);

        // The consumed-queue key comes from the span's peer node id mapped to a facility key.
        // ConsumedQueues receives every such key, including repeats.
        segment.Statistics.RecordSpan(message);

        /* a consumer span (kind 5) names the queue this service takes work from */
        if (IsInstrumented && Parent != null && message.SpanKind == 5)
            _consumedQueues.Add(Parent.FacilityKeyForSpanNode(
                Parent.Identity.PeerNodeIdFor(message, null)));

        // Lazily creates a default calculator when no pricing was loaded.
        _genAiCalculator ??= new GenAiCostCalculator(new GenAiPricing());

        var usage = _genAiCalculator.Evaluate(message);
        if (usage.IsGenAi)
            segment.AddGenAiUsage(usage.CostUsd, usage.InputTokens, usage.OutputTokens);
    }

    /*
     * A span carries the id of the replica that reported it, so the set of distinct ids is the
     * number of replicas actually serving it.
     */
    public void RecordInstance(string instanceId, Span message, string spanNodeId = null)
    {
        // A null span is ignored; otherwise the instance is recorded with the span's start time,
        // error flag and trace id.
        if (message == null) return;

        Writing(spanNodeId).Instances.Record(
            instanceId, message.StartTime.Utc(), message.HasError(), message.TraceId);
    }

    /* whether this node's nameplate should carry instance counts; a subclass overrides it */
    protected virtual bool ShowsInstanceCount => IsInstrumented;

    /// <summary>
    /// Rewrites Tags only when the instance label actually changes, so an unchanged count costs no
    /// nameplate redraw.
    /// </summary>
    void RefreshInstanceLabel()
    {
        if (!ShowsInstanceCount) return;

        var withCount = ServiceInstanceRoster.WithInstanceLabel(_tags, Instances.Describe());
        if (!ReferenceEquals(withCount, _tags)) Tags = withCount;
    }

    public bool IsOccupied { get; protected set; }

    /// <summary>
    /// Pins the portal at once rather than waiting for this frame's LateUpdate.
    /// </summary>
    public void OnProximityEnter()
    {
        IsOccupied = true;
        Parent?.PushExitPortal(this);
        PinExitPortal();
    }

    const float ArrivalBridgeSeconds = 3f;

    /*
     * Asks the layout engine to hold this facility still for ArrivalBridgeSeconds while an arrival lands.
     *
     * Returns the engine's one-line verdict so each caller logs with its own tag.
     */
    public string HoldForArrival()
    {
        // The engine is found once by a scene search and cached. Without one, the verdict is
        // "hold=NO-LAYOUT-ENGINE".
        if (_layoutEngine == null)
            _layoutEngine = UnityEngine.Object.FindAnyObjectByType<ForceDirectedLayoutEngine>();

        if (_layoutEngine == null) return "hold=NO-LAYOUT-ENGINE";

        return _layoutEngine.BridgeFacilityHold(gameObject, ArrivalBridgeSeconds)
            ? $"hold=BRIDGED holders={_layoutEngine.FacilityHolderCount(gameObject)} " +
              $"{_layoutEngine.DescribeArrivalState()}"
            : $"hold=NOT-A-LAYOUT-NODE(nothing is holding this facility still) " +
              $"{_layoutEngine.DescribeArrivalState()}";
    }

    ForceDirectedLayoutEngine _layoutEngine;

    public string DescribeHoldState()
    {
        if (_layoutEngine == null)
            _layoutEngine = UnityEngine.Object.FindAnyObjectByType<ForceDirectedLayoutEngine>();

        return _layoutEngine != null ? _layoutEngine.DescribeNodeHold(gameObject) : "layout=NONE";
    }

    /* the engine as a whole, so a trace can say what this node's neighbours were doing */
    public string DescribeLayoutState()
    {
        // Uses only the cached engine, so it reports "layout=NONE" until HoldForArrival or
        // DescribeHoldState has found one.
        return _layoutEngine != null ? _layoutEngine.DescribeArrivalState() : "layout=NONE";
    }

    /// <summary>
    /// Clears occupancy and asks Parent to pop this facility's exit portal.
    /// </summary>
    public void OnProximityExit()
    {
        IsOccupied = false;
        Parent?.PopExitPortal(this);
    }

    /// <summary>
    /// Drops the Parent reference so no later callback reaches the manager.
    /// </summary>
    protected override void OnDestroy()
    {
        Parent = null;
    }
}
