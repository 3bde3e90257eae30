/*
 * Reports whether no activity has been seen for longer than IdleTime seconds. Start enables the
 * map of each non-null action and subscribes, so any performed action resets the timer. Update
 * also resets the timer on nonzero pointer movement, adds frame time, and publishes only when the
 * idle state flips. OnDestroy unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.Input.Scripts
{
	public class IdleProviderControl : StrictMonoBehaviour, IUpdateBehaviour
	{
		public List<InputActionReference> Actions = new List<InputActionReference>();

		[Range(5, 300)]
		public float IdleTime = 30f;

		/// <summary>
		/// Also treat raw pointer/mouse movement as activity, so idle detection survives the
		/// action assets being suspended by modal UI.
		/// </summary>
		[Tooltip("Also treat raw pointer/mouse movement as activity, so idle detection survives the action assets being suspended by modal UI.")]
		public bool TreatPointerMovementAsActivity = true;

		public IObservable<bool> Idle => _idle;

		/// <summary>
		/// Starts as true, so subscribers first see idle until the first Update finds the timer
		/// under IdleTime and publishes false.
		/// </summary>
		private readonly BehaviorSubject<bool> _idle = new BehaviorSubject<bool>(true);

		private float _timeSinceLastActivity;

		protected override void Start()
		{
			Actions.ForEach(delegate(InputActionReference ta)
			{
				if (!(ta == null) && ta.action != null)
				{
					ta.action.actionMap.Enable();
					ta.action.performed += OnAction;
				}
			});
		}

		protected override void OnDestroy()
		{
			Actions.ForEach(delegate(InputActionReference ta)
			{
				if (!(ta == null) && ta.action != null)
				{
					ta.action.performed -= OnAction;
				}
			});
			base.OnDestroy();
		}

		public void Update()
		{
			if (TreatPointerMovementAsActivity && Pointer.current != null && Pointer.current.delta.ReadValue().sqrMagnitude > 0.0)
			{
				_timeSinceLastActivity = 0f;
			}
			// Added after the reset, so an active frame leaves the timer at that frame's
			// deltaTime. With IdleTime 30, idle turns true on the first frame where the running
			// total passes 30.
			_timeSinceLastActivity += Time.deltaTime;
			bool flag = _timeSinceLastActivity > IdleTime;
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
