using System.IO;

namespace Scenes.Grid.Scenes.Process.Scripts.Demo
{
	/// <summary>Reads a demo table from a reader.</summary>
	public interface IDemoTableParser
	{
		/// <summary>
		/// The fallback title is passed for the caller's use, and the limits bound what is read.
		/// </summary>
		DemoTable Parse(TextReader reader, string fallbackTitle, DemoTableLimits limits);
	}
}
