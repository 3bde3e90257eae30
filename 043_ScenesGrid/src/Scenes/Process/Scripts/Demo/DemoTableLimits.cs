namespace Scenes.Grid.Scenes.Process.Scripts.Demo
{
    /// <summary>
    ///     Resource ceilings checked before and during the parse, so a bad or malicious file
    ///     cannot blow up memory or the frame: file size, column count, data rows, cell
    ///     length, and title length. Properties with the settled defaults. Shared by every
    ///     CSV file of every demo screen.
    /// </summary>
    public sealed class DemoTableLimits
    {
        /// <summary>Largest accepted file (default 256 KiB). Checked by size before reading, and by content while reading (stream longer than its announced size).</summary>
        public int MaxFileBytes { get; set; } = 256 * 1024;

        /// <summary>Most columns accepted (default 8). Extra columns are ignored, not loaded.</summary>
        public int MaxColumns { get; set; } = 8;

        /// <summary>Most data rows kept (default 23). Extra rows are ignored, not loaded.</summary>
        public int MaxDataRows { get; set; } = 23;

        /// <summary>Longest cell text kept (default 120 characters; longer is cut).</summary>
        public int MaxCellChars { get; set; } = 120;

        /// <summary>Longest title kept (default 60 characters; longer is cut).</summary>
        public int MaxTitleChars { get; set; } = 60;
    }
}
