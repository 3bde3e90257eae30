using UnityEngine;
using IF.Unity.UI.Input.Scripts;

namespace IF.Unity.Cubert.Scripts {
	[RequireComponent(typeof(Rob17Ctrl))]
	public class CubertControl : InteractableControl {
		private float _timeSinceLastInteraction;

        private Rob17Ctrl _robot;

		/// <summary>
		///   <para>Use this for setup of references and events in Unity.</para>
		/// </summary>
		protected override void Awake() {
		}

		/// <summary>
		///   <para>Called before the first frame update.</para>
		/// </summary>
		protected override void Start() {
            // Cached in Start, so Update and OnTap rely on Start having run first.
            _robot = GetComponent<Rob17Ctrl>();
		}

		/// <summary>
		///   <para>Called every frame.</para>
		/// </summary>
		protected override void Update() {
			base.Update();
			this._timeSinceLastInteraction += Time.deltaTime;
			// Closes once more than 15 seconds of frame time have built up since the last tap; the
			// closed check keeps it from being set again every frame while the robot stays shut.
			if (this._timeSinceLastInteraction > 15f && !_robot.closed) {
				this._robot.closed = true;
			}
		}

		/// <summary>
		///   <para>Called when the GameObject is tapped.</para>
		/// </summary>
		public override void OnTap() {
			base.OnTap();
			this._robot.closed = false;
			// Resetting here restarts the 15 second idle window on every tap.
			this._timeSinceLastInteraction = 0f;
		}

		/// <summary>
		///   <para>Called when the GameObject is destroyed.</para>
		/// </summary>
		protected override void OnDestroy() {
		}
	}
}
