using System;
using System.Collections.Generic;
using IF.Unity.UI.PlayerControls.Scripts;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;
using StrictMonoBehaviour = IF.Unity.Engine.Scripts.StrictMonoBehaviour;
using IUpdateBehaviour = IF.Unity.Engine.Scripts.IUpdateBehaviour;
using MonoBehaviourExtensions = IF.Unity.Engine.Scripts.MonoBehaviourExtensions;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    // Force-directed layout for the facility layout graph, loosely modelled on
    // D3's d3-force simulation (and its 3D counterpart d3-force-3d).
    //
    // SCHEDULING: the simulation does not run every frame. A settle pacer decides
    // per frame whether to iterate and whether to write positions back; every real
    // layout change reheats Alpha or marks the pacer changed, which re-arms the loop.
    // A node's transform is written only when its layout position has moved by more
    // than TransformWriteEpsilon.
    public class ForceDirectedLayoutEngine : StrictMonoBehaviour, IUpdateBehaviour
    {
        // ─── Cooling / convergence ──────────────────────────────────────────

		[Tooltip("Target alpha to cool toward.")]
		public float AlphaTarget = 0;

        [Header("Cooling / Convergence")]
        [Tooltip("Current temperature — scales all forces. Decays toward alphaTarget.")]
        public float Alpha = 1.0f;

        [Tooltip("Alpha below which iterations stop (converged).")]
        public float AlphaMin = 0.001f;

        [Tooltip("Rate of alpha decay per iteration. ~300 iterations to converge at 0.02.")]
        public float AlphaDecay = 0.02f;

        // ─── Velocity ───────────────────────────────────────────────────────

        [Header("Velocity")]
		[Tooltip("Fraction of velocity lost per tick. 0.4 = aggressive friction (D3 default).")]
		[Range(0f, 1f)]
        public float VelocityDecay = 0.4f;

        [Tooltip("Maximum velocity magnitude per node per tick.")]
		public float MaxVelocity = 50f;

        // ─── Forces ─────────────────────────────────────────────────────────

        [Header("Forces")]
		[Tooltip("Repulsion strength (negative = repulsive). Applied between ALL node pairs.")]
		public float RepulsionStrength = -250f;

        [Tooltip("Attraction spring constant for connected node pairs.")]
		public float AttractionStrength = 0.001f;

        [Tooltip("Target distance for connected nodes.")]
		public float IdealEdgeLength = 250f;

        [Tooltip("Minimum-separation floor as a fraction of IdealEdgeLength. Within this range repulsion is alpha-INDEPENDENT, so it holds throughout cooling and freezes with platforms APART instead of mashing (the alpha-scaled base repulsion dies to ~0 when the graph cools; high-degree clusters collapse without this). Only acts on pairs pulled closer than the floor, so well-spaced regions are untouched — prevents overlap WITHOUT dispersing the graph. 0 disables. ~0.7-0.9 recommended; raise until platforms stop overlapping.")]
        [Range(0f, 1f)]
        public float MinSeparationFraction = 0.5f;

        [Tooltip("Strength of pull toward gravity center. Prevents disconnected component drift.")]
		public float CenteringStrength = 0.01f;

        [Tooltip("Alpha-independent Y-pull toward GravityCenter. Counters occupancy repulsion drift after the simulation cools. 0.002–0.005 recommended.")]
        public float GravityFloorStrength = 0.003f;

        [Tooltip("Maximum force magnitude per node per tick. Prevents explosion.")]
		public float MaxForce = 300f;

        // ─── Repulsion optimization ─────────────────────────────────────────

        [Header("Repulsion Optimization")]
		[Tooltip("Skip repulsion for pairs farther than this multiple of IdealEdgeLength.")]
		public float RepulsionCutoffMultiplier = 6f;

        // ─── Flatten ────────────────────────────────────────────────────────

        [Header("Flatten Mode")]
		[Tooltip("When true, graph collapses to XZ plane. Auto-managed when AutoFlatten is enabled.")]
		public bool Flatten = false;

        [Tooltip("Automatically toggle Flatten based on facility occupancy. 2D when nobody is on a facility, 3D when someone is.")]
        public bool AutoFlatten = true;

        [Header("Occupancy Breathing Room")]
        [Tooltip("Extra repulsion multiplier applied to the occupied facility so nearby nodes push away.")]
        public float OccupancyRepulsionMultiplier = 15f;

        // ─── Phantom pull (temporary warp) ──────────────────────────────────

        [Header("Phantom Pull - off by default")]
		[Tooltip("Attractive pull a phantom exerts on its CALLERS as it migrates to the rim. DEFAULT 0, on purpose: this leaned whole neighbourhoods toward the phantom and read as the phantom dragging unrelated platforms around, which is not what the cue is supposed to say. The tear grammar does not need it — the asymmetric edge tether (PhantomEdgeFraction + PhantomEdgeCallerAnchor) already stretches the phantom out to the rim and leaves its callers in place, which is the readable part of the cue. Raise this only if the warp is genuinely too subtle, and expect callers to lean inward toward the phantom when you do.")]
		public float PhantomPullStrength = 0f;

        [Tooltip("Pull reach as a multiple of IdealEdgeLength. Beyond this the pull is zero, keeping the warp local (distort, don't drag the whole galaxy).")]
        public float PhantomPullRadius = 3f;

        [Tooltip("How anchored the phantom itself is. 1 = immovable heavy mass (neighbors lean toward it); 0 = it drifts along with them.")]
        [Range(0f, 1f)]
        public float PhantomAnchor = 1f;

        [Tooltip("Alpha bump when a node becomes/stops being a phantom, so the dimple re-forms even in an already-settled graph.")]
        public float PhantomReheat = 0.5f;

        [Tooltip("Ideal length of edges touching a phantom, as a fraction of IdealEdgeLength. >1 means the phantom BELONGS far out (at the rim), so its edges are STRETCHED strain-lines — the visible 'tear in the fabric' — rather than short tethers that drag callers in. ~1.3-1.8 reads as taut strain. Paired with PhantomEdgeCallerAnchor so the stretch pulls the phantom, not the caller.")]
        [Range(0.5f, 3f)]
        public float PhantomEdgeFraction = 1.5f;

        [Tooltip("Attraction multiplier for edges touching a phantom — the leash that keeps the drifting phantom tethered to the rim instead of flying off. Alpha-independent. Keep it moderate (~1.5): too strong and it reels the phantom back into the graph, killing the tear; too weak and the phantom escapes to infinity.")]
        public float PhantomEdgeStrength = 1.5f;

        [Tooltip("How much a phantom edge SPARES its real caller. 1 = the tether pulls only the phantom (the foreign body that drifts/stretches out) and leaves the caller in its proper place in the graph — so the edge tears open as a strain-line instead of dragging good nodes to the rim. Lower it if you want callers to follow the phantom out somewhat.")]
        [Range(0f, 1f)]
        public float PhantomEdgeCallerAnchor = 1f;

        // ─── Error flinch (mirror of phantom — broadcast danger) ────────────

        [Header("Error Flinch - the mirror of Phantom Pull")]
		[Tooltip("OPTIONAL extra push an error exerts on nearby NON-connected nodes. DEFAULT 0, on purpose: unlike the phantom pull (inward, self-limited by balancing repulsion → stable dimple), an outward push has nothing to reel non-connected nodes back once the graph cools (their base attraction has died to ~0), so ANY nonzero value makes them creep outward forever — the 'exiling as it settles' failure. The real moat comes from the tethered edge bow (ErrorEdgeFraction), which is a stable spring. Leave at 0 unless you want a subtle extra clearing and can accept some drift.")]
		public float ErrorPushStrength = 0f;

        [Tooltip("Push reach as a multiple of IdealEdgeLength — the radius of the cleared quarantine MOAT. Keep it tight (~1 to 1.5): a moat is a local RING around the node, not a bubble that shoves distant nodes. In a graph dense with errors, wide reaches overlap and — being alpha-independent — collectively disperse the whole lattice to the bounding sphere. Local moats stay legible; wide ones explode.")]
        public float ErrorPushRadius = 1.25f;

        [Tooltip("How anchored the error node is. 1 = immovable (neighbors flinch away from it); 0 = it drifts with them.")]
        [Range(0f, 1f)]
        public float ErrorAnchor = 1f;

        [Tooltip("THE moat. Ideal length of edges touching an error, as a fraction of IdealEdgeLength: callers bow OUTWARD to this standoff — 'the network backed off'. This is a STABLE spring (tethered both ways), so it clears a ring WITHOUT the runaway drift of a general push. It's also the error's leash, so it can't exile: raise it for a louder, wider moat (~1.6-1.8 reads clearly at god's-eye) — the error stays put, only its callers step back. This is the primary and safe moat-width dial.")]
        [Range(1f, 3f)]
        public float ErrorEdgeFraction = 1.6f;

        [Tooltip("Attraction multiplier for edges touching an error — how firmly callers are bowed out to the lengthened distance. Alpha-SCALED (cools with the graph), so the moat forms during settling and then freezes rather than buzzing forever. Keep it moderate (~2): the equilibrium position is set by the ratio to normal edges, not the absolute value.")]
        public float ErrorEdgeStrength = 2f;

        [Tooltip("Y-axis restoring force strength when flattened.")]
		public float FlattenStrength = 15f;

        // ─── Flatten transition smoothing ───────────────────────────────────

        [Tooltip("Seconds to animate between 2D and 3D states.")]
		public float FlattenTransitionSeconds = 1.5f;

        // ─── Per-frame throttling ───────────────────────────────────────────

        [Header("Iteration Budget")]
		[Tooltip("Maximum layout iterations per frame.")]
		public int MaxIterationsPerFrame = 1;

        [Header("Settling")]
        [Tooltip("A facility's transform is written only when its layout position differs from it by more than this, in world units. Writing a facility re-syncs its whole hierarchy and colliders even when the value is identical, so a settled graph should write nothing.")]
        public float TransformWriteEpsilon = 0.001f;

        [Tooltip("Largest per-iteration node step, in world units, that counts as at rest. Only used when phantoms are the sole reason the simulation is running.")]
        public float PhantomSettleStep = 0.001f;

        [Tooltip("Consecutive at-rest iterations before a phantom-only simulation sleeps until the graph changes. 0 keeps phantom grids simulating forever (the old behaviour).")]
        public int PhantomSettleIterations = 60;

        [Tooltip("Half-height of the Y bounding band around GravityCenter when GraphBoundsLimits is null. Scales with IdealEdgeLength if <= 0.")]
		public float BoundingBoxYHalfHeight = 0f;

        [Tooltip("Parent transform holding 6 child transforms that define the graph cage (any children are scanned — names don't matter, world positions become the AABB). Overrides BoundingBoxYHalfHeight when set.")]
		public Transform GraphBoundsLimits;

        private float _currentFlattenStrength;
        private bool _lastFlattenState;

        // ─── Reheat ─────────────────────────────────────────────────────────

        [Header("Reheat")]
		[Tooltip("Alpha reheat value when a single node is added.")]
		public float ReheatOnNodeAdd = 0.3f;

        [Tooltip("Alpha reheat value for batch graduation.")]
		public float ReheatOnBatch = 0.5f;

        [Tooltip("Alpha reheat value when an edge is added (no new node).")]
		public float ReheatOnEdgeAdd = 0.05f;

        // ─── Gravity center ─────────────────────────────────────────────────

        [Tooltip("Fixed anchor point for gravity. If set, nodes pull toward this transform instead of their own centroid.")]
		public Transform GravityCenter;

        // ─── Simulation state ───────────────────────────────────────────────

        int _lastFrameIterations;

        Vector3[] _positions;
        Vector3[] _velocities;
        Vector3[] _forces;
        int _nodeCount;
        int _capacity;
        GameObject[] _indexToNode;
        int[] _degrees;

        PlayerControlsControl _playerControls;

        Vector3 _boundsMin;
        Vector3 _boundsMax;
        bool _boundsCached;

        readonly LayoutSettlePacer _pacer = new LayoutSettlePacer();
        readonly Dictionary<GameObject, int> _nodeToIndex = new Dictionary<GameObject, int>();
        readonly List<LayoutEdge> _edges = new List<LayoutEdge>();
        readonly HashSet<int> _pinnedIndices = new HashSet<int>();
        readonly HashSet<int> _phantomIndices = new HashSet<int>();
        readonly HashSet<int> _phantomNeighbours = new HashSet<int>();
        readonly HashSet<int> _errorIndices = new HashSet<int>();
        int _occupiedIndex = -1;
        readonly Dictionary<GameObject, HashSet<UnityEngine.Object>> _facilityHolders = new Dictionary<GameObject, HashSet<UnityEngine.Object>>();
        readonly Dictionary<GameObject, float> _facilityBridgeUntil = new Dictionary<GameObject, float>();
        readonly List<GameObject> _expiredBridges = new List<GameObject>();
        float _clearOccupancyTime = -1f;

        void EnsureInitialized()
        {
            if (_initialized) return;
            _initialized = true;
            // Arrays are allocated lazily because AddNode or SetPhantom may be called before Start
            // runs.
            _capacity = InitialCapacity;
            _positions = new Vector3[_capacity];
            _velocities = new Vector3[_capacity];
            _forces = new Vector3[_capacity];
            _degrees = new int[_capacity];
            _indexToNode = new GameObject[_capacity];
            _nodeCount = 0;
            _lastFlattenState = Flatten;
            _currentFlattenStrength = Flatten ? FlattenStrength : 0f;
        }

        protected override void Start()
        {
            EnsureInitialized();
            _playerControls = MonoBehaviourExtensions.GetSingleInstanceComponent<PlayerControlsControl>(this, false, false);
            RecalculateBounds();

            if (DiagnosticsToggleAction != null)
            {
                DiagnosticsToggleAction.action.performed += OnDiagnosticsToggle;
                DiagnosticsToggleAction.action.Enable();
            }
        }

        /// <summary>
        ///     Re-reads GraphBoundsLimits children and recomputes the AABB the node clamp uses.
        ///     Whatever places or edits that cage must call this afterwards, or nodes stay clamped
        ///     to the box the cage was last in.
        /// </summary>
        public void RecalculateBounds()
        {
            // A clamp-band edit (cage rebuilt, moved, or both) changes the space the nodes must reach, so
            // the simulation has to cool back down before we sleep again.
            _pacer.MarkChanged();

            // The cache is dropped first, so a missing or empty cage falls back to the Y band
            // around GravityCenter instead of keeping the previous box.
            _boundsCached = false;

            if (GraphBoundsLimits == null || GraphBoundsLimits.childCount == 0)
            {
                return;
            }

            var min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

            for (var i = 0; i < GraphBoundsLimits.childCount; i++)
            {
                var p = GraphBoundsLimits.GetChild(i).position;
                if (p.x < min.x) min.x = p.x;
                if (p.y < min.y) min.y = p.y;
                if (p.z < min.z) min.z = p.z;
                if (p.x > max.x) max.x = p.x;
                if (p.y > max.y) max.y = p.y;
                if (p.z > max.z) max.z = p.z;
            }

            _boundsMin = min;
            _boundsMax = max;
            _boundsCached = true;

            // Diagnostic: a GravityCenter outside the clamp band puts every node at the wrong corner. Clamping
            // cannot pull them together — it only bounds them, to a box that excludes the attraction well.
            if (GravityCenter != null)
            {
                var center = GravityCenter.position;
                if (center.x < _boundsMin.x || center.x > _boundsMax.x
                    || center.y < _boundsMin.y || center.y > _boundsMax.y
                    || center.z < _boundsMin.z || center.z > _boundsMax.z)
                {
                    Debug.LogWarning($"[{nameof(ForceDirectedLayoutEngine)}] GravityCenter {center} is outside GraphBoundsLimits AABB [{_boundsMin} .. {_boundsMax}] — nodes will be clamped to the box but pulled toward a point outside it.", this);
                }
            }
        }

        protected override void OnDisable()
        {
            if (DiagnosticsToggleAction != null)
            {
                DiagnosticsToggleAction.action.performed -= OnDiagnosticsToggle;
            }
        }

        void OnDiagnosticsToggle(InputAction.CallbackContext ctx) => _showDiagnostics = !_showDiagnostics;


        // ─── Initialization ─────────────────────────────────────────────────

        const int InitialCapacity = 128;
        bool _initialized;

        public InputActionReference DiagnosticsToggleAction;
        bool _showDiagnostics;

        public void Update()
        {
            if (_playerControls != null && !_playerControls.IsPlaying)
            {
                return;
            }

            if (_nodeCount == 0)
            {
                return;
            }

            PruneExpiredBridges();

            // Occupancy ends only after the grace period set by ClearOccupiedFacility; a new
            // SetOccupiedFacility resets the timer to -1 and cancels it.
            if (_clearOccupancyTime > 0f && Time.time >= _clearOccupancyTime)
            {
                _occupiedIndex = -1;
                _clearOccupancyTime = -1f;
                _pacer.MarkChanged();
            }

            // AutoFlatten owns Flatten: the graph is 2D whenever nobody occupies a facility,
            // overriding any value set by hand.
            if (AutoFlatten) Flatten = _occupiedIndex < 0;
            UpdateFlattenTransition();

            _pacer.WriteEpsilon = TransformWriteEpsilon;
            _pacer.PhantomSettleStep = PhantomSettleStep;
            _pacer.PhantomSettleIterations = PhantomSettleIterations;

            // The pacer decides whether this frame iterates and whether positions are written back.
            var mode = _pacer.PlanFrame(
                Alpha > AlphaMin,
                _occupiedIndex >= 0,
                _phantomIndices.Count > 0);

            _lastFrameIterations = 0;
            if (mode.RunIterations)
            {
                if (mode.SyncBeforeIterations)
                {
                    // When the pacer asks for it, positions are written before iterating so held
                    // and pinned nodes are read back from their transforms before forces use them.
                    ApplyPositionsToTransforms();
                }

                using (RunIterationMarker.Auto())
                {
                    var iterations = MaxIterationsPerFrame;
                    for (var iter = 0; iter < iterations; iter++)
                    {
                        // Each iteration's step size goes to the pacer, which uses it to decide
                        // when a phantom-only simulation is at rest.
                        _pacer.RecordIteration(RunIteration());
                    }
                    _lastFrameIterations = iterations;
                }
            }

            if (mode.Apply)
            {
                ApplyPositionsToTransforms();
            }
        }



        public void AddNode(GameObject node, Vector3 initialPosition)
        {
            EnsureInitialized();
            if (_nodeToIndex.ContainsKey(node))
                return;

            EnsureCapacity(_nodeCount + 1);

            var index = _nodeCount;
            _nodeToIndex[node] = index;
            _indexToNode[index] = node;
            _positions[index] = initialPosition;
            _velocities[index] = Vector3.zero;
            _nodeCount++;

            Reheat(ReheatOnNodeAdd);
        }

        public void RemoveNode(GameObject node)
        {
            if (!_nodeToIndex.TryGetValue(node, out var index))
                return;

            var lastIndex = _nodeCount - 1;

            // Remove edges referencing this node
            _edges.RemoveAll(e => e.Source == index || e.Target == index);
            _pinnedIndices.Remove(index);
            _phantomIndices.Remove(index);
            _errorIndices.Remove(index);
            // Removing the occupied node also cancels a pending clear, so the timer cannot later
            // clear a different occupant.
            if (_occupiedIndex == index) { _occupiedIndex = -1; _clearOccupancyTime = -1f; }

            if (index != lastIndex)
            {
                // Swap with last
                var lastNode = _indexToNode[lastIndex];
                // Swap-remove keeps the arrays dense: the last node moves into the freed slot, so
                // every set, the occupied index and every edge that named lastIndex must be
                // renamed to index below, or they would point past _nodeCount.
                _positions[index] = _positions[lastIndex];
                _velocities[index] = _velocities[lastIndex];
                _indexToNode[index] = lastNode;
                _nodeToIndex[lastNode] = index;

                // Remove-then-add relabels a flag from the moved node's old slot to its new one;
                // the removed node's own flags were already dropped above, so nothing stale
                // carries over.
                if (_pinnedIndices.Remove(lastIndex))
                    _pinnedIndices.Add(index);

                if (_phantomIndices.Remove(lastIndex))
                    _phantomIndices.Add(index);

                if (_errorIndices.Remove(lastIndex))
                    _errorIndices.Add(index);

                // If the occupied node is the one moved into the freed slot, occupancy follows it.
                if (_occupiedIndex == lastIndex) _occupiedIndex = index;

                // Update edges that referenced lastIndex
                for (var i = 0; i < _edges.Count; i++)
                {
                    var e = _edges[i];
                    if (e.Source == lastIndex) e.Source = index;
                    if (e.Target == lastIndex) e.Target = index;
                    _edges[i] = e;
                }
            }

            _nodeToIndex.Remove(node);
            // The vacated tail slot is cleared so ApplyPositionsToTransforms and the capacity copy
            // never see a node that has left the layout.
            _indexToNode[lastIndex] = null;
            _nodeCount--;

            // Removal reheats to 70% of the add value, so with defaults 0.3 × 0.7 = 0.21, and
            // never lowers a hotter Alpha.
            Reheat(ReheatOnNodeAdd * 0.7f);
        }

        public void AddEdge(GameObject source, GameObject target, float weight = 1f)
        {
            if (!_nodeToIndex.TryGetValue(source, out var srcIdx) ||
                !_nodeToIndex.TryGetValue(target, out var tgtIdx))
                return;

            // Check for duplicate — refresh weight if edge already exists
            for (var i = 0; i < _edges.Count; i++)
            {
                var e = _edges[i];
                if ((e.Source == srcIdx && e.Target == tgtIdx) ||
                    (e.Source == tgtIdx && e.Target == srcIdx))
                {
                    // A duplicate in either direction only refreshes the weight, so the graph
                    // holds at most one edge per unordered pair and no reheat is spent on it.
                    SetEdgeWeight(i, weight);
                    return;
                }
            }

            _edges.Add(new LayoutEdge { Source = srcIdx, Target = tgtIdx, Weight = weight });
            Reheat(ReheatOnEdgeAdd);
        }

        public void RemoveEdge(GameObject source, GameObject target)
        {
            if (!_nodeToIndex.TryGetValue(source, out var srcIdx) ||
                !_nodeToIndex.TryGetValue(target, out var tgtIdx))
                return;

            // Removing an edge leaves the two nodes in place, so no reheat — the simulation is only woken.
            if (_edges.RemoveAll(e =>
                    (e.Source == srcIdx && e.Target == tgtIdx) ||
                    (e.Source == tgtIdx && e.Target == srcIdx)) > 0)
            {
                _pacer.MarkChanged();
            }
        }

        void SetEdgeWeight(int edgeIndex, float weight)
        {
            var edge = _edges[edgeIndex];
            // An unchanged weight returns early so repeated identical updates never wake the
            // pacer.
            if (edge.Weight == weight) return;
            edge.Weight = weight;
            _edges[edgeIndex] = edge;

            // A weight edit on a phantom's edge restiffens the alpha-independent tether, so the
            // simulation needs its iterations back even though no node was added or moved.
            if (_phantomIndices.Contains(edge.Source) || _phantomIndices.Contains(edge.Target))
            {
                _pacer.MarkChanged();
            }
        }

        public void UpdateEdgeWeight(GameObject source, GameObject target, float weight)
        {
            if (!_nodeToIndex.TryGetValue(source, out var srcIdx) ||
                !_nodeToIndex.TryGetValue(target, out var tgtIdx))
                return;

            for (var i = 0; i < _edges.Count; i++)
            {
                var e = _edges[i];
                if ((e.Source == srcIdx && e.Target == tgtIdx) ||
                    (e.Source == tgtIdx && e.Target == srcIdx))
                {
                    SetEdgeWeight(i, weight);
                    return;
                }
            }
        }

        // ─── Control ────────────────────────────────────────────────────────

        public void Reheat(float targetAlpha)
        {
            Alpha = Mathf.Max(Alpha, targetAlpha);
            _pacer.MarkChanged();
        }

        public void SetOccupiedFacility(GameObject node)
        {
            SetOccupiedFacility(node, true);
        }

        public void SetOccupiedFacility(GameObject node, bool reheat)
        {
            _clearOccupancyTime = -1f;
            if (_nodeToIndex.TryGetValue(node, out var idx))
            {
                // Only a change of occupant needs the iterations back.
                if (_occupiedIndex != idx) _pacer.MarkChanged();
                _occupiedIndex = idx;
                // Reheats from occupancy are rate-limited to one per MinReheatInterval, but the
                // occupant change itself always takes effect.
                if (reheat && Time.time - _lastReheatTime >= MinReheatInterval)
                {
                    Reheat(1.0f); // temporary high alpha for dramatic re-layout of non-occupied nodes
                    _lastReheatTime = Time.time;
                }
            }
        }

        public bool HoldFacilityStill(GameObject node, UnityEngine.Object holder)
        {
            if (node == null || holder == null || !_nodeToIndex.ContainsKey(node))
            {
                return false;
            }

            if (!_facilityHolders.TryGetValue(node, out var holders))
            {
                holders = new HashSet<UnityEngine.Object>();
                _facilityHolders[node] = holders;
            }

            holders.Add(holder);
            _pacer.MarkChanged();
            return true;
        }

        public void ReleaseFacilityHold(GameObject node, UnityEngine.Object holder)
        {
            if (node == null || !_facilityHolders.TryGetValue(node, out var holders))
            {
                return;
            }

            holders.Remove(holder);
            // Release counts only live holders, so destroyed holders that never released do not
            // keep the node held.
            if (CountLiveHolders(holders) == 0)
            {
                _facilityHolders.Remove(node);
                _pacer.MarkChanged();
            }
        }

        /// <summary>
        /// A short time-bounded hold that lapses on its own once the bridge expires.
        /// </summary>
        public bool BridgeFacilityHold(GameObject node, float seconds)
        {
            if (node == null || !_nodeToIndex.ContainsKey(node))
            {
                return false;
            }

            // The bridge lasts at least 0.1 s; calling again replaces the end time instead of
            // extending it.
            _facilityBridgeUntil[node] = Time.time + Mathf.Max(0.1f, seconds);
            _pacer.MarkChanged();
            return true;
        }

        /// <summary>
        /// Names everything that decides whether a node is held, so it can be read off the log:
        /// holders, remaining bridge time, occupancy, pinning and the arrival state.
        /// </summary>
        public string DescribeNodeHold(GameObject node)
        {
            if (node == null || !_nodeToIndex.TryGetValue(node, out var idx))
            {
                return "node=NOT-IN-LAYOUT(nothing can hold it)";
            }

            float bridgeLeft = _facilityBridgeUntil.TryGetValue(node, out var until)
                ? Mathf.Max(0f, until - Time.time)
                : 0f;
            var heldNow = IsFacilityHeld(node);
            var holders = FacilityHolderCount(node);

            return $"held={(heldNow ? "YES" : "NO")} holders={holders} "
                + $"bridgeLeft={bridgeLeft:F2}s occupiedIsThis={(idx == _occupiedIndex ? "YES" : "NO")} "
                + $"pinned={(_pinnedIndices.Contains(idx) ? "YES" : "NO")} "
                + DescribeArrivalState();
        }

        public int FacilityHolderCount(GameObject node)
        {
            if (node == null || !_facilityHolders.TryGetValue(node, out var holders))
            {
                return 0;
            }

            return CountLiveHolders(holders);
        }

        bool IsFacilityHeld(GameObject node)
        {
            if (node == null)
            {
                return false;
            }

            if (_facilityHolders.TryGetValue(node, out var holders) && CountLiveHolders(holders) > 0)
            {
                return true;
            }

            // A node is held while it has a live holder or an unexpired bridge, either one on its
            // own being enough.
            return _facilityBridgeUntil.TryGetValue(node, out var until) && Time.time < until;
        }

        /// <summary>
        /// Drops destroyed holders, so a holder destroyed without releasing cannot keep a
        /// facility frozen forever.
        /// </summary>
        static int CountLiveHolders(HashSet<UnityEngine.Object> holders)
        {
            // Unity's overloaded null check treats destroyed objects as null, so this also purges
            // holders destroyed without releasing.
            holders.RemoveWhere(holder => holder == null);
            return holders.Count;
        }



        /// <summary>
        /// The arrival state the force solver settles against, reported whole for logging.
        /// </summary>
        public string DescribeArrivalState()
        {
            return $"alpha={Alpha:F3} flatten={Flatten} flattenStrength={_currentFlattenStrength:F2} "
                   + $"occupied={_occupiedIndex} heldFacilities={_facilityHolders.Count} "
                   + $"bridges={_facilityBridgeUntil.Count} "
                   + $"phantoms={_phantomIndices.Count} phantomCallers={_phantomNeighbours.Count}";
        }

        /// <summary>
        /// Retires bridges whose window has closed. Runs in the tick rather than on a node,
        /// since nothing touches a bridged node again once its hold ends.
        /// </summary>
        void PruneExpiredBridges()
        {
            if (_facilityBridgeUntil.Count == 0)
            {
                return;
            }

            _expiredBridges.Clear();
            foreach (var entry in _facilityBridgeUntil)
            {
                if (Time.time >= entry.Value)
                {
                    _expiredBridges.Add(entry.Key);
                }
            }

            // Expired keys are removed after the scan because a dictionary cannot be modified
            // while it is being enumerated.
            for (var i = 0; i < _expiredBridges.Count; i++)
            {
                _facilityBridgeUntil.Remove(_expiredBridges[i]);
            }

            // A lapsed bridge releases a held node, so wake the simulation.
            if (_expiredBridges.Count > 0)
            {
                _pacer.MarkChanged();
            }
        }

        /// <summary>
        ///     Releases occupancy of this node after a short grace period.
        /// </summary>
        public void ClearOccupiedFacility(GameObject node)
        {
            // Only clear if this is still the current occupied node (avoid clobbering a newer selection).
            if (node != null && _nodeToIndex.TryGetValue(node, out var idx) && idx == _occupiedIndex)
            {
                _clearOccupancyTime = Time.time + OccupancyGracePeriod;
            }
        }

        public void PinNode(GameObject node)
        {
            // Pinning removes a node from the simulation and releases its held velocity, so the layout
            // changed — wake the simulation instead of trusting a stale "settled" latch to still be true.
            if (_nodeToIndex.TryGetValue(node, out var idx) && _pinnedIndices.Add(idx))
            {
                _pacer.MarkChanged();
            }
        }

        public void UnpinNode(GameObject node)
        {
            if (_nodeToIndex.TryGetValue(node, out var idx) && _pinnedIndices.Remove(idx))
            {
                _pacer.MarkChanged();
            }
        }

        public bool HasNode(GameObject node)
        {
            return _nodeToIndex.ContainsKey(node);
        }

        public int NodeCount => _nodeCount;
        public int EdgeCount => _edges.Count;


        float RunIteration()
        {
            // Clear forces
            for (var i = 0; i < _nodeCount; i++)
            {
                _forces[i] = Vector3.zero;
                _degrees[i] = 0;
            }

            // Count degrees
            for (var i = 0; i < _edges.Count; i++)
            {
                // Degrees are recounted every iteration rather than kept on add or remove, so they
                // always match the current edge list after swap-removes.
                _degrees[_edges[i].Source]++;
                _degrees[_edges[i].Target]++;
            }

            // Repulsion
            ComputeRepulsion();

            // Attraction along edges
            ComputeAttraction();

            // Centering (gravity toward anchor center)
            ComputeGravity();

            // Flatten force
            var flattenDisplacement = ComputeFlatten();

            // Integrate positions and return max velocity
            var maxVelocity = IntegratePositions();

            // Cool
            Cool();

            // The flatten displacement is added so a graph still being pressed flat does not look
            // at rest to the pacer.
            return maxVelocity + flattenDisplacement;
        }

        void RebuildPhantomNeighbours()
        {
            _phantomNeighbours.Clear();
            if (_phantomIndices.Count == 0) return;

            for (var i = 0; i < _edges.Count; i++)
            {
                var edge = _edges[i];
                if (_phantomIndices.Contains(edge.Source)) _phantomNeighbours.Add(edge.Target);
                if (_phantomIndices.Contains(edge.Target)) _phantomNeighbours.Add(edge.Source);
            }
        }

        private void ComputeRepulsion()
        {
            // Squared-distance cutoff beyond which pairs are skipped.
            var pinnedCutoff = IdealEdgeLength * RepulsionCutoffMultiplier;
            pinnedCutoff *= pinnedCutoff;

            // Phantom pull reach (squared, for the cheap per-pair test) and the per-node switch.
            var phantomPullReach = IdealEdgeLength * PhantomPullRadius;
            var phantomPullReachSq = phantomPullReach * phantomPullReach;

            // The phantom-neighbour set is only consulted when the phantom pull is enabled,
            // so it is only rebuilt then.
            if (PhantomPullStrength > 0f) RebuildPhantomNeighbours();
            else _phantomNeighbours.Clear();

            // Error push reach.
            var errorPushReach = IdealEdgeLength * ErrorPushRadius;

            // Minimum-separation floor: alpha-INDEPENDENT, so it keeps holding as the graph COOLS. The
            // base charge below is scaled by Alpha, which decays toward 0 at rest — so high-degree
            // clusters have no base repulsion left and collapse into an overlapping mass. Below the
            // floor we apply the same degree-boosted charge without the Alpha factor, which holds pairs
            // apart throughout cooling and freezes with them separated.
            var separationFloor = IdealEdgeLength * MinSeparationFraction;
            var separationFloorSq = separationFloor * separationFloor;

            for (var i = 0; i < _nodeCount; i++)
            {
                for (var j = i + 1; j < _nodeCount; j++)
                {
                    var diff = _positions[j] - _positions[i];
                    var distSq = diff.sqrMagnitude;

                    // The cutoff is compared in squared units; with defaults it is (250 × 6)² =
                    // 2,250,000, i.e. pairs more than 1500 units apart exert no repulsion.
                    if (distSq > pinnedCutoff) continue;

                    // Avoid division by zero
                    if (distSq < 0.01f)
                    {
                        diff = new Vector3(
                            Random.Range(-1f, 1f),
                            Random.Range(-1f, 1f),
                            Random.Range(-1f, 1f));
                        distSq = diff.sqrMagnitude;
                        if (distSq < 0.01f) distSq = 0.01f;
                    }

                    // Repulsion grows with the product of both degrees, so two nodes with 3 edges
                    // each repel 4 × 4 = 16 times a pair of isolated nodes.
                    var degreeBoost = (1 + _degrees[i]) * (1 + _degrees[j]);

                    // Degree boost for pinned nodes (D3-style: boost repulsion near pinned nodes)
                    if (_pinnedIndices.Contains(i) || _pinnedIndices.Contains(j))
                        degreeBoost = Mathf.Max(degreeBoost, 20);

                    float strength;
                    var iIsPhantom = _phantomIndices.Contains(i);
                    var jIsPhantom = _phantomIndices.Contains(j);
                    var iIsError = _errorIndices.Contains(i);
                    var jIsError = _errorIndices.Contains(j);

                    // Phantom PULL: an asymmetric ATTRACTION between a phantom and its callers.
                    var pullToward = PhantomPullStrength > 0f
                        && iIsPhantom != jIsPhantom
                        && _phantomNeighbours.Contains(iIsPhantom ? j : i);

                    // Occupancy breathing-room: nearby nodes get extra repulsion so the occupied facility
                    // visually displaces them.
                    var occupancyNode = _occupiedIndex == i || _occupiedIndex == j;

                    // Inverse-square charge. Alpha-independent for the occupied facility, inside the
                    // phantom pull reach (so the pull balances it at a distance instead of collapsing the
                    // pair) and below the separation floor; scaled by Alpha everywhere else.
                    if (occupancyNode)
                        strength = RepulsionStrength * OccupancyRepulsionMultiplier * degreeBoost / distSq;
                    else if (pullToward && distSq < phantomPullReachSq)
                        strength = RepulsionStrength * degreeBoost / distSq;
                    else if (MinSeparationFraction > 0f && distSq < separationFloorSq)
                        strength = RepulsionStrength * degreeBoost / distSq;
                    else
                        strength = RepulsionStrength * Alpha * degreeBoost / distSq;

                    // RepulsionStrength is negative, so adding force to i and subtracting it from
                    // j moves them apart along diff.
                    var force = diff.normalized * strength;

                    // Occupancy breathing-room: nudge nearby nodes in Y even when they sit on the exact same
                    // row as the occupied facility, so the zoomed-in footprint has somewhere to open horizontally.
                    // Deterministic direction derived from the partner node index parity keeps the graph stable.
                    if (occupancyNode && Mathf.Abs(diff.y) < IdealEdgeLength * 0.1f)
                    {
                        var partner = _occupiedIndex == i ? j : i;
                        // The sign comes from the partner's index parity rather than randomness,
                        // so the same pair pushes the same way every iteration; it can flip when a
                        // swap-remove renumbers the partner.
                        var yJitter = ((partner & 1) == 0 ? 1f : -1f) * Mathf.Abs(strength) * 0.2f;
                        if (_occupiedIndex == i) force.y += yJitter;
                        else                    force.y -= yJitter;
                    }

                    _forces[i] += force;
                    _forces[j] -= force;

                    // Phantom pull, fading linearly to zero at the pull reach. The phantom's own share is
                    // reduced by PhantomAnchor.
                    if (pullToward)
                    {
                        var distance = Mathf.Sqrt(distSq);
                        var proximity = 1f - Mathf.Clamp01(distance / phantomPullReach);
                        if (proximity > 0f)
                        {
                            var pullMagnitude = PhantomPullStrength * proximity;
                            var unit = diff / distance;
                            if (jIsPhantom)
                            {
                                _forces[i] += unit * pullMagnitude;
                                // With PhantomAnchor 1 the phantom receives no share of its own
                                // pull, so only the caller moves toward it.
                                _forces[j] -= unit * pullMagnitude * (1f - PhantomAnchor);
                            }
                            else
                            {
                                _forces[j] -= unit * pullMagnitude;
                                _forces[i] += unit * pullMagnitude * (1f - PhantomAnchor);
                            }
                        }
                    }

                    // Error flinch: pushes the pair apart, fading linearly to zero at the push reach. The
                    // error node's own share is reduced by ErrorAnchor unless both nodes are errors.
                    if (iIsError || jIsError)
                    {
                        var distance = Mathf.Sqrt(distSq);
                        var proximity = 1f - Mathf.Clamp01(distance / errorPushReach);
                        if (proximity > 0f)
                        {
                            var pushMagnitude = ErrorPushStrength * proximity;
                            var unit = diff / distance;
                            var bothErrors = iIsError && jIsError;
                            // When both nodes are errors neither is anchored, so each takes the
                            // full push.
                            var iShare = iIsError && !bothErrors ? 1f - ErrorAnchor : 1f;
                            var jShare = jIsError && !bothErrors ? 1f - ErrorAnchor : 1f;
                            _forces[i] -= unit * pushMagnitude * iShare;
                            _forces[j] += unit * pushMagnitude * jShare;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mark/clear a node as a phantom, so its edges take the <see cref="PhantomEdgeFraction"/>
        /// ideal length with an alpha-independent tether, and it exerts the optional
        /// <see cref="PhantomPullStrength">pull</see> on its neighbours. A Reheat is added whenever
        /// the state changes so the layout re-forms on an already-settled graph.
        /// </summary>
        public void SetPhantom(GameObject node, bool on)
        {
            EnsureInitialized();
            if (node == null || !_nodeToIndex.TryGetValue(node, out var idx)) return;
            // Reheat only on an actual state change; setting the same value twice does nothing.
            if (on ? _phantomIndices.Add(idx) : _phantomIndices.Remove(idx)) Reheat(PhantomReheat);
        }

        /// <summary>
        /// Mark/clear a node as an error/quarantine node — the mirror of <see cref="SetPhantom"/>.
        /// While on, its edges take the lengthened <see cref="ErrorEdgeFraction"/> ideal, so callers
        /// bow outward into a moat, and it exerts the optional push on nearby nodes.
        /// </summary>
        public void SetError(GameObject node, bool on)
        {
            EnsureInitialized();
            if (node == null || !_nodeToIndex.TryGetValue(node, out var idx)) return;
            if (on ? _errorIndices.Add(idx) : _errorIndices.Remove(idx)) Reheat(PhantomReheat);
        }

        void ComputeAttraction()
        {
            for (var i = 0; i < _edges.Count; i++)
            {
                var edge = _edges[i];
                var diff = _positions[edge.Target] - _positions[edge.Source];
                var dist = diff.magnitude;
                // Edges whose ends nearly coincide are skipped since their direction is undefined;
                // repulsion separates them first.
                if (dist < 0.01f) continue;

                // Phantom edges take the stretched ideal and an alpha-independent tether; error edges
                // take the lengthened ideal with an alpha-scaled spring.
                var involvesPhantom = _phantomIndices.Contains(edge.Source) || _phantomIndices.Contains(edge.Target);
                // A phantom edge takes precedence, so an edge joining a phantom and an error uses
                // the phantom length and tether.
                var errorNode = !involvesPhantom && (_errorIndices.Contains(edge.Source) || _errorIndices.Contains(edge.Target));
                var fraction = involvesPhantom
                    ? PhantomEdgeFraction
                    : (errorNode ? ErrorEdgeFraction : 1f);
                var ideal = IdealEdgeLength * fraction;

                var displacement = dist - ideal;
                // Weight enters logarithmically: weight 1 gives 1 + ln 2 ≈ 1.69, weight 0 gives 1,
                // so heavy edges stiffen the spring without dominating it.
                var asymBoost = 1f + Mathf.Log(1f + edge.Weight);
                var attraction = AttractionStrength * (involvesPhantom ? PhantomEdgeStrength : (errorNode ? ErrorEdgeStrength : 1f))
                    * displacement * asymBoost * (involvesPhantom ? 1f : Alpha);
                var force = diff.normalized * attraction;

                // PhantomEdgeCallerAnchor: for a phantom edge, mostly pull only the PHANTOM and spare its
                // caller, so the tether stretches the phantom out instead of dragging the caller in.
                if (involvesPhantom)
                {
                    var srcIsPhantom = _phantomIndices.Contains(edge.Source);
                    var tgtIsPhantom = _phantomIndices.Contains(edge.Target);
                    // With PhantomEdgeCallerAnchor 1 the caller's share is 0 and the whole spring
                    // acts on the phantom; an edge between two phantoms pulls both in full.
                    var sourceShare = srcIsPhantom ? 1f : 1f - PhantomEdgeCallerAnchor;
                    var targetShare = tgtIsPhantom ? 1f : 1f - PhantomEdgeCallerAnchor;
                    _forces[edge.Source] += force * sourceShare;
                    _forces[edge.Target] -= force * targetShare;
                }
                else
                {
                    _forces[edge.Source] += force;
                    _forces[edge.Target] -= force;
                }
            }
        }

        void ComputeGravity()
        {
            Vector3 center;
            if (GravityCenter != null)
            {
                center = GravityCenter.position;
            }
            else
            {
                center = Vector3.zero;
                for (var i = 0; i < _nodeCount; i++)
                    center += _positions[i];
                // Without a GravityCenter, gravity pulls toward the current centroid; the count
                // guard avoids dividing by zero.
                if (_nodeCount > 0) center /= _nodeCount;
            }

            // With a gravity center, no occupant and flatten on, add an alpha-independent Y pull
            // toward the center.
            var beyondOccupant = GravityCenter != null && _occupiedIndex < 0 && Flatten;
            for (var i = 0; i < _nodeCount; i++)
            {
                var toCenter = center - _positions[i];
                // Centering is scaled by Alpha, so it fades as the layout cools.
                _forces[i] += toCenter * (CenteringStrength * Alpha);
                if (beyondOccupant)
                {
                    _forces[i].y += (center.y - _positions[i].y) * GravityFloorStrength;
                }
            }
        }

        /// <summary>
        /// Apply Y-axis restoring force toward the gravity center's Y, simulating 2D flatten.
        /// Returns the max Y displacement of this iteration.
        /// </summary>
        float ComputeFlatten()
        {
            // Flatten moves positions directly rather than through forces, and it is skipped once
            // the transition strength has faded to roughly zero.
            if (_currentFlattenStrength <= 0.001f) return 0f;

            float centerY;
            if (GravityCenter != null)
            {
                centerY = GravityCenter.position.y;
            }
            else
            {
                centerY = 0f;
                for (var i = 0; i < _nodeCount; i++)
                    centerY += _positions[i].y;
                if (_nodeCount > 0) centerY /= _nodeCount;
            }

            var maxDisplacement = 0f;
            for (var i = 0; i < _nodeCount; i++)
            {
                // The step is scaled by the frame time, so with strength 15 at 60 fps each
                // iteration closes about 25% of the Y gap.
                var yDelta = (_positions[i].y - centerY) * _currentFlattenStrength * Time.deltaTime;
                _positions[i].y -= yDelta;
                // Dampen Y velocity to prevent oscillation
                _velocities[i].y *= 1f - _currentFlattenStrength * Time.deltaTime;

                var absDelta = Mathf.Abs(yDelta);
                if (absDelta > maxDisplacement) maxDisplacement = absDelta;
            }

            return maxDisplacement;
        }

        float IntegratePositions()
        {
            var maxVelocity = 0f;

            for (var i = 0; i < _nodeCount; i++)
            {
                // Pinned nodes hold strictly still — including their velocity, so releasing the
                // pin does not fling them.
                if (_pinnedIndices.Contains(i))
                {
                    _velocities[i] = Vector3.zero;
                    continue;
                }

                var force = _forces[i];
                var forceMag = force.magnitude;
                if (forceMag > MaxForce)
                    force *= MaxForce / forceMag;

                _velocities[i] += force;
                // Velocity is kept between iterations and shrinks by VelocityDecay each one, so
                // with 0.4 an unforced node keeps 60% of its speed per iteration.
                _velocities[i] *= 1f - VelocityDecay;

                // Cap velocity
                var vel = _velocities[i].magnitude;
                if (vel > MaxVelocity)
                    _velocities[i] = _velocities[i] * (MaxVelocity / vel);

                // The reported speed is the capped one, so the pacer's settle test never sees more
                // than MaxVelocity.
                var capped = Mathf.Min(vel, MaxVelocity);
                if (capped > maxVelocity) maxVelocity = capped;

                _positions[i] += _velocities[i];

                // An explicit cage clamps all three axes; without one, only Y is banded around
                // GravityCenter, defaulting to ±1.5 × IdealEdgeLength.
                if (_boundsCached)
                {
                    ClampAxis(ref _positions[i].x, ref _velocities[i].x, _boundsMin.x, _boundsMax.x);
                    ClampAxis(ref _positions[i].y, ref _velocities[i].y, _boundsMin.y, _boundsMax.y);
                    ClampAxis(ref _positions[i].z, ref _velocities[i].z, _boundsMin.z, _boundsMax.z);
                }
                else if (GravityCenter != null)
                {
                    var halfHeight = BoundingBoxYHalfHeight > 0f ? BoundingBoxYHalfHeight : IdealEdgeLength * 1.5f;
                    var centerY = GravityCenter.position.y;
                    ClampAxis(ref _positions[i].y, ref _velocities[i].y, centerY - halfHeight, centerY + halfHeight);
                }
            }

            return maxVelocity;
        }

        static void ClampAxis(ref float pos, ref float vel, float min, float max)
        {
            if (pos > max)
            {
                pos = max;
                // Only velocity heading further out of the box is zeroed, so a node on the wall
                // can still move back inside.
                if (vel > 0f) vel = 0f;
            }
            else if (pos < min)
            {
                pos = min;
                if (vel < 0f) vel = 0f;
            }
        }

        void Cool()
        {
            // Alpha approaches AlphaTarget geometrically; with the defaults 1 × 0.98ⁿ reaches
            // 0.001 after about 340 iterations.
            Alpha += (AlphaTarget - Alpha) * AlphaDecay;
            if (Alpha < AlphaMin)
                Alpha = AlphaMin;
        }

        void UpdateFlattenTransition()
        {
            var targetStrength = Flatten ? FlattenStrength : 0f;

            // Start/withdraw the stabilizer field when mode flips
            if (Flatten != _lastFlattenState)
            {
                _lastFlattenState = Flatten;
                if (Flatten)
                {
                    Reheat(1.0f);
                }
                else
                {
                    Reheat(1.0f);
                    // Introduce small Y jitter so the 2D→3D expansion doesn't crush nodes flat.
                    // Gravity pulls inward; this outward randomness lets the layout breathe back up.
                    var jitter = IdealEdgeLength * 0.4f;
                    for (var i = 0; i < _nodeCount; i++)
                        _positions[i].y += Random.Range(-jitter, jitter);
                }
            }

            // Per-tick delta limits smooth the field's magnitude when converging to targetStrength
            var maxDelta = FlattenStrength / Mathf.Max(FlattenTransitionSeconds, 0.01f) * Time.deltaTime;
            _currentFlattenStrength = Mathf.MoveTowards(_currentFlattenStrength, targetStrength, maxDelta);
        }

        void ApplyPositionsToTransforms()
        {
            using (ApplyPositionsMarker.Auto())
            {
                for (var i = 0; i < _nodeCount; i++)
                {
                    var node = _indexToNode[i];
                    if (node == null) continue;

                    var nodeTransform = node.transform;

                    // Pinned, occupied and held nodes stay where their transform puts them.
                    if (_pinnedIndices.Contains(i) || i == _occupiedIndex || IsFacilityHeld(node))
                    {
                        _positions[i] = nodeTransform.position;
                        _velocities[i] = Vector3.zero;
                    }
                    else if (_pacer.ShouldWrite(nodeTransform.position, _positions[i]))
                    {
                        nodeTransform.position = _positions[i];
                    }
                }
            }
        }

        void EnsureCapacity(int required)
        {
            if (required <= _capacity) return;

            // Capacity at least doubles, so a stream of single adds reallocates only a logarithmic
            // number of times.
            var newCapacity = Mathf.Max(required, _capacity * 2);
            var positions = new Vector3[newCapacity];
            var velocities = new Vector3[newCapacity];
            var forces = new Vector3[newCapacity];
            var indexToNode = new GameObject[newCapacity];
            var degrees = new int[newCapacity];

            // Only the first _nodeCount entries are live, so only those are copied.
            Array.Copy(_positions, positions, _nodeCount);
            Array.Copy(_velocities, velocities, _nodeCount);
            Array.Copy(_forces, forces, _nodeCount);
            Array.Copy(_indexToNode, indexToNode, _nodeCount);
            Array.Copy(_degrees, degrees, _nodeCount);

            _positions = positions;
            _velocities = velocities;
            _forces = forces;
            _indexToNode = indexToNode;
            _degrees = degrees;
            _capacity = newCapacity;
        }

        void OnGUI()
        {
            if (!_showDiagnostics) return;

            var style = new GUIStyle(GUI.skin.box)
            {
                fontSize = 14,
                alignment = TextAnchor.UpperLeft,
                richText = true
            };
            style.normal.textColor = Color.white;

            var text = "<b>Graph Layout Engine</b>\n"
                + $"Nodes: {_nodeCount}  Edges: {_edges?.Count ?? 0}  Pinned: {_pinnedIndices.Count}\n"
                + $"Alpha: {Alpha:F4}  Flatten: {Flatten}  AutoFlatten: {AutoFlatten}\n"
                + $"Occupied: {_occupiedIndex}  FlattenStrength: {_currentFlattenStrength:F1}\n"
                + $"Iterations/frame: {_lastFrameIterations}  Phantoms: {_phantomIndices.Count}  PhantomSettled: {_pacer.PhantomSettled}";

            var lineCount = text.Split('\n').Length;
            var height = 30 + lineCount * 22;
            GUI.Box(new Rect(80f, 440f, 520f, height), text, style);
        }

        static readonly ProfilerMarker RunIterationMarker = new ProfilerMarker($"{nameof(ForceDirectedLayoutEngine)}.RunIteration");
        static readonly ProfilerMarker ApplyPositionsMarker = new ProfilerMarker($"{nameof(ForceDirectedLayoutEngine)}.ApplyPositions");

        const float HeldBridgeSeconds = 3f;

        // Delay after releasing an occupied facility before occupancy is cleared (s).
        private const float OccupancyGracePeriod = 2f;

        /// <summary>
        /// Minimum time between occupancy reheats, so a burst of hover events does not keep
        /// re-kicking the layout.
        /// </summary>
        const float MinReheatInterval = 0.5f;
        float _lastReheatTime = -1f;

        public ForceDirectedLayoutEngine()
        {
        }

        struct LayoutEdge
        {
            public int Source;
            public int Target;
            public float Weight;
        }
    }
}
