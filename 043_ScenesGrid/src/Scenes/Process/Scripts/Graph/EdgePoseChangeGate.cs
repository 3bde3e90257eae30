using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
	/// <summary>
	/// Decides whether a graph edge needs to rewrite its transforms this frame.
	/// Once a force-directed layout settles nothing moves, and answering that
	/// question is the whole point -- the alternative is repositioning a casing
	/// and rescaling a cylinder for every edge, every frame, forever.
	/// Plain class, no MonoBehaviour, so it can be asked without a scene.
	/// </summary>
	public class EdgePoseChangeGate
	{
		bool _hasPose;
		Vector3 _start;
		Vector3 _end;
		Quaternion _startRotation;
		float _scale;

		/// <summary>
		/// Movement below this, in world units, is ignored. One millimetre is far
		/// below anything that reads on screen and far above float noise, so a settled
		/// layout that is still settling does not count as motion.
		/// </summary>
		public float MoveEpsilon = 0.001f;

		/// <summary>
		/// True when the pose differs from the last recorded one by more than
		/// <see cref="MoveEpsilon"/>, or when nothing has been recorded yet.
		/// </summary>
		public bool HasChanged(Vector3 start, Vector3 end, Quaternion startRotation, float scale)
		{
			if (!_hasPose) return true;

			// Squared lengths are compared, which avoids a square root. An epsilon of 0.001 gives
			// a threshold of 0.000001.
			var epsilonSquared = MoveEpsilon * MoveEpsilon;
			if ((start - _start).sqrMagnitude > epsilonSquared) return true;
			if ((end - _end).sqrMagnitude > epsilonSquared) return true;
			// Rotation and scale use exact comparison, so any change at all counts as motion.
			if (startRotation != _startRotation) return true;
			return scale != _scale;
		}

		public void Record(Vector3 start, Vector3 end, Quaternion startRotation, float scale)
		{
			// Record must follow the rewrite, or the edge would never be seen as unchanged again.
			_hasPose = true;
			_start = start;
			_end = end;
			_startRotation = startRotation;
			_scale = scale;
		}

		/// <summary>
		/// Forces the next <see cref="HasChanged"/> to answer yes. Call it when
		/// reusing a component that may still remember a pose -- a pooled or
		/// re-enabled edge whose endpoints moved while it was away would otherwise
		/// keep its old geometry, because its geometry was left untouched.
		/// </summary>
		public void Invalidate() => _hasPose = false;
	}
}
