/*
 * While enabled, suppresses each listed input action asset through the scene's shared suppression
 * component, and releases each asset when disabled. Because counts are kept per asset, several
 * such components can hold the same asset off, and it is re-enabled only after all of them release
 * it.
 */
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.Input.Scripts
{
	/// <summary>
	/// Suppresses the declared <see cref="InputActionAsset"/> set through the shared
	/// <see cref="InputActionSetSuppressionControl"/> while enabled; OnDisable releases it.
	/// </summary>
	public class InputActionSetToggleControl : StrictMonoBehaviour
	{
		public InputActionAsset[] InputActionAssets;

		private InputActionSetSuppressionControl _suppression;

		protected override void OnEnable()
		{
			base.OnEnable();
			if (InputActionAssets != null && InputActionAssets.Length != 0)
			{
				_suppression = this.GetSingleInstanceComponent<InputActionSetSuppressionControl>(false, true);
				InputActionAsset[] inputActionAssets = InputActionAssets;
				for (int i = 0; i < inputActionAssets.Length; i++)
				{
					_suppression.Suppress(inputActionAssets[i]);
				}
			}
		}

		protected override void OnDisable()
		{
			// Releases happen only if OnEnable obtained the suppression component. An asset listed
			// twice is suppressed twice and released twice, so its count stays balanced.
			if (InputActionAssets != null && InputActionAssets.Length != 0 && !((UnityEngine.Object)_suppression == (UnityEngine.Object)null))
			{
				InputActionAsset[] inputActionAssets = InputActionAssets;
				for (int i = 0; i < inputActionAssets.Length; i++)
				{
					_suppression.Release(inputActionAssets[i]);
				}
			}
			base.OnDisable();
		}
	}
}
