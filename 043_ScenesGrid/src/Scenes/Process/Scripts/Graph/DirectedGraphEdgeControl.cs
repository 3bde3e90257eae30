/*
 * Draws one directed edge between two transforms. Each frame while playing, it sizes a fiber from
 * the edge's weight and in-flight count, and it moves the casing only when the pose gate reports a
 * change. A non-persistent edge loses weight on a timer, and an error material is reverted once
 * its timer runs out. Callers change the edge through Strengthen, Weaken, the in-flight pair and
 * MarkError. A persistent edge instead keeps a constant width and wears a tapered mesh, which is
 * built on demand and rebuilt after inspector edits.
 */
using System;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using UnityEngine;
using Unity.Profiling;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
	public class DirectedGraphEdgeControl : StrictMonoBehaviour, IUpdateBehaviour, IValidateBehaviour
	{
		/// <summary>
		/// The edge updates only while both endpoints are set. If either is destroyed, the edge
		/// stops moving and IsOrphaned turns true.
		/// </summary>
		public Transform StartTarget;
		public Transform EndTarget;
		/// <summary>
		/// Casing is moved to the midpoint and aimed at StartTarget. Fiber is only rescaled: its
		/// width goes on x and z, and half the endpoint distance goes on y.
		/// </summary>
		public Transform Casing;
		public Transform Fiber;

		[Header("Fiber")]
		public float MinScale = 0.25f;
		public float MaxScale = 2f;
		/// <summary>
		/// Turns weight into width. A weight of 500 at 0.001 gives 0.5 before the
		/// MinScale..MaxScale clamp.
		/// </summary>
		public float SpringMultiplier = 0.001f;

		[Header("In-Flight")]
		[Tooltip("Additional scale per in-flight span")]
		public float InFlightScaleMultiplier = 0.3f;

		[Tooltip("Seconds after last error before edge reverts to normal")]
		public float ErrorDuration = 15f;

		[Header("Error Visual")]
		public Material ErrorMaterial;
		public Material NormalMaterial;

		[Header("Self-Decay")]
		[Tooltip("Seconds between self-weakening ticks")]
		public float DecayIntervalSeconds = 10f;

		[Tooltip("Width a strain-line is drawn at, ignoring traffic. Marlow's ruling of 2026-10-10 " +
			"rule 1: constant, and no thinner than the busiest edge in frame. MaxScale is the " +
			"widest a steady edge reaches; an edge with traffic in flight briefly exceeds it.")]
		public float StrainLineScale = 0.5f;

		[Tooltip("How narrow the strain-line gets at the hole, as a fraction of its width at the " +
			"caller. Marlow's rule 3: a static asymmetry says which end is the hole. The curve is " +
			"ours to pick, so this is the number to change when a frame is judged.")]
		[Range(0.02f, 1f)]
		public float StrainLineHoleRatio = 0.25f;

		[Tooltip("Radial segments in the tapered fiber. Unity's built-in cylinder uses 20.")]
		[Range(3, 48)]
		public int StrainLineSides = 20;

		[Tooltip("Material a strain-line is drawn in. Marlow's rule 2: it borrows the PHANTOM's " +
			"vocabulary, never red, fire or the degraded treatment.")]
		public Material StrainLineMaterial;

		[Header("Change Detection")]
		[Tooltip("Endpoint movement, in world units, below which the edge skips rewriting its " +
			"casing and fiber. Once the layout settles, nothing moves and the edge stops touching " +
			"its transforms.")]
		public float MoveEpsilon = 0.001f;

		public float IdleSeconds => _idleSeconds;
		public float VisualWeight => _visualWeight;

		/// <summary>
		/// _idleSeconds is the time since the last Strengthen. The manager compares it with a
		/// linger time to expire the edge.
		/// </summary>
		int _inFlightCount;
		float _idleSeconds;
		float _visualWeight;
		/// <summary>
		/// Set by the manager's MarkEdgePersistent. It stops decay, fixes the width at
		/// StrainLineScale, skips the error material swaps and switches on the tapered mesh.
		/// </summary>
		public bool Persistent;

		Renderer _fiberRenderer;
		MeshFilter _fiberMesh;

		/// <summary>
		/// A mesh created at runtime and owned by this component. DiscardTheTaper destroys it on
		/// rebuild and on destroy.
		/// </summary>
		Mesh _strainLineMesh;
		/// <summary>
		/// Set by OnValidate so that the next update rebuilds the taper with the current ratio and
		/// side count.
		/// </summary>
		bool _strainLineStale;

		bool _hasError;
		float _errorTimer;
		float _decayAccumulator;

		readonly EdgePoseChangeGate _poseGate = new EdgePoseChangeGate();

		static readonly ProfilerMarker UpdateMarker = new ProfilerMarker(nameof(DirectedGraphEdgeControl) + "." + nameof(Update));

		PlayerControlsControl _playerControls;

		protected override void OnEnable()
		{
			base.OnEnable();
			if (Fiber != null)
			{
				_fiberRenderer = Fiber.GetComponent<Renderer>();
				_fiberMesh = Fiber.GetComponent<MeshFilter>();
			}
			// Captures the renderer's current material as the one to restore after an error,
			// unless one was already assigned.
			if (_fiberRenderer != null && NormalMaterial == null)
			{
				NormalMaterial = _fiberRenderer.sharedMaterial;
			}
			_playerControls = this.GetSingleInstanceComponent<PlayerControlsControl>(false, false);
			// Makes the first update after enabling rewrite the geometry, whatever pose was
			// remembered.
			_poseGate.Invalidate();
		}

		public void Update()
		{
			using var scope = UpdateMarker.Auto();
			UpdateEdge();
		}

		void UpdateEdge()
		{
			// While paused, everything stops here, including the idle, decay and error timers.
			if (_playerControls != null && !_playerControls.IsPlaying)
				return;
			if (StartTarget == null || EndTarget == null) return;

			// Without a MeshFilter the mesh stays null, so this call repeats every frame and only
			// reapplies the material.
			if (Persistent && (_strainLineMesh == null || _strainLineStale))
				WearTheStrainLineLook();

			var startPos = StartTarget.position;
			var endPos = EndTarget.position;
			var startRot = StartTarget.rotation;
			var width = StrainLineWidth();

			// Copied every frame so inspector changes apply at once. Width is part of the pose, so
			// a weight change alone also triggers a rewrite.
			_poseGate.MoveEpsilon = MoveEpsilon;
			if (_poseGate.HasChanged(startPos, endPos, startRot, width))
			{
				var midpoint = startPos + (endPos - startPos) / 2;
				var magnitude = (endPos - startPos).magnitude;

				Casing.position = midpoint;
				Casing.LookAt(startPos);
				// Endpoints 6 units apart give a y scale of 3.
				Fiber.localScale = new Vector3(width, magnitude / 2, width);
				_poseGate.Record(startPos, endPos, startRot, width);
			}

			_idleSeconds += Time.deltaTime;

			if (!Persistent)
			{
				_decayAccumulator += Time.deltaTime;
				if (_decayAccumulator >= DecayIntervalSeconds)
				{
					_decayAccumulator = 0;
					// The decrement is ten percent of the weight but at least 1. Weight 50 loses 5
					// per tick, weight 5 loses 1, and Weaken stops it at 0.
					var decrement = Mathf.Max(1, _visualWeight * 0.1f);
					Weaken(decrement);
				}
			}

			if (_hasError)
			{
				_errorTimer += Time.deltaTime;
				// Each MarkError resets this timer, so the error look lasts ErrorDuration after
				// the latest error.
				if (_errorTimer >= ErrorDuration)
				{
					_hasError = false;
					if (!Persistent && _fiberRenderer != null && NormalMaterial != null)
					{
						_fiberRenderer.sharedMaterial = NormalMaterial;
					}
				}
			}
		}

		/// <summary>
		/// How wide the fiber is drawn this frame. For traffic it responds to load; for a
		/// ghost (<see cref="Persistent"/>) it does not -- a strain-line is a constant drawn
		/// at a caller-chosen width, which is what lets it outlive the live picture.
		/// </summary>
		/// <remarks>
		/// The in-flight bonus is added after the clamp on purpose: <see cref="IncrementInFlight"/>
		/// is how a span marks its own in-between state, so it must be able to show on a busy
		/// (clamped) edge. That keeps the real fiber wider than <see cref="MaxScale"/> while
		/// traffic is flowing -- deliberate, but worth knowing when reading frame captures.
		/// </remarks>
		float StrainLineWidth()
		{
			if (Persistent) return StrainLineScale;

			var traffic = Math.Clamp(_visualWeight * SpringMultiplier, MinScale, MaxScale);
			var inFlight = _inFlightCount * InFlightScaleMultiplier;
			// Example: weight 500 gives 0.5, and three in-flight spans add 0.9, for a width of
			// 1.4. The upper bound is four times MaxScale.
			return Math.Clamp(traffic + inFlight, MinScale, MaxScale * 4);
		}

		public void Strengthen(float increment = 1f)
		{
			// Resetting idle time here is what keeps a busy edge from expiring in the manager's
			// prune.
			_visualWeight += increment;
			_idleSeconds = 0;
		}

		public void Weaken(float decrement = 1f)
		{
			_visualWeight = Mathf.Max(0, _visualWeight - decrement);
		}

		public void IncrementInFlight() => _inFlightCount++;

		public void DecrementInFlight()
		{
			// Floors at zero, so an unmatched decrement does nothing.
			if (_inFlightCount > 0)
				_inFlightCount--;
		}

		public void MarkError()
		{
			_hasError = true;
			_errorTimer = 0;
			// The error timer still runs for a persistent edge, but its strain-line material is
			// left in place.
			if (Persistent) return;
			if (_fiberRenderer != null && ErrorMaterial != null)
			{
				_fiberRenderer.sharedMaterial = ErrorMaterial;
			}
		}

		/// <summary>
		/// Swaps the fiber to a tapered mesh and the strain-line material.
		/// </summary>
		void WearTheStrainLineLook()
		{
			_strainLineStale = false;

			if (_fiberMesh != null)
			{
				// Destroys the previous taper before building a new one, so rebuilds after
				// inspector edits do not pile up meshes.
				DiscardTheTaper();

				var taper = StrainLineTaper.Build(StrainLineHoleRatio, StrainLineSides);
				_strainLineMesh = new Mesh { name = "StrainLineTaper" };
				_strainLineMesh.vertices = taper.Vertices;
				_strainLineMesh.normals = taper.Normals;
				_strainLineMesh.uv = taper.Uv;
				_strainLineMesh.triangles = taper.Triangles;
				// Bounds are recomputed after the vertices are set, so culling uses the new shape.
				_strainLineMesh.RecalculateBounds();

				_fiberMesh.sharedMesh = _strainLineMesh;
			}

			if (_fiberRenderer != null && StrainLineMaterial != null)
			{
				_fiberRenderer.sharedMaterial = StrainLineMaterial;
			}
		}

		public void OnValidate()
		{
			_strainLineStale = true;
		}

		void DiscardTheTaper()
		{
			if (_strainLineMesh == null) return;
			Destroy(_strainLineMesh);
			_strainLineMesh = null;
		}

		protected override void OnDestroy()
		{
			// Releases the runtime mesh, which destroying the GameObject alone would not free.
			DiscardTheTaper();
			base.OnDestroy();
		}

		public bool IsOrphaned => StartTarget == null || EndTarget == null;
	}
}
