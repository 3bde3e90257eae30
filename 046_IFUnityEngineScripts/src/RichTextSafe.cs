namespace IF.Unity.Engine.Scripts
{
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Remote text (a title, a prompt link, an account id) is drawn in a Text that has rich text on, so a
    /// title of <c>&lt;size=9999&gt;X</c> breaks layout, and an unclosed <c>&lt;color&gt;</c> tints everything
    /// that follows. These make such text safe to show, and to write to a log, without stripping the words
    /// themselves.
    /// </summary>
    public static class RichTextSafe
    {
        /// <summary>Inserted after a bracket or a backslash, so no tag can form there.</summary>
        private const char TagBreaker = '\u200B';

        /// <summary>The ellipsis every call site wants, one place that stays right.</summary>
        public const string Ellipsis = "...";

        /// <summary>How long an account id or a link may be where it is only shown or logged.</summary>
        public const int IdDisplayLength = 64;

        /// <summary>How long a value may be where it is written to a log.</summary>
        public const int LogLength = 128;

        /// <summary>
        /// How much of the input may be examined for a short result, as a multiple of the length wanted. Long input
        /// still gets a long enough prefix to fill a line, then takes the ellipsis, which says it was cut.
        /// </summary>
        private const int ScanFactor = 8;

        /// <summary>
        /// The text without invisible or control characters and bounded in length, for logging; "&lt;null&gt;" for null.
        /// </summary>
        public static string LogValue(this string text, int maxLength = LogLength)
        {
            // Null is shown as a marker so a log line can tell null from empty.
            return text == null ? "<null>" : Plain(text, maxLength);
        }

        /// <summary>
        /// The writer's punctuation, only without anything that draws, targets or tints. Plain rather than
        /// stripped: a bracket removed from "M*A*S*H [Original Soundtrack]" removes the information.
        /// </summary>
        public static string Text(string text, int maxLength)
        {
            // Only the opening bracket and backslash are broken; with no "<" a closing ">" cannot
            // end a tag.
            return Plain(text, maxLength).Replace("<", "<" + TagBreaker).Replace("\\", "\\" + TagBreaker);
        }

        private static string Plain(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // Only a bounded prefix is examined, so very long input cannot stall a frame.
            var examined = (int)Math.Min(text.Length, Math.Max(0L, maxLength) * (long)ScanFactor);

            var builder = new StringBuilder(Math.Min(examined, Math.Max(0, maxLength)));

            var i = 0;
            // Stops once one character past maxLength is kept, which is enough to know a cut is
            // needed.
            for (; i < examined && builder.Length <= maxLength; i++)
            {
                var c = text[i];

                // Format (e.g. zero-width space), Control and line or paragraph separators: every one is either
                // invisible or a way to forge a log line's shape.
                var category = char.GetUnicodeCategory(c);
                if (category == UnicodeCategory.Format
                    || category == UnicodeCategory.Control
                    || category == UnicodeCategory.LineSeparator
                    || category == UnicodeCategory.ParagraphSeparator) continue;

                // Leading white space is skipped.
                if (builder.Length == 0 && char.IsWhiteSpace(c)) continue;

                builder.Append(c);
            }

            // Trim also removes trailing white space; leading space was skipped during the scan.
            var result = builder.ToString().Trim();

            // Cut with an ellipsis when too long or when not all of the input was examined.
            if (result.Length > maxLength || i < text.Length)
            {
                // With maxLength 10 the text is cut to 7 characters plus "...", giving 10; a
                // maxLength under 3 still yields "...".
                var cut = Math.Min(result.Length, Math.Max(0, maxLength - Ellipsis.Length));

                // Never leave a high surrogate stranded.
                if (cut > 0 && char.IsHighSurrogate(result[cut - 1])) cut--;

                result = result.Substring(0, cut).TrimEnd() + Ellipsis;
            }

            return result;
        }
    }
}
