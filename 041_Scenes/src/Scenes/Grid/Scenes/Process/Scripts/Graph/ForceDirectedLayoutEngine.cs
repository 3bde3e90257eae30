using System;
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Force-directed layout engine for graph nodes in 3D space.
    ///     Nodes are positioned by simulated physical forces — all nodes repel each other
    ///     while edges act as springs pulling connected nodes together.
    /// </summary>
    public class ForceDirectedLayoutEngine : IF.Unity.Engine.Scripts.StrictMonoBehaviour
    {
        // =====================================================================
        // Cooling / Convergence
        // =====================================================================
        [Header("Cooling / Convergence")] [Tooltip("Current temperature — scales all forces. Decays toward alphaTarget.")]
        public float Alpha = 1f;

        [Tooltip("Target alpha to cool toward.")]
        public float AlphaTarget;

        [Tooltip("Alpha below which iterations stop (converged).")]
        public float AlphaMin = 0.001f;

        [Tooltip("Rate of alpha decay per iteration. ~300 iterations to converge at 0.02.")]
        public float AlphaDecay = 0.02f;

        // =====================================================================
        // Velocity
        // =====================================================================
        [Header("Velocity")] [Tooltip("Fraction of velocity lost per tick. 0.4 = aggressive friction (D3 default).")] [Range(0f, 1f)]
        public float VelocityDecay = 0.4f;

        [Tooltip("Maximum velocity magnitude per node per tick.")]
        public float MaxVelocity = 50f;

        // =====================================================================
        // Forces
        // =====================================================================
        [Header("Forces")] [Tooltip("Repulsion strength (negative = repulsive). Applied between ALL node pairs.")]
        public float RepulsionStrength = -250f;

        [Tooltip("Attraction spring constant for connected node pairs.")]
        public float AttractionStrength = 0.001f;

        [Tooltip("Target distance for connected nodes.")]
        public float IdealEdgeLength = 250;

        [Tooltip("Parent transform holding 6 child transforms that define the graph cage (any children are scanned — names don't matter, world positions become the AABB). Overrides BoundingBoxYHalfHeight when set.")]
        public Transform GraphBoundsLimits;

        [Tooltip("Half-height of the Y bounding band around GravityCenter when GraphBoundsLimits is null. Scales with IdealEdgeLength if <= 0.")]
        public float BoundingBoxYHalfHeight;

        [Tooltip("Strength of pull toward gravity center. Prevents disconnected component drift.")]
        public float CenteringStrength = 0.01f;

        [Tooltip("Fixed anchor point for gravity. If set, nodes pull toward this transform instead of their own centroid.")]
        public Transform GravityCenter;

        [Tooltip("Alpha-independent Y-pull toward GravityCenter. Counters occupancy repulsion drift after the simulation cools. 0.002–0.005 recommended.")]
        public float GravityFloorStrength = 0.003f;

        [Tooltip("Maximum force magnitude per node per tick. Prevents explosion.")] public float MaxForce = 300f;

        // =====================================================================
        // Repulsion Optimization
        // =====================================================================
        [Header("Repulsion Optimization")] [Tooltip("Skip repulsion for pairs farther than this multiple of IdealEdgeLength.")]
        public float RepulsionCutoffMultiplier = 6f;

        // =====================================================================
        // Flatten Mode
        // =====================================================================
        [Header("Flatten Mode")] [Tooltip("When true, graph collapses to XZ plane. Auto-managed when AutoFlatten is enabled.")]
        public bool Flatten;

        [Tooltip("Automatically toggle Flatten based on facility occupancy. 2D when nobody is on a facility, 3D when someone is.")]
        public bool AutoFlatten = true;

        // =====================================================================
        // Occupancy Breathing Room
        // =====================================================================
        [Header("Occupancy Breathing Room")] [Tooltip("Extra repulsion multiplier applied to the occupied facility so nearby nodes push away.")]
        public float OccupancyRepulsionMultiplier = 15f;

        [Tooltip("Y-axis restoring force strength when flattened.")]
        public float FlattenStrength = 15f;

        [Tooltip("Seconds to animate between 2D and 3D states.")]
        public float FlattenTransitionSeconds = 1.5f;

        // =====================================================================
        // Iterations
        // =====================================================================
        [Header("Iteration Budget")] [Tooltip("Maximum layout iterations per frame.")]
        public int MaxIterationsPerFrame = 1;

        // =====================================================================
        // Reheat
        // =====================================================================
        [Header("Reheat")]
        [Tooltip("Alpha reheat value when a single node is added.")] public float ReheatOnNodeAdd = 0.3f;
        [Tooltip("Alpha reheat value for batch graduation.")] public float ReheatOnBatch = 0.5f;
        [Tooltip("Alpha reheat value when an edge is added (no new node).")] public float ReheatOnEdgeAdd = 0.05f;

        // =====================================================================
        // Occupied state
        // =====================================================================
        private const float OccupancyGracePeriod = 2f;
        private const float MinReheatInterval = 0.5f;

        // =====================================================================
        // Private fields
        // =====================================================================
        private readonly Dictionary<GameObject, int> _nodeToIndex = new();
        private readonly List<LayoutEdge> _edges = new();
        private readonly HashSet<int> _pinnedIndices = new();
        private int _occupiedIndex = -1;
        private bool _firstOccupancy = true;
        private float _clearOccupancyTime = -1f;
        private float _lastReheatTime = -1f;

        // Simulation state
        private Vector3[] _positions;
        private Vector3[] _velocities;
        private Vector3[] _forces;
        private int _nodeCount;
        private int _capacity;

        private GameObject[] _indexToNode;
        private int[] _degrees;
        private float _currentFlattenStrength;
        private bool _lastFlattenState;
        private PlayerControlsControl _playerControls;
        private Vector3 _boundsMin;
        private Vector3 _boundsMax;
        private bool _boundsCached;

        private const int InitialCapacity = 128;
        private bool _initialized;

        private struct LayoutEdge
        {
            public int Source;
            public int Target;
            public float Weight;
        }

        /// <summary>
        /// Lazily allocates the arrays so AddNode works even when called before Start; later calls
        /// return at once.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            _capacity = InitialCapacity;
            _positions = new Vector3[_capacity];
            _velocities = new Vector3[_capacity];
            _forces = new Vector3[_capacity];
            _degrees = new int[_capacity];
            _indexToNode = new GameObject[_capacity];
            _nodeCount = 0;
            _lastFlattenState = Flatten;
            // The flatten strength starts at its end value, so a graph that begins flattened does
            // not animate in from 3D.
            _currentFlattenStrength = Flatten ? FlattenStrength : 0f;
        }

        protected override void Start()
        {
            EnsureInitialized();
            _playerControls = this.GetSingleInstanceComponent<PlayerControlsControl>();
            // Bounds are cached here once; moving the cage later has no effect until
            // RecalculateBounds is called again.
            RecalculateBounds();

            if (DiagnosticsToggleAction != null)
            {
                DiagnosticsToggleAction.action.performed += OnDiagnosticsToggle;
                DiagnosticsToggleAction.action.Enable();
            }
        }

        /// <summary>
        /// Re-scan the GraphBoundsLimits children and cache min/max positions.
        /// Call this if the cage gets moved at runtime.
        /// </summary>
        public void RecalculateBounds()
        {
            // Cleared first so an empty or missing cage falls back to the GravityCenter Y band in
            // IntegratePositions.
            _boundsCached = false;
            if (GraphBoundsLimits == null || GraphBoundsLimits.childCount == 0)
            {
                return;
            }

            // Seeded with infinities so the first child sets both corners. A single child gives a
            // zero-size box that clamps every node to that point.
            Vector3 min = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 max = new(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

            for (int i = 0; i < GraphBoundsLimits.childCount; i++)
            {
                Vector3 p = GraphBoundsLimits.GetChild(i).position;
                if (p.x < min.x) { min.x = p.x; }
                if (p.y < min.y) { min.y = p.y; }
                if (p.z < min.z) { min.z = p.z; }
                if (p.x > max.x) { max.x = p.x; }
                if (p.y > max.y) { max.y = p.y; }
                if (p.z > max.z) { max.z = p.z; }
            }

            _boundsMin = min;
            _boundsMax = max;
            _boundsCached = true;

            // Only a warning: the simulation still runs, with gravity pulling nodes against the
            // cage walls.
            if (GravityCenter != null)
            {
                Vector3 gc = GravityCenter.position;
                if (gc.x < _boundsMin.x || gc.x > _boundsMax.x ||
                    gc.y < _boundsMin.y || gc.y > _boundsMax.y ||
                    gc.z < _boundsMin.z || gc.z > _boundsMax.z)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[ForceDirectedLayoutEngine] GravityCenter {gc} is outside GraphBoundsLimits AABB " +
                        $"[{_boundsMin} .. {_boundsMax}] — nodes will be clamped to the box but pulled " +
                        $"toward a point outside it.",
                        this);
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

        protected override void Update()
        {
            // The layout freezes entirely, including the transform writes, while the player
            // controls report not playing.
            if (_playerControls != null && !_playerControls.IsPlaying)
            {
                return;
            }

            if (_nodeCount == 0)
            {
                return;
            }

            // Deferred occupancy clear — give angle transitions time to sweep off the node.
            if (_clearOccupancyTime > 0f && Time.time >= _clearOccupancyTime)
            {
                _occupiedIndex = -1;
                _clearOccupancyTime = -1f;
            }

            if (AutoFlatten)
            {
                // Auto mode overwrites any value set on Flatten from outside each frame.
                Flatten = _occupiedIndex < 0;
            }

            // Runs even when the simulation is cooled, because ComputeFlatten only acts inside
            // RunIteration. A transition finishing after cooling only changes the strength value.
            UpdateFlattenTransition();
            // Stop running iterations once cooled, unless a node is occupied — the occupancy
            // repulsion is alpha-independent and keeps working while the avatar is on a node.
            if (Alpha > AlphaMin || _occupiedIndex >= 0)
            {
                // Each iteration is a full O(n²) repulsion pass, so raising this multiplies the
                // per-frame cost.
                int iterations = MaxIterationsPerFrame;
                for (int i = 0; i < iterations; i++)
                {
                    RunIteration();
                }
            }

            ApplyPositionsToTransforms();
        }

        // =====================================================================
        // Public API
        // =====================================================================

        /// <summary>Add a single node to the layout at the given initial position.</summary>
        public void AddNode(GameObject node, Vector3 initialPosition)
        {
            EnsureInitialized();
            // A duplicate add is ignored and does not reheat; the existing position is kept.
            if (_nodeToIndex.ContainsKey(node))
            {
                return; // Already exists
            }

            // Must run before the new index is written, since the arrays may be reallocated.
            EnsureCapacity(_nodeCount + 1);

            int index = _nodeCount;
            _nodeToIndex[node] = index;
            _indexToNode[index] = node;
            _positions[index] = initialPosition;
            _velocities[index] = Vector3.zero;
            _nodeCount++;

            // Reheat only raises alpha, so adding many nodes in a row never lowers a higher
            // temperature already set.
            Reheat(ReheatOnNodeAdd);
        }

        /// <summary>Remove a node from the layout. O(1) via swap-with-last.</summary>
        public void RemoveNode(GameObject node)
        {
            if (!_nodeToIndex.TryGetValue(node, out int index))
            {
                return; // Not found
            }

            // Indices stay dense in 0.._nodeCount-1, so the last live node fills the removed slot.
            int lastIndex = _nodeCount - 1;

            // Remove edges that reference this node
            _edges.RemoveAll(e => e.Source == index || e.Target == index);
            // Removed before the swap so the removed node's pin is not confused with the pin
            // inherited from the last node.
            _pinnedIndices.Remove(index);

            if (_occupiedIndex == index)
            {
                // Removing the occupied node also cancels any pending deferred clear.
                _occupiedIndex = -1;
                _clearOccupancyTime = -1f;
            }

            // Swap with last node
            if (index != lastIndex)
            {
                // Forces and degrees are not copied because RunIteration rebuilds both from
                // scratch each tick.
                GameObject lastGo = _indexToNode[lastIndex];

                // Copy last into the removed slot
                _positions[index] = _positions[lastIndex];
                _velocities[index] = _velocities[lastIndex];
                _indexToNode[index] = lastGo;
                _nodeToIndex[lastGo] = index;

                // Transfer pin state: if the last node was pinned, the swapped node inherits it
                if (_pinnedIndices.Remove(lastIndex))
                {
                    _pinnedIndices.Add(index);
                }

                // The occupancy must follow the moved node, or the breathing-room repulsion would
                // land on whichever node takes lastIndex later.
                if (_occupiedIndex == lastIndex)
                {
                    _occupiedIndex = index;
                }

                // Update edge references from lastIndex → index
                for (int i = 0; i < _edges.Count; i++)
                {
                    LayoutEdge e = _edges[i];
                    if (e.Source == lastIndex)
                    {
                        e.Source = index;
                    }

                    if (e.Target == lastIndex)
                    {
                        e.Target = index;
                    }

                    _edges[i] = e;
                }
            }

            _nodeToIndex.Remove(node);
            // Cleared so the stale slot holds no reference once it is past _nodeCount.
            _indexToNode[lastIndex] = null;
            _nodeCount--;

            // Removal reheats at 70% of the add value, e.g. 0.3 × 0.7 = 0.21.
            Reheat(ReheatOnNodeAdd * 0.7f);
        }

        /// <summary>Add an edge between two existing nodes with an optional weight.</summary>
        public void AddEdge(GameObject source, GameObject target, float weight = 1f)
        {
            // Unknown endpoints are ignored; edges are only ever stored between registered nodes.
            if (!_nodeToIndex.TryGetValue(source, out int srcIdx) || !_nodeToIndex.TryGetValue(target, out int tgtIdx))
            {
                return;
            }

            // Check for duplicate edge
            for (int i = 0; i < _edges.Count; i++)
            {
                LayoutEdge e = _edges[i];
                if ((e.Source == srcIdx && e.Target == tgtIdx) || (e.Source == tgtIdx && e.Target == srcIdx))
                {
                    e.Weight = weight;
                    _edges[i] = e;
                    return;
                }
            }

            _edges.Add(new LayoutEdge { Source = srcIdx, Target = tgtIdx, Weight = weight });
            Reheat(ReheatOnEdgeAdd);
        }

        /// <summary>Remove an edge between two nodes.</summary>
        public void RemoveEdge(GameObject source, GameObject target)
        {
            if (!_nodeToIndex.TryGetValue(source, out int srcIdx) ||
                !_nodeToIndex.TryGetValue(target, out int tgtIdx))
            {
                return;
            }

            // Removal does not reheat, so the remaining layout settles at the current temperature.
            _edges.RemoveAll(e => (e.Source == srcIdx && e.Target == tgtIdx) || (e.Source == tgtIdx && e.Target == srcIdx));
        }

        /// <summary>Update the weight of an existing edge between two nodes.</summary>
        public void UpdateEdgeWeight(GameObject source, GameObject target, float weight)
        {
            if (!_nodeToIndex.TryGetValue(source, out int srcIdx) || !_nodeToIndex.TryGetValue(target, out int tgtIdx))
            {
                return;
            }

            for (int i = 0; i < _edges.Count; i++)
            {
                LayoutEdge e = _edges[i];
                if ((e.Source == srcIdx && e.Target == tgtIdx) || (e.Source == tgtIdx && e.Target == srcIdx))
                {
                    e.Weight = weight;
                    _edges[i] = e;
                    return;
                }
            }
        }

        /// <summary>Reheat the simulation by raising alpha to the given target (if current is lower).</summary>
        public void Reheat(float targetAlpha)
        {
            // Only raises, never lowers: Reheat(0.05) while Alpha is 0.5 leaves it at 0.5.
            Alpha = Mathf.Max(Alpha, targetAlpha);
        }

        /// <summary>Mark a node as the currently-occupied facility, giving it breathing room in the layout.</summary>
        public void SetOccupiedFacility(GameObject node)
        {
            // Any pending deferred clear is cancelled even when the node is not registered.
            _clearOccupancyTime = -1f;
            if (_nodeToIndex.TryGetValue(node, out int idx))
            {
                _occupiedIndex = idx;
                // Reheat so the graph feels alive, but throttled to prevent tile-enter spam.
                if (Time.time - _lastReheatTime >= MinReheatInterval)
                {
                    Reheat(1f);
                    _lastReheatTime = Time.time;
                    _firstOccupancy = false;
                }
            }
        }

        /// <summary>
        /// Schedule clearing of the occupied facility after a grace delay, giving the avatar's
        /// motion time to sweep across the node rather than wrenching it out of repulsion immediately.
        /// A subsequent SetOccupiedFacility call overrides the pending clear.
        /// </summary>
        public void ClearOccupiedFacility(GameObject node)
        {
            // A clear for any node other than the current occupant is ignored, so a late exit from
            // a previous node cannot end the new occupancy.
            if (node != null && _nodeToIndex.TryGetValue(node, out int idx) && idx == _occupiedIndex)
            {
                _clearOccupancyTime = Time.time + OccupancyGracePeriod;
            }
        }

        /// <summary>Pin a node so it stays at its current position during layout.</summary>
        public void PinNode(GameObject node)
        {
            // Pin state is keyed by index; RemoveNode moves it along when a pinned last node is
            // swapped into another slot.
            if (_nodeToIndex.TryGetValue(node, out int idx))
            {
                _pinnedIndices.Add(idx);
            }
        }

        /// <summary>Unpin a node so the layout simulation can move it again.</summary>
        public void UnpinNode(GameObject node)
        {
            if (_nodeToIndex.TryGetValue(node, out int idx))
            {
                _pinnedIndices.Remove(idx);
            }
        }

        /// <summary>Check whether a node is registered in the layout.</summary>
        public bool HasNode(GameObject node)
        {
            return _nodeToIndex.ContainsKey(node);
        }

        /// <summary>Total number of nodes in the layout.</summary>
        public int NodeCount => _nodeCount;

        /// <summary>Total number of edges in the layout.</summary>
        public int EdgeCount => _edges.Count;

        // =====================================================================
        // Simulation
        // =====================================================================

        /// <summary>Run a single simulation tick.</summary>
        private void RunIteration()
        {
            // Clear forces and compute degree counts (D3 forceLink.js count[i])
            for (int i = 0; i < _nodeCount; i++)
            {
                _forces[i] = Vector3.zero;
                _degrees[i] = 0;
            }

            for (int i = 0; i < _edges.Count; i++)
            {
                _degrees[_edges[i].Source]++;
                _degrees[_edges[i].Target]++;
            }

            // The order matters: every force accumulates into _forces before integration, and
            // ComputeFlatten edits positions directly, so it must run before IntegratePositions.
            ComputeRepulsion();
            ComputeAttraction();
            ComputeGravity();
            ComputeFlatten();

            IntegratePositions();
            Cool();
        }

        /// <summary>
        /// Degree-weighted repulsion between ALL node pairs with distance cutoff for performance.
        /// Hub nodes get stronger repulsion (D3 forceMany strength ~ -30*degree).
        /// The occupied facility gets extra repulsion so the avatar has breathing room.
        /// </summary>
        private void ComputeRepulsion()
        {
            // With the defaults the cutoff is 250 × 6 = 1500 units, compared as 2,250,000 to avoid
            // a square root per pair.
            float cutoffDist = IdealEdgeLength * RepulsionCutoffMultiplier;
            float cutoffDistSq = cutoffDist * cutoffDist;

            for (int i = 0; i < _nodeCount; i++)
            {
                for (int j = i + 1; j < _nodeCount; j++)
                {
                    Vector3 delta = _positions[j] - _positions[i];
                    float distSq = delta.sqrMagnitude;

                    // Distance cutoff: skip pairs that are far apart.
                    if (distSq > cutoffDistSq)
                    {
                        continue;
                    }

                    // Coincident or near-coincident nodes get a random direction so they can
                    // separate; distSq is floored at 0.01 so the division stays finite.
                    if (distSq < 0.01f)
                    {
                        delta = new Vector3(
                            UnityEngine.Random.Range(-1f, 1f),
                            UnityEngine.Random.Range(-1f, 1f),
                            UnityEngine.Random.Range(-1f, 1f));
                        distSq = delta.sqrMagnitude;
                        if (distSq < 0.01f)
                        {
                            distSq = 0.01f;
                        }
                    }

                    // D3's forceMany uses degree-weighted strength: nodes with more connections
                    // repel each other more, giving hubs breathing room.
                    int degSum = (1 + _degrees[i]) * (1 + _degrees[j]);

                    // Pinned nodes (root servers) act as permanent anchors with extra repulsion
                    if (_pinnedIndices.Contains(i) || _pinnedIndices.Contains(j))
                    {
                        // Raises to at least 20 but never lowers a larger product from high-degree
                        // nodes.
                        degSum = Mathf.Max(degSum, 20);
                    }

                    bool nearOccupied = _occupiedIndex == i || _occupiedIndex == j;

                    float forceMagnitude;
                    if (nearOccupied)
                    {
                        // Alpha-independent repulsion so the occupied node's breathing room persists
                        // after the simulation cools.
                        forceMagnitude = RepulsionStrength * OccupancyRepulsionMultiplier * degSum / distSq;
                    }
                    else
                    {
                        // RepulsionStrength is negative, so a negative magnitude along delta (i→j)
                        // pushes i away from j. The opposite sign on j keeps the pair's forces
                        // equal and opposite.
                        forceMagnitude = RepulsionStrength * Alpha * degSum / distSq;
                    }

                    Vector3 direction = delta.normalized;
                    Vector3 repulsion = direction * forceMagnitude;

                    // Keep the non-occupied node at roughly the same Y as the occupied one
                    // so the XZ push doesn't strand it at a 3D angle near-perpendicular
                    // to the camera, which compresses visual spacing.
                    if (nearOccupied && Mathf.Abs(delta.y) < IdealEdgeLength * 0.1f)
                    {
                        // Parity of the other node's index splits neighbours, sending even ones
                        // one way on Y and odd ones the other. Swap-with-last removal can change a
                        // node's parity and flip its side.
                        float yEvenSign = ((_occupiedIndex == i ? j : i) & 1) == 0 ? 1f : -1f;
                        // The Y component is 20% of the pair's force magnitude.
                        float yEvenMagnitude = Mathf.Abs(forceMagnitude) * 0.2f;
                        float yEvenForce = yEvenSign * yEvenMagnitude;

                        // Push away from the occupied node along Y too
                        if (_occupiedIndex == i)
                        {
                            repulsion.y += yEvenForce;
                        }
                        else
                        {
                            repulsion.y -= yEvenForce;
                        }
                    }

                    _forces[i] += repulsion;
                    _forces[j] -= repulsion;
                }
            }
        }

        /// <summary>Spring attraction between connected nodes via Hook's Law.</summary>
        private void ComputeAttraction()
        {
            for (int e = 0; e < _edges.Count; e++)
            {
                LayoutEdge edge = _edges[e];
                Vector3 delta = _positions[edge.Target] - _positions[edge.Source];
                float dist = delta.magnitude;

                // Coincident endpoints get no spring force this tick; repulsion separates them
                // instead.
                if (dist < 0.01f)
                {
                    continue; // Avoid division by near-zero
                }

                // Hook's law: attraction proportional to distance beyond ideal, scaled by logarithmic edge weight
                float displacement = dist - IdealEdgeLength;
                // Weight 0 gives factor 1, and weight 1 gives 1 + ln 2 ≈ 1.69, so heavy weights
                // grow the force only slowly.
                float weightFactor = 1f + Mathf.Log(1f + edge.Weight);
                float springForce = AttractionStrength * displacement * weightFactor * Alpha;

                Vector3 direction = delta.normalized;
                Vector3 attraction = direction * springForce;

                _forces[edge.Source] += attraction;
                _forces[edge.Target] -= attraction;
            }
        }

        /// <summary>Centering force pulls all nodes toward the gravity center, preventing drift.</summary>
        private void ComputeGravity()
        {
            Vector3 centre;
            bool hasFixedAnchor = GravityCenter != null;

            // Without an anchor the centroid moves with the nodes, so centering only stops overall
            // drift and never pulls toward a fixed place.
            if (hasFixedAnchor)
            {
                centre = GravityCenter.position;
            }
            else
            {
                // Fallback: use centroid so bare layout usage still works
                centre = Vector3.zero;
                for (int i = 0; i < _nodeCount; i++)
                {
                    centre += _positions[i];
                }

                if (_nodeCount > 0)
                {
                    centre /= _nodeCount;
                }
            }

            // Only apply the Y floor when a fixed anchor exists AND nothing is occupying a node.
            // When the avatar is on a cluster, Y must be free to damp small drifts out — the
            // floor + occupancy repulsion would otherwise fight across the 15× multiplier.
            bool applyFloor = hasFixedAnchor && _occupiedIndex < 0;

            for (int i = 0; i < _nodeCount; i++)
            {
                Vector3 toCenter = centre - _positions[i];
                // This pull scales with alpha and fades as the graph cools; the floor below does
                // not.
                _forces[i] += toCenter * (CenteringStrength * Alpha);

                // Alpha-independent Y-pull toward GravityCenter.
                if (applyFloor)
                {
                    _forces[i].y += (centre.y - _positions[i].y) * GravityFloorStrength;
                }
            }
        }

        /// <summary>
        /// Flatten: collapse graph toward XZ plane by damping Y toward the gravity center's Y.
        /// Driven by _currentFlattenStrength which animates toward the target.
        /// </summary>
        private void ComputeFlatten()
        {
            // Skipped once the transition has brought the strength to near zero after leaving
            // flatten mode.
            if (_currentFlattenStrength <= 0.001f)
            {
                return;
            }

            float centreY;
            if (GravityCenter != null)
            {
                centreY = GravityCenter.position.y;
            }
            else
            {
                centreY = 0f;
                for (int i = 0; i < _nodeCount; i++)
                {
                    centreY += _positions[i].y;
                }

                if (_nodeCount > 0)
                {
                    centreY /= _nodeCount;
                }
            }

            for (int i = 0; i < _nodeCount; i++)
            {
                float yDelta = _positions[i].y - centreY;
                // This moves positions directly rather than adding force. It uses the frame's
                // deltaTime on every iteration, so more iterations per frame flatten faster. With
                // strength 15 at 60 fps, 25% of each Y offset is removed per iteration.
                _positions[i].y -= yDelta * _currentFlattenStrength * Time.deltaTime;
                // The same factor damps Y velocity, so integration does not carry nodes back off
                // the plane. A strength × deltaTime above 1 would reverse the sign.
                _velocities[i].y *= 1f - _currentFlattenStrength * Time.deltaTime;
            }
        }

        /// <summary>Apply accumulated forces, damp velocity, and update positions.</summary>
        private void IntegratePositions()
        {
            for (int i = 0; i < _nodeCount; i++)
            {
                // Pinned nodes stay fixed — skip all force integration
                if (_pinnedIndices.Contains(i))
                {
                    _velocities[i] = Vector3.zero;
                    continue;
                }

                // Clamp force magnitude before integration to prevent velocity explosion
                Vector3 force = _forces[i];
                float forceMag = force.magnitude;
                // MaxForce caps the step before friction, and MaxVelocity caps it after. With
                // defaults a node moves at most 50 units per tick.
                if (forceMag > MaxForce)
                {
                    force *= MaxForce / forceMag;
                }

                _velocities[i] += force;

                // Velocity decay: D3 velocityDecay=0.4 loses 40% per tick (aggressive friction)
                _velocities[i] *= 1f - VelocityDecay;

                // Clamp velocity
                float speed = _velocities[i].magnitude;
                if (speed > MaxVelocity)
                {
                    _velocities[i] = _velocities[i] * (MaxVelocity / speed);
                }

                _positions[i] += _velocities[i];

                // Keep nodes inside the cage. Prefer the explicit bounds-limits AABB (cage marker
                // positions); fall back to a GravityCenter-relative Y band when it isn't set.
                if (_boundsCached)
                {
                    ClampAxis(ref _positions[i].x, ref _velocities[i].x, _boundsMin.x, _boundsMax.x);
                    ClampAxis(ref _positions[i].y, ref _velocities[i].y, _boundsMin.y, _boundsMax.y);
                    ClampAxis(ref _positions[i].z, ref _velocities[i].z, _boundsMin.z, _boundsMax.z);
                }
                else if (GravityCenter != null)
                {
                    // A non-positive half-height derives the band from edge length: 250 × 1.5
                    // gives ±375 around GravityCenter.
                    float halfBand = BoundingBoxYHalfHeight > 0f ? BoundingBoxYHalfHeight : IdealEdgeLength * 1.5f;
                    float centreY = GravityCenter.position.y;
                    ClampAxis(ref _positions[i].y, ref _velocities[i].y, centreY - halfBand, centreY + halfBand);
                }
            }
        }

        /// <summary>
        /// Only velocity heading further out of range is zeroed, so a node resting on a wall can
        /// still move back inward.
        /// </summary>
        private static void ClampAxis(ref float pos, ref float vel, float min, float max)
        {
            if (pos > max)
            {
                pos = max;
                if (vel > 0f) vel = 0f;
            }
            else if (pos < min)
            {
                pos = min;
                if (vel < 0f) vel = 0f;
            }
        }

        /// <summary>Cool down alpha toward target.</summary>
        private void Cool()
        {
            // Exponential approach: with AlphaTarget 0 and decay 0.02, alpha is 0.98ⁿ and reaches
            // 0.001 after about 342 ticks.
            Alpha += (AlphaTarget - Alpha) * AlphaDecay;

            // Alpha is held at AlphaMin, never below it. Update's strict Alpha > AlphaMin test
            // then stops iterations unless a node is occupied or something reheats.
            if (Alpha < AlphaMin)
            {
                Alpha = AlphaMin;
            }
        }

        /// <summary>Animate _currentFlattenStrength toward target and reheat graph on state change.</summary>
        private void UpdateFlattenTransition()
        {
            float targetStrength = Flatten ? FlattenStrength : 0f;

            // Reacts only to an actual change, so a Flatten value held steady does not reheat
            // every frame.
            if (Flatten != _lastFlattenState)
            {
                _lastFlattenState = Flatten;

                if (Flatten)
                {
                    // Going 3D → 2D
                    Reheat(1f);
                }
                else
                {
                    // Going 2D → 3D: reheat and scatter Y with noise
                    Reheat(1f);
                    // Without this noise every node would leave the plane at the same Y, and
                    // repulsion, whose Y component would be zero, could not spread them
                    // vertically. With the default 250 this gives ±100 units.
                    float scatter = IdealEdgeLength * 0.4f;
                    for (int i = 0; i < _nodeCount; i++)
                    {
                        _positions[i].y += UnityEngine.Random.Range(-scatter, scatter);
                    }
                }
            }

            // MoveTowards is cleaner than Lerp for a known-duration transition
            float transitionSpeed = FlattenStrength / Mathf.Max(FlattenTransitionSeconds, 0.01f) * Time.deltaTime;
            _currentFlattenStrength = Mathf.MoveTowards(_currentFlattenStrength, targetStrength, transitionSpeed);
        }

        /// <summary>Visual-only: writes computed positions to node transforms.</summary>
        private void ApplyPositionsToTransforms()
        {
            for (int i = 0; i < _nodeCount; i++)
            {
                GameObject go = _indexToNode[i];
                // Uses Unity's null check, so destroyed objects that were never removed are
                // skipped but keep their slot in the simulation.
                if (go == null)
                {
                    continue;
                }

                // Pinned nodes are moved externally, not by the simulation
                if (_pinnedIndices.Contains(i))
                {
                    // Pinned and occupied nodes are read back from their transforms, so external
                    // movement feeds the next tick's forces.
                    _positions[i] = go.transform.position;
                    _velocities[i] = Vector3.zero;
                    continue;
                }

                // The occupied facility is driven externally. Let the sim do its full computation,
                // but absorb the transform position back into _positions so the avatar and layout
                // never disagree spatially.
                if (i == _occupiedIndex)
                {
                    _positions[i] = go.transform.position;
                    _velocities[i] = Vector3.zero;
                    continue;
                }

                go.transform.position = _positions[i];
            }
        }

        /// <summary>Grow arrays by doubling capacity to accommodate more nodes.</summary>
        private void EnsureCapacity(int required)
        {
            if (required <= _capacity)
            {
                return;
            }

            // Doubling keeps growth amortised: the first growth goes from 128 to 256.
            int newCapacity = Mathf.Max(required, _capacity * 2);

            Vector3[] newPositions = new Vector3[newCapacity];
            Vector3[] newVelocities = new Vector3[newCapacity];
            Vector3[] newForces = new Vector3[newCapacity];
            GameObject[] newIndexToNode = new GameObject[newCapacity];
            int[] newDegrees = new int[newCapacity];

            // Only live entries are copied; slots past _nodeCount hold no state worth keeping.
            Array.Copy(_positions, newPositions, _nodeCount);
            Array.Copy(_velocities, newVelocities, _nodeCount);
            Array.Copy(_forces, newForces, _nodeCount);
            Array.Copy(_indexToNode, newIndexToNode, _nodeCount);
            Array.Copy(_degrees, newDegrees, _nodeCount);

            _positions = newPositions;
            _velocities = newVelocities;
            _forces = newForces;
            _indexToNode = newIndexToNode;
            _degrees = newDegrees;
            _capacity = newCapacity;
        }

#region Diagnostics

        public InputActionReference DiagnosticsToggleAction;
        private bool _showDiagnostics;

        /// <summary>
        /// Subscribed in Start and removed in OnDisable.
        /// </summary>
        private void OnDiagnosticsToggle(InputAction.CallbackContext ctx)
        {
            _showDiagnostics = !_showDiagnostics;
        }

        private void OnGUI()
        {
            // OnGUI runs every GUI event, so the style and string are only built while the overlay
            // is shown.
            if (!_showDiagnostics)
            {
                return;
            }

            GUIStyle style = new(GUI.skin.box)
            {
                fontSize = 14,
                alignment = TextAnchor.UpperLeft,
                richText = true
            };
            style.normal.textColor = Color.white;

            string msg = "<b>Graph Layout Engine</b>\n" +
                         $"Nodes: {_nodeCount}  Edges: {_edges?.Count ?? 0}  Pinned: {_pinnedIndices.Count}\n" +
                         $"Alpha: {Alpha:F4}  Flatten: {Flatten}  AutoFlatten: {AutoFlatten}\n" +
                         $"Occupied: {_occupiedIndex}  FlattenStrength: {_currentFlattenStrength:F1}\n" +
                         $"Iterations/frame: {(Alpha > AlphaMin || _occupiedIndex >= 0 ? MaxIterationsPerFrame : 0)}";

            int lines = msg.Split('\n').Length;
            // Five text lines give 30 + 5 × 22 = 140 pixels.
            int height = 30 + lines * 22;
            GUI.Box(new Rect(80, 440, 520, height), msg, style);
        }

#endregion
    }
}
