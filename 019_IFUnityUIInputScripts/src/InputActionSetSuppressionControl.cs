/*
 * Counts outstanding suppressions per input action asset. An asset is disabled on its first
 * suppression and enabled when the count returns to zero.
 */
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.UI.Input.Scripts
{
	/// <summary>
	/// Ref-counted suppression of <see cref="InputActionAsset"/> sets. 0 -> 1 Suppress disables the
	/// InputActionAsset, 1 -> 0 Release re-enables it.
	/// </summary>
	public class InputActionSetSuppressionControl : StrictMonoBehaviour
	{
		private readonly Dictionary<InputActionAsset, int> _depths = new Dictionary<InputActionAsset, int>();

		public void Suppress(InputActionAsset set)
		{
			if (!((UnityEngine.Object)set == (UnityEngine.Object)null))
			{
				// A missing key reads as 0, so the first Suppress stores 1 and disables; a second
				// stores 2 with no further Disable.
				_depths.TryGetValue(set, out var value);
				_depths[set] = value + 1;
				if (value == 0)
				{
					set.Disable();
				}
			}
		}

		public void Release(InputActionAsset set)
		{
			// A Release for an unknown or zero-count asset is ignored, so the count never goes
			// negative.
			if (!((UnityEngine.Object)set == (UnityEngine.Object)null) && _depths.TryGetValue(set, out var value) && value != 0)
			{
				value--;
				_depths[set] = value;
				if (value == 0)
				{
					set.Enable();
				}
			}
		}
	}
}
