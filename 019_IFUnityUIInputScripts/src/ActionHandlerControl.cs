/*
 * Switches sets of scripts and objects whenever any listed input action is performed. Start
 * enables each action's map and subscribes OnAction to its performed event, and OnDestroy removes
 * those subscriptions.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.Input.Scripts
{
	public sealed class ActionHandlerControl : IF.Unity.Engine.Scripts.StrictMonoBehaviour
	{
		public string Notes;

		public List<GameObject> ObjectsToEnableOnAction = new List<GameObject>();

		public List<MonoBehaviour> ScriptsToEnableOnAction = new List<MonoBehaviour>();

		public List<GameObject> ObjectsToDisableOnAction = new List<GameObject>();

		public List<MonoBehaviour> ScriptsToDisableOnAction = new List<MonoBehaviour>();

		public List<InputActionReference> Actions = new List<InputActionReference>();

		protected override void Start()
		{
			Actions.ForEach(delegate(InputActionReference ta)
			{
				// This enables the whole action map, not only this action, so other actions in the
				// same map become active too.
				ta.action.actionMap.Enable();
				ta.action.performed += OnAction;
			});
		}

		/// <summary>
		/// The disable lists run before the enable lists, so a script or object named in both ends
		/// up enabled.
		/// </summary>
		private void OnAction(InputAction.CallbackContext obj)
		{
			foreach (MonoBehaviour scriptsToDisableOnAction in ScriptsToDisableOnAction)
			{
				scriptsToDisableOnAction.enabled = false;
			}
			foreach (GameObject objectsToDisableOnAction in ObjectsToDisableOnAction)
			{
				objectsToDisableOnAction.SetActive(false);
			}
			foreach (MonoBehaviour scriptsToEnableOnAction in ScriptsToEnableOnAction)
			{
				scriptsToEnableOnAction.enabled = true;
			}
			foreach (GameObject objectsToEnableOnAction in ObjectsToEnableOnAction)
			{
				objectsToEnableOnAction.SetActive(true);
			}
		}

		protected override void OnDestroy()
		{
			Actions.ForEach(delegate(InputActionReference ta)
			{
				ta.action.performed -= OnAction;
			});
		}
	}
}
