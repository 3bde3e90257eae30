/*
 * Fixed display text for the service version history list.
 */
namespace Scenes.Grid.Scenes.Process.Scripts
{
	public static class ServiceVersionHistoryWords
	{
		public const string Heading = "Versions";
		public const string CurrentMarker = "(current)";
		public const string FirstSeenAtRangeStartPrefix = "on or before ";
		public const string NoVersion = "(no version)";
		public const string Incomplete = "Older versions may be missing";
		/// <summary>
		/// A composite format string, where {0} takes the count shown after the ellipsis.
		/// </summary>
		public const string MoreFormat = "... and {0} more";
	}
}
