using System;
using System.Text;

namespace IF.Unity.Engine.Scripts
{
    // Makes untrusted text (a song title, album, track number, year, narrator, lyric) safe to draw WITHOUT removing
    // the words. Removing a line loses information, so a bracket is defused rather than deleted from
    // "M*A*S*H [Original Soundtrack]".
    public static class UntrustedText
    {
        /// <summary>U+200B ZERO WIDTH SPACE, which a renderer draws as nothing between two characters that are
        /// otherwise adjacent: the literal stays readable and the markup is gone.</summary>
        public const char Breaker = '\u200B';

        /// <summary>
        /// Removes zero-width, control and line or paragraph separator characters so the substance cannot hide
        /// behind them. Keeps new lines and tabs when asked: lyrics are read as lines, and collapsing them would
        /// be data loss.
        /// </summary>
        public static string StripInvisible(string text, bool keepLineBreaks = true)
        {
            // Null and empty come back unchanged, unlike ForPlainLabel, which turns null into
            // empty.
            if (string.IsNullOrEmpty(text)) return text;

            var builder = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                // Tab and newline are Control characters, so without this check they would be
                // removed with the rest.
                if (keepLineBreaks && (c == '\n' || c == '\t')) { builder.Append(c); continue; }

                var category = char.GetUnicodeCategory(c);
                if (category != System.Globalization.UnicodeCategory.LineSeparator
                    && category != System.Globalization.UnicodeCategory.ParagraphSeparator
                    && category != System.Globalization.UnicodeCategory.Control
                    && category != System.Globalization.UnicodeCategory.Format) builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// For a Text component that has rich text enabled and draws the result: the writer's punctuation out of
        /// interpretation, nothing removed. Angle brackets become Unicode look-alikes, so the substance is intact
        /// while no tag can be read from it.
        /// </summary>
        public static string ForRichText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // Both brackets are replaced, so neither "<" nor ">" survives; look-alikes keep the
            // text readable.
            return StripInvisible(text)
                .Replace("<", "‹")
                .Replace(">", "›")

                // A backslash sequence can build a rich-text tag at render time from pieces that held none.
                // A break after the backslash keeps the literal readable while it cannot be assembled.
                .Replace("\\", "\\" + Breaker);
        }

        /// <summary>
        /// For a label whose characters must all be kept: invisible characters still go, and each opening bracket
        /// and backslash is followed by the break so no markup can form.
        /// </summary>
        public static string ForPlainLabel(string text, bool keepLineBreaks = true)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // Keeps the real "<" and breaks it, unlike ForRichText, so copied text matches the
            // source apart from the breaker.
            return StripInvisible(text, keepLineBreaks).Replace("<", "<" + Breaker).Replace("\\", "\\" + Breaker);
        }
    }
}
