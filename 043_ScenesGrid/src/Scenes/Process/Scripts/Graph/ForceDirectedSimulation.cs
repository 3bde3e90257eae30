using System;
using System.Collections.Generic;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Force-directed layout simulation for Grid scene service topology.
    ///     Repulsion (Coulomb, degree-weighted), attraction (spring with log-scaled weight),
    ///     center gravity, flatten force, integration with velocity decay, alpha cooling.
    ///     Incremental — Reheat() after add/remove, pinned/occupied nodes hold position.
    ///     Plain C# — no MonoBehaviour dependency, fully testable in EditMode.
    /// </summary>
    /// <example>
    ///     Add nodes and edges, then call RunIteration() per frame:
    ///     <code>
    ///         var sim = new ForceDirectedSimulation();
    ///         sim.AddNode(1, Vector3.up * 500);
    ///         sim.AddNode(2, Vector3.up * 500);
    ///         sim.AddEdge(1, 2, weight: 5.0f);
    ///
    ///         while (sim.Alpha > sim.AlphaMin)
    ///             sim.RunIteration();
    ///
    ///         Vector3 posA = sim.GetPosition(1);
    ///         Vector3 posB = sim.GetPosition(2);
    ///     </code>
    /// </example>
    public class ForceDirectedSimulation
    {
        // --- Alpha cooling ---

        /// <summary>Current temperature. Starts at 1, decays toward AlphaTarget and is clamped at AlphaMin.</summary>
        public float Alpha = 1.0f;

        /// <summary>Alpha cools toward this value. 0 = fully settle (default), higher = keep dynamic.</summary>
        public float AlphaTarget;

        /// <summary>Minimum alpha — simulation considered settled at this value.</summary>
        public float AlphaMin = 0.001f;

        /// <summary>Cooling rate per step. Lower = more thorough settling.</summary>
        public float AlphaDecay = 0.02f;

        /// <summary>Velocity damping per step. Higher = faster deceleration.</summary>
        public float VelocityDecay = 0.4f;

        /// <summary>Hard velocity cap per node per step. Prevents explosion before settle.</summary>
        public float MaxVelocity = 50f;

        // --- Force parameters (based on D3 forceManyBody) ---

        /// <summary>Repulsion strength. Negative = repulsive. Stronger than D3 because edge weights amplify attraction, so repulsion must be large enough to keep clusters separated.</summary>
        public float RepulsionStrength = -250f;

        /// <summary>Attraction spring constant. Small because weighted edges with log scaling amplify this significantly.</summary>
        public float AttractionStrength = 0.001f;

        /// <summary>Target distance between connected nodes in Unity units (1 unit = 1m).</summary>
        public float IdealEdgeLength = 250f;

        /// <summary>Pulls all nodes toward centroid to prevent drift.</summary>
        public float CenteringStrength = 0.01f;

        /// <summary>Maximum force magnitude per node per step — caps explosion.</summary>
        public float MaxForce = 300f;

        /// <summary>
        ///     Repulsion only applies within IdealEdgeLength times this multiplier.
        ///     Beyond that distance, repulsion is zero.
        /// </summary>
        public float RepulsionCutoffMultiplier = 6f;

        /// <summary>
        ///     Automatically manage flatten based on occupancy.
        ///     When true, flatten activates when no node is occupied and turns off when one is.
        ///     When false, flatten is set externally via Flatten/CurrentFlattenStrength.
        /// </summary>
        public bool AutoFlatten = true;

        /// <summary>Maximum flatten strength. 0 = disabled, higher = flatter.</summary>
        public float FlattenStrength = 15.0f;

        /// <summary>
        ///     Repulsion multiplier applied to any repulsion pair that involves the occupied node.
        ///     5x pushes nodes firmly away from occupied nodes.
        /// </summary>
        public float OccupancyRepulsionMultiplier = 5.0f;

        /// <summary>
        ///     Node ID currently occupied by the user. Repulsion involving this node
        ///     is amplified by OccupancyRepulsionMultiplier. -1 means no node occupied.
        /// </summary>
        public int OccupiedNodeId = -1;

        /// <summary>Reheat triggered on node add — enough to nudge layout without destabilising drawn nodes.</summary>
        public float ReheatOnNodeAdd = 0.3f;

        /// <summary>Reheat triggered on edge add — small, to prevent jiggle.</summary>
        public float ReheatOnEdgeAdd = 0.05f;

        /// <summary>
        /// Maps external node ids to dense array slots. RemoveNode's swap-with-last keeps slots
        /// 0.._nodeCount-1 packed, so an id's slot can change whenever another node is removed.
        /// </summary>
        private readonly Dictionary<int, int> _idToIndex = new();
        /// <summary>
        /// Occupied and pinned state is keyed by slot, not by id, so RemoveNode must move the state
        /// along with a swapped node.
        /// </summary>
        private readonly HashSet<int> _occupiedIndices = new();

        private readonly HashSet<int> _pinnedIndices = new();

        // --- Flatten parameters (modulated by occupancy) ---

        /// <summary>Whether flatten is wanted. Set by UpdateAutoFlatten when AutoFlatten is true.</summary>
        public bool Flatten;

        /// <summary>Current flatten strength, ramped gradually by the scene.</summary>
        public float CurrentFlattenStrength;

        /// <summary>Center of gravity override. Pass (0, yLevel, 0) to create a sheet at height yLevel. Null = compute from node centroid.</summary>
        public Vector3? GravityCenter;

        /// <summary>Jitter source for coincident-node repulsion. Override for deterministic tests.</summary>
        public Func<float, float, float> JitterSource = (min, max) => UnityEngine.Random.Range(min, max);

        // --- Node storage ---
        // Parallel arrays for cache-friendly access. Matches D3's typed-array SoA layout.

        private Vector3[] _positions;
        private Vector3[] _velocities;
        private Vector3[] _forces;
        private int _nodeCount;
        private int[] _indexToId;

        // --- Edge storage ---
        internal readonly List<LayoutEdge> Edges = new();

        /// <summary>
        /// All five parallel arrays share this length; EnsureCapacity grows them together so any
        /// slot below _nodeCount is valid in each.
        /// </summary>
        private int _capacity;
        private int[] _degrees;
        private const int InitialCapacity = 128;

        /// <summary>Create an empty simulation with default parameters.</summary>
        public ForceDirectedSimulation()
        {
            _capacity = InitialCapacity;
            _positions = new Vector3[_capacity];
            _velocities = new Vector3[_capacity];
            _forces = new Vector3[_capacity];
            _degrees = new int[_capacity];
            _indexToId = new int[_capacity];
        }

        /// <summary>Number of nodes currently in the simulation.</summary>
        public int NodeCount => _nodeCount;

        /// <summary>Number of edges currently in the simulation.</summary>
        public int EdgeCount => Edges.Count;

        /// <summary>Add a node at the given position. No-op if the id already exists.</summary>
        public void AddNode(int id, Vector3 position)
        {
            // A duplicate id is ignored rather than moved, so re-adding never changes the stored
            // position and does not reheat.
            if (_idToIndex.ContainsKey(id))
                return; // Already exists

            // Growth doubles, so from 128 the arrays go to 256, 512 and so on; adds cost amortised
            // O(1).
            EnsureCapacity(_nodeCount + 1);

            var index = _nodeCount;
            _idToIndex[id] = index;
            _indexToId[index] = id;
            _positions[index] = position;
            // A reused slot may still hold a velocity from a node removed earlier, so it is reset
            // here.
            _velocities[index] = Vector3.zero;
            _nodeCount++;

            // Restart alpha (not velocities) — bond forces pull new nodes into place,
            // then the layout settles. Same pattern as RemoveNode and AddEdge.
            Reheat(ReheatOnNodeAdd);
        }

        /// <summary>Remove a node and all its edges.</summary>
        public void RemoveNode(int id)
        {
            if (!_idToIndex.TryGetValue(id, out var index))
                return;

            // Edges hold slot indices, so they are dropped before the swap below reuses this slot
            // for the last node.
            var lastIndex = _nodeCount - 1;

            // Remove all edges referencing this node
            Edges.RemoveAll(e => e.Source == index || e.Target == index);

            // Remove pinned/occupied state for the removed node.
            _pinnedIndices.Remove(index);
            _occupiedIndices.Remove(index);

            // Swap with last element (O(1) removal)
            if (index != lastIndex)
            {
                // Moves the last node into the freed slot. With 5 nodes, removing slot 1 moves
                // slot 4 into slot 1 and remaps its edges from 4 to 1.
                var lastId = _indexToId[lastIndex];
                _positions[index] = _positions[lastIndex];
                _velocities[index] = _velocities[lastIndex];
                _indexToId[index] = lastId;
                _idToIndex[lastId] = index;

                // Preserve pinned/occupied state for the swapped node.
                if (_pinnedIndices.Remove(lastIndex)) _pinnedIndices.Add(index);
                if (_occupiedIndices.Remove(lastIndex)) _occupiedIndices.Add(index);

                // Remap edges pointing to last index
                for (var e = 0; e < Edges.Count; e++)
                {
                    // LayoutEdge is a struct, so the modified copy has to be written back into the
                    // list.
                    var edge = Edges[e];
                    if (edge.Source == lastIndex)
                        edge.Source = index;
                    if (edge.Target == lastIndex)
                        edge.Target = index;
                    Edges[e] = edge;
                }
            }

            _idToIndex.Remove(id);
            // Forces and degrees need no move because RunIteration clears them for every live slot
            // before use.
            _indexToId[lastIndex] = 0;
            _nodeCount--;
            // Restart alpha (not velocities) — physics must propagate to surviving nodes
            Reheat(ReheatOnNodeAdd * 0.7f);
        }

        /// <summary>Add an edge between two nodes. No-op if either is missing; an existing edge gets the new weight.</summary>
        public void AddEdge(int sourceId, int targetId, float weight = 1.0f)
        {
            // Edges are undirected: (a,b) and (b,a) are the same edge in both the duplicate check
            // and in removal.
            if (!_idToIndex.TryGetValue(sourceId, out var srcIdx) || !_idToIndex.TryGetValue(targetId, out var tgtIdx))
                return;

            // Check for duplicate edge — update weight instead
            for (var i = 0; i < Edges.Count; i++)
                if (Edges[i].Source == srcIdx && Edges[i].Target == tgtIdx ||
                    Edges[i].Source == tgtIdx && Edges[i].Target == srcIdx)
                {
                    // A duplicate only changes the weight and does not reheat, so repeated weight
                    // updates do not restart motion.
                    var existing = Edges[i];
                    existing.Weight = weight;
                    Edges[i] = existing;
                    return;
                }

            Edges.Add(new LayoutEdge
            {
                Source = srcIdx,
                Target = tgtIdx,
                Weight = weight
            });

            // Restart alpha (not velocities) so forces pull the target node into position,
            // then the layout settles. Clearing velocities would reset all nodes visibly.
            Reheat(ReheatOnEdgeAdd);
        }

        /// <summary>Remove an edge between two nodes. No-op if either node or the edge is missing.</summary>
        public void RemoveEdge(int sourceId, int targetId)
        {
            if (!_idToIndex.TryGetValue(sourceId, out var srcIdx) || !_idToIndex.TryGetValue(targetId, out var tgtIdx))
                return;

            // Removing an edge does not reheat, unlike adding one, so the layout only reacts if
            // alpha is still warm.
            Edges.RemoveAll(e =>
                e.Source == srcIdx && e.Target == tgtIdx ||
                e.Source == tgtIdx && e.Target == srcIdx);
        }

        /// <summary>Update the weight of an existing edge. No-op if either node or the edge is missing.</summary>
        public void UpdateEdgeWeight(int sourceId, int targetId, float weight)
        {
            if (!_idToIndex.TryGetValue(sourceId, out var srcIdx) || !_idToIndex.TryGetValue(targetId, out var tgtIdx))
                return;

            for (var i = 0; i < Edges.Count; i++)
                if (Edges[i].Source == srcIdx && Edges[i].Target == tgtIdx ||
                    Edges[i].Source == tgtIdx && Edges[i].Target == srcIdx)
                {
                    var edge = Edges[i];
                    edge.Weight = weight;
                    Edges[i] = edge;
                    return;
                }
        }

        /// <summary>Reheat the simulation — call after adding/removing nodes/edges.</summary>
        public void Reheat(float targetAlpha)
        {
            // Reheat only raises alpha, never lowers it, so a small edge reheat cannot cool a
            // layout that a node add just warmed.
            Alpha = Mathf.Max(Alpha, targetAlpha);
        }

        /// <summary>Pin a node — prevents layout forces from moving it.</summary>
        public void PinNode(int id)
        {
            if (_idToIndex.TryGetValue(id, out var idx))
                _pinnedIndices.Add(idx);
        }

        /// <summary>Unpin a node — allows layout forces to move it again.</summary>
        public void UnpinNode(int id)
        {
            if (_idToIndex.TryGetValue(id, out var idx))
                _pinnedIndices.Remove(idx);
        }

        /// <summary>Mark a node as occupied — holds position while user is inside.</summary>
        public void SetOccupied(int id, bool occupied)
        {
            // Unknown ids are ignored. Occupancy here only freezes integration; the repulsion
            // boost uses OccupiedNodeId instead.
            if (!_idToIndex.TryGetValue(id, out var idx))
                return;

            if (occupied)
                _occupiedIndices.Add(idx);
            else
                _occupiedIndices.Remove(idx);
        }

        /// <summary>
        ///     Update occupancy-based state. Call once per frame (or after SetOccupied).
        ///     When AutoFlatten is enabled, flatten is on when no node is occupied
        ///     and off when any node is occupied.
        /// </summary>
        public void UpdateAutoFlatten(bool anyNodeOccupied)
        {
            if (!AutoFlatten)
                return;

            Flatten = !anyNodeOccupied;
        }

        /// <summary>Get the current position of a node.</summary>
        public Vector3 GetPosition(int id)
        {
            if (!_idToIndex.TryGetValue(id, out var idx))
                throw new ArgumentException($"Node {id} not found");
            return _positions[idx];
        }

        /// <summary>Get the current velocity of a node.</summary>
        public Vector3 GetVelocity(int id)
        {
            if (!_idToIndex.TryGetValue(id, out var idx))
                throw new ArgumentException($"Node {id} not found");
            return _velocities[idx];
        }

        /// <summary>Check if a node exists in the simulation.</summary>
        public bool HasNode(int id)
        {
            return _idToIndex.ContainsKey(id);
        }

        /// <summary>
        ///     Run one simulation iteration: compute repulsion, attraction, gravity, flatten, then integrate and cool.
        ///     Populates _forces[], reads/writes _positions[] and _velocities[].
        /// </summary>
        public void RunIteration()
        {
            // An empty graph returns before Cool, so alpha stays where it was until nodes exist.
            if (_nodeCount == 0)
                return;

            // Clear accumulated forces and degrees
            for (var i = 0; i < _nodeCount; i++)
            {
                // Degrees are recounted every iteration from the current edge list, so edge
                // changes never leave stale counts.
                _forces[i] = Vector3.zero;
                _degrees[i] = 0;
            }

            // O(E) — single pass to count degrees before repulsion needs them
            for (var e = 0; e < Edges.Count; e++)
            {
                _degrees[Edges[e].Source]++;
                _degrees[Edges[e].Target]++;
            }

            // All force passes only add into _forces and integration runs last, so the force order
            // does not matter. The exception is ComputeFlatten, which edits positions and
            // velocities directly before integration.
            ComputeRepulsion();
            ComputeAttraction();
            ComputeGravity();
            ComputeFlatten();

            // Integrate with velocity decay and alpha scaling
            IntegratePositions();

            // Cool
            Cool();
        }

        // --- Private force computation ---

        internal void ComputeRepulsion()
        {
            // O(n²) pairwise repulsion, limited by a distance cutoff.
            var cutoff = IdealEdgeLength * RepulsionCutoffMultiplier;
            // With the defaults, the cutoff is 250 × 6 = 1500 units, or 2,250,000 squared;
            // comparing squares avoids a square root for each pair.
            var cutoffSqr = cutoff * cutoff;

            for (var i = 0; i < _nodeCount; i++)
                for (var j = i + 1; j < _nodeCount; j++)
                {
                    var delta = _positions[j] - _positions[i];
                    var distSqr = delta.sqrMagnitude;

                    // Skip if beyond repulsion cutoff
                    if (distSqr > cutoffSqr)
                        continue;

                    // Handle coincident nodes — random jitter to prevent zero-vector NaN
                    if (distSqr < 0.01f)
                    {
                        // Pairs closer than 0.1 units get a random direction so that normalising
                        // never divides by zero. The result depends on JitterSource unless tests
                        // replace it.
                        delta = new Vector3(
                            JitterSource(-1f, 1f),
                            JitterSource(-1f, 1f),
                            JitterSource(-1f, 1f));
                        distSqr = delta.sqrMagnitude;
                        // With distance clamped to 0.1, the worst-case pair force is 250 × alpha ×
                        // deg / 0.01, which MaxForce later caps.
                        if (distSqr < 0.01f)
                            distSqr = 0.01f; // Still coincident after jitter — force minimum
                    }

                    // Weight = (degree_i + 1) * (degree_j + 1) — hubs with many edges repel
                    // each other more, keeping them in separate clusters instead of
                    // being hidden behind each other.
                    var deg = _degrees[i] + 1;
                    // Example: degrees 3 and 1 give 4 × 2 = 8 times the base repulsion; isolated
                    // nodes get 1.
                    deg *= _degrees[j] + 1;
                    // Force falls off with 1/distance², not 1/distance. Example: at alpha 1,
                    // distance 100 and deg 1, it is -250/10000 = -0.025 along delta, which pushes
                    // i away from j.
                    var repulsion = RepulsionStrength * Alpha * deg / distSqr;

                    // Occupancy repulsion amplification
                    if (OccupiedNodeId >= 0 && _idToIndex.TryGetValue(OccupiedNodeId, out var occIdx))
                        if (occIdx == i || occIdx == j)
                            repulsion *= OccupancyRepulsionMultiplier;

                    // Equal and opposite forces on i and j keep the pair's net momentum at zero.
                    var force = delta.normalized * repulsion;
                    _forces[i] += force;
                    _forces[j] -= force;
                }
        }

        internal void ComputeAttraction()
        {
            for (var e = 0; e < Edges.Count; e++)
            {
                var src = Edges[e].Source;
                var tgt = Edges[e].Target;

                var delta = _positions[tgt] - _positions[src];
                var dist = delta.magnitude;

                // Coincident endpoints are skipped because the direction is undefined; repulsion's
                // jitter separates them first.
                if (dist < 0.01f)
                    continue;

                // Spring: displacement from ideal length, scaled by log edge weight and strength
                // Small AttractionStrength because log-scaled edge weight already amplifies
                var displacement = dist - IdealEdgeLength;
                // Log scaling damps heavy weights. Weight 0 gives a factor of 1 and weight e−1
                // gives 2; a weight at or below -1 gives log of a non-positive number.
                var weightFactor = 1f + Mathf.Log(1f + Edges[e].Weight);
                var force = AttractionStrength * displacement * weightFactor * Alpha;

                var forceDir = delta.normalized * force;
                _forces[src] += forceDir;
                _forces[tgt] -= forceDir;
            }
        }

        internal void ComputeGravity()
        {
            Vector3 center;
            // A fixed centre such as (0, y, 0) pins the sheet height; otherwise the centroid moves
            // with the nodes and only stops spreading.
            if (GravityCenter.HasValue)
            {
                center = GravityCenter.Value;
            }
            else
            {
                // Compute centroid
                center = Vector3.zero;
                for (var i = 0; i < _nodeCount; i++)
                    center += _positions[i];
                if (_nodeCount > 0)
                    center /= _nodeCount;
            }

            // Pull all nodes toward center
            for (var i = 0; i < _nodeCount; i++)
            {
                var toCenter = center - _positions[i];
                // Linear spring to the centre. Example: 1000 units off at alpha 1 gives a pull of
                // 10.
                _forces[i] += toCenter * (CenteringStrength * Alpha);
            }
        }

        internal void ComputeFlatten()
        {
            // Values at or below 0.001 count as off. The strength is read as-is; Flatten and
            // FlattenStrength are not used in this class.
            if (CurrentFlattenStrength <= 0.001f)
                return;

            // Compute the horizontal plane height (average Y of all nodes)
            var avgY = 0f;
            for (var i = 0; i < _nodeCount; i++)
                avgY += _positions[i].y;
            if (_nodeCount > 0)
                avgY /= _nodeCount;

            // Strongly damp vertical deviations — nodes settle into a flat sheet.
            for (var i = 0; i < _nodeCount; i++)
            {
                // Edits positions directly rather than adding force, so pinned and occupied nodes
                // are flattened too. Example: strength 15 moves a node 0.24 of its height offset
                // each iteration.
                var dy = _positions[i].y - avgY;
                _positions[i].y -= dy * CurrentFlattenStrength * 0.016f; // Strong per-frame pull toward flat
                // A strength above about 62.5 makes this factor negative and flips the vertical
                // velocity.
                _velocities[i].y *= 1f - CurrentFlattenStrength * 0.016f; // Kill vertical oscillation
            }
        }

        internal void IntegratePositions()
        {
            for (var i = 0; i < _nodeCount; i++)
            {
                // Pinned or occupied nodes hold position but can be repositioned externally
                if (_pinnedIndices.Contains(i) || _occupiedIndices.Contains(i))
                {
                    // Velocity is zeroed so that unpinning does not release momentum built up
                    // while the node was held.
                    _velocities[i] = Vector3.zero;
                    continue;
                }

                // Cap total force — prevents any single node from flying to infinity
                var force = _forces[i];
                var forceMag = force.magnitude;
                if (forceMag > MaxForce) force *= MaxForce / forceMag;

                // Force is added straight to velocity with an implicit step of 1 and no mass, so
                // tuning assumes one call per iteration.
                _velocities[i] += force;
                // With VelocityDecay 0.4, only 60% of velocity carries over, so a constant force F
                // settles near a velocity of 1.5F before the cap.
                _velocities[i] *= 1f - VelocityDecay;

                // Hard velocity cap — prevents explosion before alpha cools enough to settle
                var velMag = _velocities[i].magnitude;
                if (velMag > MaxVelocity) _velocities[i] = _velocities[i] * (MaxVelocity / velMag);

                _positions[i] += _velocities[i];
            }
        }

        internal void Cool()
        {
            // Exponential approach to AlphaTarget. With decay 0.02 and target 0, alpha falls from
            // 1 to the 0.001 floor in about 342 iterations.
            Alpha += (AlphaTarget - Alpha) * AlphaDecay;
            // Alpha is floored at AlphaMin and never reaches 0, so `Alpha > AlphaMin` loops end;
            // forces keep a tiny nonzero scale.
            if (Alpha < AlphaMin) Alpha = AlphaMin;
        }

        /// <summary>
        ///     Apply a random offset to each node's Y position.
        ///     Used after unflatten to kick nodes off the horizontal plane.
        ///     Call once on toggle-on transition, not per frame.
        /// </summary>
        public void ApplyUnflattenJitter(float magnitude = 10f)
        {
            for (var i = 0; i < _nodeCount; i++)
                _positions[i].y += JitterSource(-magnitude, magnitude);
        }

        private void EnsureCapacity(int required)
        {
            if (required <= _capacity) return;
            // Sized for at least double, so repeated single adds reallocate only log(n) times.
            var newCap = Mathf.Max(required, _capacity * 2);
            var np = new Vector3[newCap];
            var nv = new Vector3[newCap];
            var nf = new Vector3[newCap];
            var ni = new int[newCap];
            var nd = new int[newCap];
            Array.Copy(_positions, np, _nodeCount);
            Array.Copy(_velocities, nv, _nodeCount);
            Array.Copy(_forces, nf, _nodeCount);
            Array.Copy(_indexToId, ni, _nodeCount);
            Array.Copy(_degrees, nd, _nodeCount);
            _positions = np;
            _velocities = nv;
            _forces = nf;
            _indexToId = ni;
            _degrees = nd;
            _capacity = newCap;
        }

        internal struct LayoutEdge
        {
            public int Source;
            public int Target;
            public float Weight;
        }
    }
}
