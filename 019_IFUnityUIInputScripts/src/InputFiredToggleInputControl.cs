/*
 * Flips the listed objects and scripts when the referenced action starts, and flips them again
 * when it is canceled. OnEnable subscribes both handlers and enables the action; OnDisable
 * unsubscribes and disables it.
 */
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.Input.Scripts
{
	public class InputFiredToggleInputControl : StrictMonoBehaviour
	{
		public InputActionReference action;

		public List<GameObject> ObjectsToToggleWhenFired = new List<GameObject>();

		public List<MonoBehaviour> ScriptsToToggleWhenFired = new List<MonoBehaviour>();

		protected override void OnEnable()
		{
			action.action.started += OnFireStarted;
			action.action.canceled += OnFireCanceled;
			action.action.Enable();
		}

		protected override void OnDisable()
		{
			action.action.started -= OnFireStarted;
			action.action.canceled -= OnFireCanceled;
			action.action.Disable();
		}

		/// <summary>
		/// Each target is inverted from its current state, so a target changed elsewhere between
		/// start and cancel ends up inverted rather than restored.
		/// </summary>
		private void Toggle()
		{
			ObjectsToToggleWhenFired.ForEach(delegate(GameObject o)
			{
				o.SetActive(!o.activeSelf);
			});
			ScriptsToToggleWhenFired.ForEach(delegate(MonoBehaviour o)
			{
				((Behaviour)o).enabled = !((Behaviour)o).enabled;
			});
		}

		private void OnFireStarted(InputAction.CallbackContext context)
		{
			Toggle();
		}

		private void OnFireCanceled(InputAction.CallbackContext context)
		{
			Toggle();
		}
	}
}
