using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.Input.Scripts
{
	/// <summary>
	/// SP-059: idle detection for Exploration Mode. Exposes the same
	/// IObservable&lt;bool&gt; vocabulary as <see cref="IdleProviderControl"/>, but:
	/// - Pointer-delta activity is OPT-IN via the Actions field.
	///   R2 guard: background telemetry/heartbeat MUST NOT count as activity.
	/// - Default timeout is 600 seconds (10 minutes).
	/// - Any wired action resets the idle timer.
	/// </summary>
	public class ExplorationIdleControl : StrictMonoBehaviour, IUpdateBehaviour
	{
		/// <summary>
		/// User-activity actions that reset the idle timer. Must NOT include background/automated actions (R2).
		/// </summary>
		[Tooltip("User-activity actions that reset the idle timer. Must NOT include background/automated actions (R2).")]
		public List<InputActionReference> Actions = new List<InputActionReference>();

		/// <summary>
		/// Seconds with no monitored activity before going idle. SP-059 default 600 (10 minutes).
		/// </summary>
		[Range(60, 1200)]
		[Tooltip("Seconds with no monitored activity before going idle. SP-059 default 600 (10 minutes).")]
		public float IdleTime = 600f;

		/// <summary>
		/// Also treat raw pointer/mouse movement as activity (the primary exit gesture),
		/// even if no pointer-delta action is wired into Actions.
		/// </summary>
		[Tooltip("Also treat raw pointer/mouse movement as activity (the primary exit gesture), even if no pointer-delta action is wired into Actions.")]
		public bool TreatPointerMovementAsActivity = true;

		/// <summary>
		/// BehaviorSubject replays the current value, so a new subscriber gets the present idle
		/// state at once.
		/// </summary>
		public IObservable<bool> Idle => _idle;

		/// <summary>
		/// Starts idle, so it reads idle until the first Update runs.
		/// </summary>
		private readonly BehaviorSubject<bool> _idle = new BehaviorSubject<bool>(true);
		private float _timeSinceLastActivity;

		protected override void Start()
		{
			Actions.ForEach(delegate(InputActionReference ta)
			{
				ta.action.actionMap.Enable();
				ta.action.performed += OnAction;
			});
		}

		protected override void OnDestroy()
		{
			Actions.ForEach(delegate(InputActionReference ta)
			{
				ta.action.performed -= OnAction;
			});
			base.OnDestroy();
		}

		public void Update()
		{
			// Any nonzero pointer delta this frame counts as activity, even with no pointer action
			// wired into Actions.
			if (TreatPointerMovementAsActivity && Pointer.current != null && Pointer.current.delta.ReadValue().sqrMagnitude > 0.0)
			{
				_timeSinceLastActivity = 0f;
			}
			// The timer restarts from this frame's delta rather than zero, so one frame's time is
			// still counted after activity.
			_timeSinceLastActivity += Time.deltaTime;
			// Strictly greater: with IdleTime 600 and 60 fps, idle flips after about 36001 quiet
			// frames.
			bool flag = _timeSinceLastActivity > IdleTime;
			// Publishes only on change, so subscribers never see the same value twice in a row.
			if (flag != _idle.Value)
			{
				_idle.OnNext(flag);
			}
		}

		private void OnAction(InputAction.CallbackContext obj)
		{
			_timeSinceLastActivity = 0f;
		}
	}
}
