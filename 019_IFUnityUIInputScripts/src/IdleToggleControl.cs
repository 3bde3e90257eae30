/*
 * Hides the listed objects and scripts while the scene's IdleProviderControl reports idle and
 * shows them again when activity resumes. OnEnable finds the provider and subscribes Apply through
 * OnIdle, and OnDisable disposes that subscription. Toggle flips each target by itself, whatever
 * the idle state.
 */
using System;
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.Input.Scripts
{
	public class IdleToggleControl : StrictMonoBehaviour
	{
		public List<GameObject> ObjectsToToggle = new List<GameObject>();

		public List<MonoBehaviour> ScriptsToToggle = new List<MonoBehaviour>();

		private IdleProviderControl _idleProvider;

		private IDisposable _subscription;

		public void Toggle()
		{
			ObjectsToToggle.ForEach(delegate(GameObject o)
			{
				o.SetActive(!o.activeSelf);
			});
			ScriptsToToggle.ForEach(delegate(MonoBehaviour o)
			{
				((Behaviour)o).enabled = !((Behaviour)o).enabled;
			});
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			_idleProvider = this.GetSingleInstanceComponent<IdleProviderControl>(false, false);
			if ((UnityEngine.Object)_idleProvider == (UnityEngine.Object)null)
			{
				Debug.LogWarning("[IdleToggleControl] No IdleProviderControl in the scene - idle toggling is off for '" + name + "'.");
				return;
			}
			// The provider's Idle is a BehaviorSubject, so subscribing applies the current idle
			// state at once.
			_subscription = _idleProvider.Idle.Subscribe(OnIdle);
		}

		protected override void OnDisable()
		{
			_subscription?.Dispose();
			_subscription = null;
			base.OnDisable();
		}

		private void OnIdle(bool idle)
		{
			Apply(idle);
		}

		/// <summary>Idle true hides the targets; false shows them again.</summary>
		public void Apply(bool idle)
		{
			// Idle true deactivates every target and false activates every one, including targets
			// that were off before idling.
			ObjectsToToggle.ForEach(delegate(GameObject o)
			{
				o.SetActive(!idle);
			});
			ScriptsToToggle.ForEach(delegate(MonoBehaviour o)
			{
				((Behaviour)o).enabled = !idle;
			});
		}
	}
}
