/*
 * Effects intensity levels, and the step taken for a resolved phantom.
 */
namespace Scenes.Grid.Scenes.Process.Scripts
{
	public enum FacilityEffectsLevel
	{
		Full,
		Reduced,
		Off
	}

	public enum ResolvedPhantomStep
	{
		Adopt,
		Merge,
		Remove,
		KeepUntilVacated
	}
}
