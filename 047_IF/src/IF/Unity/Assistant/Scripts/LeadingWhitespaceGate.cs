using System;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Per-response guard against leading whitespace in a streamed answer.
    ///
    /// A streamed answer may begin with a newline (or other whitespace) before the real
    /// answer text. If that reaches the UI verbatim, the displayed reply renders with a
    /// blank first line.
    ///
    /// This gate is constructed fresh per response and trims leading whitespace across chunk
    /// boundaries: while no non-whitespace text has been forwarded, pushed whitespace is
    /// dropped; the first non-whitespace character passes through untouched, and once the
    /// gate is "started" every later chunk passes through unchanged.
    /// </summary>
    public sealed class LeadingWhitespaceGate
    {
        /// <summary>True once the first non-whitespace character has been forwarded.</summary>
        public bool Started { get; private set; }

        /// <summary>
        /// Passes one streamed chunk through: before the first non-whitespace characters
        /// appear, all whitespace is dropped (and the result is empty); once the first real
        /// text arrives, later chunks are returned untouched.
        /// </summary>
        /// <param name="chunk">The streamed text chunk, or null.</param>
        public string Push(string chunk)
        {
            if (Started)
            {
                // Once started, whitespace passes through unchanged and null becomes empty.
                return chunk ?? string.Empty;
            }

            // Pushing "\n", then " Hi", then " there" yields "", then "Hi", then " there".
            var content = (chunk ?? string.Empty).TrimStart();
            if (content.Length == 0)
            {
                return string.Empty;
            }

            // Whitespace-only chunks never start the gate.
            Started = true;
            return content;
        }

        /// <summary>
        /// Trims leading whitespace from a completed answer string, mirroring the per-chunk
        /// gate for the fallback paths where only the final text is available.
        /// </summary>
        public static string TrimLeading(string answer)
        {
            // Null becomes empty, matching Push.
            return answer?.TrimStart() ?? string.Empty;
        }
    }
}
