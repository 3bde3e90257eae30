/*
 * Holds an alternate flag fixed at construction and a handled flag callers may set.
 */
using System;

namespace IF.Unity.UI.Input.Scripts
{
	[Obsolete("Use reactive")]
	public class GenericEvent
	{
		public bool IsAlternate { get; }

		public bool Handled { get; set; }

		public GenericEvent(bool isAlternate)
		{
			IsAlternate = isAlternate;
		}
	}
}
