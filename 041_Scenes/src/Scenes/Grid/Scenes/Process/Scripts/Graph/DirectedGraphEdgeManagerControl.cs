using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using Object = System.Object;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// Owns the outgoing edges of one facility, keyed by string. It mirrors every add, weight
    /// change and removal into the force-directed layout when one exists, and every 10 seconds it
    /// prunes edges that are destroyed, orphaned or at zero weight.
    /// </summary>
    public class DirectedGraphEdgeManagerControl : StrictMonoBehaviour
    {
        public GameObject Edge;

        [Header("Error Visual")]
        public Material ErrorMaterial;

        private readonly ConcurrentDictionary<string, GameObject> _edges = new ConcurrentDictionary<string, GameObject>();

        public int EdgeCount => _edges.Count;

        public bool EdgeExists(string key) => _edges.ContainsKey(key);

        /// <summary>
        /// Add an edge to this facility, or strengthen the edge if it already exists.
        /// </summary>
        /// <param name="key">Edge key (format: "callerService->calleeService:operation")</param>
        /// <param name="otherNode">The connected service facility GameObject</param>
        /// <param name="increment">Weight increase amount</param>
        /// <param name="initialForce">Initial directional force (-1 = incoming, +1 = outgoing).</param>
        public void AddOrStrengthenEdge(string key, GameObject otherNode, float increment = 1f, float initialForce = 0f)
        {
            // An existing key only gains weight. The other node and the initial force are ignored
            // for existing edges, and initialForce is never used when creating one either.
            if (_edges.ContainsKey(key))
            {
                StrengthenEdge(key, increment);
                return;
            }
            
            if (this.gameObject.Equals(otherNode)) throw new System.Exception("Cannot create join to self");

            // The edge is parented to this facility, so destroying the facility also destroys its
            // edges.
            var newEdge = Instantiate(Edge, gameObject.transform.position + Vector3.up, Quaternion.identity, gameObject.transform);
            var edgeControl = newEdge.GetComponent<DirectedGraphEdgeControl>();
            edgeControl.StartTarget = gameObject.transform;
            edgeControl.EndTarget = otherNode.transform;

            // Pass error material to edge
            if (ErrorMaterial != null)
            {
                edgeControl.ErrorMaterial = ErrorMaterial;
            }

            _edges.TryAdd(key, newEdge);
            edgeControl.Strengthen(increment);

            // Add edge to physics engine
            if (_layoutEngine != null)
            {
                // A new edge enters the layout with weight 1, while its visual weight starts at
                // the given increment.
                _layoutEngine.AddEdge(gameObject, otherNode, 1f);
            }
        }

        /// <summary>
        /// Strengthen an existing edge by incrementing its weight.
        /// Does nothing if the edge doesn't exist.
        /// </summary>
        public void StrengthenEdge(string key, float increment = 1f)
        {
            if (!_edges.TryGetValue(key, out var edge))
            {
                return;
            }

            var edgeControl = edge.GetComponent<DirectedGraphEdgeControl>();
            edgeControl.Strengthen(increment);

            // Update edge weight in physics engine
            if (_layoutEngine != null && edgeControl.StartTarget != null && edgeControl.EndTarget != null)
            {
                _layoutEngine.UpdateEdgeWeight(
                    edgeControl.StartTarget.gameObject,
                    edgeControl.EndTarget.gameObject,
                    edgeControl.VisualWeight);
            }
        }

        /// <summary>
        /// Weaken an existing edge by decrementing its weight.
        /// Does nothing if the edge doesn't exist.
        /// </summary>
        public void WeakenEdge(string key, float decrement = 1f)
        {
            if (!_edges.TryGetValue(key, out var edge))
            {
                return;
            }
            // This weight change is not passed to the layout engine, unlike StrengthenEdge, and
            // decay inside the edge is not passed on either.
            edge.GetComponent<DirectedGraphEdgeControl>().Weaken(decrement);
        }

        /// <summary>
        /// Remove an edge from this facility and destroy the edge GameObject.
        /// </summary>
        public bool TryRemoveEdge(string key)
        {
            if (!_edges.TryRemove(key, out var edge))
            {
                return false;
            }

            if (edge == null)
            {
                return true;
            }
            
            var edgeControl = edge.GetComponent<DirectedGraphEdgeControl>();

            // Remove edge from physics engine
            if (_layoutEngine != null && edgeControl.StartTarget != null && edgeControl.EndTarget != null)
            {
                _layoutEngine.RemoveEdge(
                    edgeControl.StartTarget.gameObject,
                    edgeControl.EndTarget.gameObject);
            }

            // The layout entry is removed before the object is destroyed, because the endpoint
            // transforms are needed to find it.
            Destroy(edge);
            
            return true;
        }

        /// <summary>
        /// Try to get an edge by key.
        /// </summary>
        public bool TryGetEdge(string key, out DirectedGraphEdgeControl edgeControl)
        {
            if (_edges.TryGetValue(key, out var edge) && edge != null)
            {
                edgeControl = edge.GetComponent<DirectedGraphEdgeControl>();
                return edgeControl != null;
            }
            
            edgeControl = null;
            return false;
        }

        /// <summary>
        /// Mark an edge as having an error. No-op if edge doesn't exist.
        /// </summary>
        public void MarkEdgeError(string key)
        {
            if (TryGetEdge(key, out var edgeControl))
            {
                edgeControl.MarkError();
            }
        }
        
        public void RemoveAllEdges()
        {
            // A snapshot is taken because TryRemoveEdge changes the dictionary during the loop.
            foreach (var kvp in _edges.ToArray())
            {
                TryRemoveEdge(kvp.Key);
            }
        }

        private PlayerControlsControl _playerControls;
        private ForceDirectedLayoutEngine _layoutEngine;

        protected override void Start()
        {
            _playerControls = this.GetSingleInstanceComponent<PlayerControlsControl>(false, false);
            _layoutEngine = this.GetSingleInstanceComponent<ForceDirectedLayoutEngine>(false, false);
        }

        private const float PruneIntervalSeconds = 10f;
        private float _pruneAccumulator;

        protected override void Update()
        {
            if (_playerControls != null && !_playerControls.IsPlaying) return;

            _pruneAccumulator += Time.deltaTime;
            if (_pruneAccumulator < PruneIntervalSeconds) return;
            _pruneAccumulator = 0f;

            foreach (var kvp in _edges.ToArray())
            {
                var edge = kvp.Value;
                // Unity's overloaded null check catches edge objects that were destroyed
                // elsewhere. Only the stale key remains to be removed.
                if (edge == null)
                {
                    _edges.TryRemove(kvp.Key, out _);
                    continue;
                }

                var edgeControl = edge.GetComponent<DirectedGraphEdgeControl>();

                // Orphaned edges are not removed from the layout engine here, because their
                // endpoints can no longer be named.
                if (edgeControl.IsOrphaned)
                {
                    Destroy(edge);
                    _edges.TryRemove(kvp.Key, out _);
                    continue;
                }

                // Auto-prune edges that have decayed to zero weight
                if (edgeControl.VisualWeight <= 0f)
                {
                    if (_layoutEngine != null && edgeControl.StartTarget != null && edgeControl.EndTarget != null)
                    {
                        _layoutEngine.RemoveEdge(
                            edgeControl.StartTarget.gameObject,
                            edgeControl.EndTarget.gameObject);
                    }
                    Destroy(edge);
                    _edges.TryRemove(kvp.Key, out _);
                }
            }
        }
    }
}
