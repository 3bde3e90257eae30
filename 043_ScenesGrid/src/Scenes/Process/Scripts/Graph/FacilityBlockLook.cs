/*
 * Visual states for facility blocks and for their neon highlights.
 */
namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
	public enum FacilityBlockLook
	{
		Processed,
		Idle,
		NoData,
		Failed,
		Lost
	}

	public enum FacilityNeonLook
	{
		Success,
		Idle,
		Error,
		Off
	}
}
