/*
 * Why reading service versions failed, and which limit cut the results short.
 */
namespace Scenes.Grid.Scenes.Process.Scripts
{
	public enum ServiceVersionReadFailure
	{
		None,
		Cancelled,
		Refused,
		Failed
	}

	public enum ServiceVersionTruncation
	{
		None,
		MaxPages,
		MaxEntries,
		PageItems
	}
}
