/*
 * Outcome of loading a demo table: loaded, missing, or failed.
 */
namespace Scenes.Grid.Scenes.Process.Scripts.Demo
{
	public enum DemoTableStatus
	{
		Loaded,

		Missing,

		Failed
	}
}
