using System.Collections.Generic;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Splits a text blob into chunks no larger than a given size, so a long log entry can be
    /// sent whole in several messages instead of being dropped for being oversized.
    ///
    /// Chunk boundaries bias to the last newline within the window, so a chunk rarely cuts a line
    /// in half.
    /// </summary>
    public static class LogTextChunker
    {
        /// <summary>
        /// Yields <paramref name="text"/> in pieces of at most <paramref name="maxSize"/>
        /// characters. Null, empty or already-fitting text is yielded whole, as is any text
        /// when <paramref name="maxSize"/> is not positive.
        /// </summary>
        public static IEnumerable<string> Split(string text, int maxSize)
        {
            // A null text yields a single null element, not an empty sequence.
            if (string.IsNullOrEmpty(text) || maxSize <= 0 || text.Length <= maxSize)
            {
                yield return text;
                yield break;
            }

            int start = 0;
            while (start < text.Length)
            {
                int remaining = text.Length - start;
                if (remaining <= maxSize)
                {
                    yield return text.Substring(start);
                    yield break;
                }

                // Prefer to end a chunk at a line break inside the window, so a chunk rarely cuts a
                // line in half — easier to follow a console log. The break character is kept. If no
                // newline lies in the window, fall back to a hard cut at the maximum size.
                int window = start + maxSize; // exclusive end of the candidate chunk
                // Searches backward from window - 1 over maxSize characters, which covers indices
                // start through window - 1.
                int newline = text.LastIndexOf('\n', window - 1, maxSize);
                // With "ab\ncdef" and maxSize 4, the newline at 2 cuts "ab\n", then "cdef". A
                // newline at start itself is ignored and a hard cut is used.
                int length = newline > start ? newline - start + 1 : maxSize;

                yield return text.Substring(start, length);
                // The length is always at least 1, so the loop always advances.
                start += length;
            }
        }
    }
}
