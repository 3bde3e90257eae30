/*
 * Declares empty subclasses that give service facilities and their tooltips their own types.
 */
using UnityEngine;
namespace Scenes.Grid.Scenes.Process.Scripts
{
	public class ServiceFacilityControl : GenericFacilityControl
	{
	}

	public class ServiceFacilityToolTipProvider : FacilityToolTipProvider
	{
	}
}
