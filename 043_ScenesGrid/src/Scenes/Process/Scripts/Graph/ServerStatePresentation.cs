/*
 * The values are set explicitly, so their numbers stay fixed if members are reordered.
 */
namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
	public enum ServerStatePresentation
	{
		NoStateYet = 0,
		Healthy = 1,
		Dependency = 2,
		Phantom = 4,
		Indeterminate = 5,
	}
}
