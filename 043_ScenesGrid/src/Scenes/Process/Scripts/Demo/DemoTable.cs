using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Process.Scripts.Demo
{
    /// <summary>
    ///     A demo screen's table: a title plus a rectangle of display texts. Values are the
    ///     exact text the source wrote (a date remains its text; no time or case conversion).
    /// </summary>
    public sealed class DemoTable
    {
        /// <summary>
        /// Headers and rows are required, so a table is never null-shaped. A missing title becomes
        /// "", and missing warnings become a shared empty list.
        /// </summary>
        public DemoTable(string title,
                         IReadOnlyList<string> headers,
                         IReadOnlyList<IReadOnlyList<string>> rows,
                         DemoTableStatus status = DemoTableStatus.Loaded,
                         string error = null,
                         IReadOnlyList<string> warnings = null)
        {
            Title = title ?? string.Empty;
            Headers = headers ?? throw new System.ArgumentNullException(nameof(headers));
            Rows = rows ?? throw new System.ArgumentNullException(nameof(rows));
            Status = status;
            Error = error;
            Warnings = warnings ?? NoWarnings;
        }

        public string Title { get; }

        public IReadOnlyList<string> Headers { get; }

        public IReadOnlyList<IReadOnlyList<string>> Rows { get; }

        public DemoTableStatus Status { get; }

        /// <summary>Why the table is empty, for missing and failed outcomes.</summary>
        public string Error { get; }

        /// <summary>Per-table warnings, e.g. ignored rows or truncated values.</summary>
        public IReadOnlyList<string> Warnings { get; }

        /// <summary>An empty table with an explanation (the screen shows empty; the message is the log entry).</summary>
        public static DemoTable Empty(string title, DemoTableStatus status, string error,
                                      IReadOnlyList<string> warnings = null)
        {
            // The empty table has one blank header, so it is one column wide with zero rows rather
            // than zero columns.
            return new DemoTable(title, new[] { string.Empty }, System.Array.Empty<IReadOnlyList<string>>(),
                                 status, error, warnings);
        }

        /// <summary>
        /// Shared empty instance so tables without warnings allocate nothing.
        /// </summary>
        private static readonly IReadOnlyList<string> NoWarnings = System.Array.Empty<string>();
    }
}
