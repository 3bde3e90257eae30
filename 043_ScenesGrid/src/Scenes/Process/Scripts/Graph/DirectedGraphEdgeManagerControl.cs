/*
 * Keeps the outgoing edges of the node it sits on, keyed by string. Each edge is created as a
 * child instance of the Edge prefab. Additions, weights and removals are mirrored into the
 * force-directed layout engine when one exists. Every ten seconds of play it drops entries whose
 * edge was destroyed and destroys edges that lost an endpoint. It also expires non-persistent
 * edges that have zero weight and have been idle past the preferred linger time.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
	public class DirectedGraphEdgeManagerControl : StrictMonoBehaviour, IUpdateBehaviour
	{
		public GameObject Edge;

		[Header("Error Visual")]
		public Material ErrorMaterial;

		readonly ConcurrentDictionary<string, DirectedGraphEdgeControl> _edges = new();

		public int EdgeCount => _edges.Count;

		public bool EdgeExists(string key) => _edges.ContainsKey(key);

		const float PruneIntervalSeconds = 10f;
		float _pruneAccumulator;

		PlayerControlsControl _playerControls;
		ForceDirectedLayoutEngine _layoutEngine;
		PreferencesManagerControl _prefs;

		/// <summary>
		/// A known key is only strengthened, and a new key that points at this node's own
		/// GameObject throws. A new edge spawns one unit above the node, parented to it, and starts
		/// at the given weight. It enters the layout with weight 1.
		/// </summary>
		public void AddOrStrengthenEdge(string key, GameObject otherNode, float increment = 1f, float initialForce = 0f)
		{
			if (_edges.ContainsKey(key))
			{
				StrengthenEdge(key, increment);
				return;
			}
			if (gameObject.Equals(otherNode))
			{
				throw new System.Exception("Cannot create join to self");
			}

			var go = Instantiate(Edge, gameObject.transform.position + Vector3.up, Quaternion.identity,
				gameObject.transform);
			var edgeControl = go.GetComponent<DirectedGraphEdgeControl>();
			edgeControl.StartTarget = gameObject.transform;
			edgeControl.EndTarget = otherNode.transform;

			// Overrides the prefab's error material only when one is assigned on the manager.
			if (ErrorMaterial != null)
			{
				edgeControl.ErrorMaterial = ErrorMaterial;
			}

			_edges.TryAdd(key, edgeControl);
			edgeControl.Strengthen(increment);

			if (_layoutEngine != null)
			{
				_layoutEngine.AddEdge(gameObject, otherNode, 1f);
			}
		}

		public void StrengthenEdge(string key, float increment = 1f)
		{
			if (!_edges.TryGetValue(key, out var edgeControl)) return;

			edgeControl.Strengthen(increment);

			// The layout receives the edge's full accumulated weight, not the increment.
			if (_layoutEngine != null && edgeControl.StartTarget != null && edgeControl.EndTarget != null)
			{
				_layoutEngine.UpdateEdgeWeight(edgeControl.StartTarget.gameObject, edgeControl.EndTarget.gameObject,
					edgeControl.VisualWeight);
			}
		}

		public void WeakenEdge(string key, float decrement = 1f)
		{
			if (!_edges.TryGetValue(key, out var edgeControl)) return;

			// Weakening is not passed to the layout engine; only StrengthenEdge sends weight
			// there.
			edgeControl.Weaken(decrement);
		}

		public bool TryRemoveEdge(string key)
		{
			if (!_edges.TryRemove(key, out var edge)) return false;

			// The edge is removed from the layout before Destroy, and that step is skipped when an
			// endpoint is already gone.
			if (_layoutEngine != null && edge.StartTarget != null && edge.EndTarget != null)
			{
				_layoutEngine.RemoveEdge(edge.StartTarget.gameObject, edge.EndTarget.gameObject);
			}

			if (edge != null) Destroy(edge.gameObject);
			return true;
		}

		public void MarkEdgePersistent(string key, float baselineWeight = 250)
		{
			// Raises the weight to the baseline and never lowers it. Weight 100 gets
			// Strengthen(150) to reach 250, which also resets idle time. The call goes straight to
			// the control, so the layout weight is not resent.
			if (!TryGetEdge(key, out var edgeControl)) return;

			edgeControl.Persistent = true;
			if (edgeControl.VisualWeight < baselineWeight)
			{
				edgeControl.Strengthen(baselineWeight - edgeControl.VisualWeight);
			}
		}

		public bool TryGetEdge(string key, out DirectedGraphEdgeControl edgeControl)
		{
			// The Unity null check also rejects an edge that was destroyed elsewhere but is still
			// in the dictionary.
			if (_edges.TryGetValue(key, out var edge) && edge != null)
			{
				edgeControl = edge;
				return true;
			}

			edgeControl = null;
			return false;
		}

		public void MarkEdgeError(string key)
		{
			if (TryGetEdge(key, out var edgeControl))
			{
				edgeControl.MarkError();
			}
		}

		public void RemoveAllEdges()
		{
			// Iterates a snapshot, because TryRemoveEdge removes entries from the dictionary
			// during the loop.
			foreach (var kvp in _edges.ToArray())
			{
				TryRemoveEdge(kvp.Key);
			}
		}

		protected override void Start()
		{
			_playerControls = this.GetSingleInstanceComponent<PlayerControlsControl>(false, false);
			_layoutEngine = this.GetSingleInstanceComponent<ForceDirectedLayoutEngine>(false, false);
			_prefs = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);
		}

		public void Update()
		{
			if (_playerControls != null && !_playerControls.IsPlaying)
				return;

			_pruneAccumulator += Time.deltaTime;
			// Pruning runs once per ten seconds of play, not every frame.
			if (_pruneAccumulator < PruneIntervalSeconds) return;
			_pruneAccumulator = 0;

			// With no preferences the linger time is infinite, so no edge expires through idling.
			var lingerSeconds = _prefs != null && _prefs.Value != null
				? _prefs.Value.EdgeLingerSeconds
				: float.PositiveInfinity;

			foreach (var kvp in _edges.ToArray())
			{
				var edge = kvp.Value;
				// The edge object was destroyed outside this manager, so only the entry is
				// dropped.
				if (edge == null)
				{
					_edges.TryRemove(kvp.Key, out _);
					continue;
				}

				if (edge.IsOrphaned)
				{
					// The layout engine is not called for an orphan, because a missing endpoint
					// leaves no pair to name.
					Destroy(edge.gameObject);
					_edges.TryRemove(kvp.Key, out _);
					continue;
				}

				// Persistent edges are exempt from expiry.
				var expired = !edge.Persistent
					              && edge.VisualWeight <= 0
					              && edge.IdleSeconds >= lingerSeconds;
				if (expired)
				{
					if (_layoutEngine != null && edge.StartTarget != null && edge.EndTarget != null)
					{
						_layoutEngine.RemoveEdge(edge.StartTarget.gameObject, edge.EndTarget.gameObject);
					}
					Destroy(edge.gameObject);
					_edges.TryRemove(kvp.Key, out _);
				}
			}
		}
	}
}
