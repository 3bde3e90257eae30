using System.Text;
using System.Text.RegularExpressions;

namespace Scenes.Grid.Scenes.Process.Scripts.Demo;

/// <summary>
/// Cleans side-table cell text and wraps it so the renderer shows it as literal characters.
/// </summary>
public sealed class DemoCellText
{
    /// <summary>
    /// The truncation mark.
    /// </summary>
    private const string Ellipsis = "\u2026";

    /// <summary>
    /// Opens the literal-display guard.
    /// </summary>
    private const string NoParseOpen = "<noparse>";

    /// <summary>
    /// Closes the literal-display guard.
    /// </summary>
    private const string NoParseClose = "</noparse>";

    /// <summary>
    /// A closing guard tag inside the value. <see cref="Escape"/> breaks it with a zero-width space, so a cell that holds a raw
    /// <c>&lt;/noparse&gt;</c> cannot end its own guard early.
    /// </summary>
    private static readonly Regex EmbeddedNoParseClose = new Regex(@"</(\s*noparse)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Drops control characters, turns tabs into spaces, and truncates the value so the display is bounded.
    /// </summary>
    /// <param name="value">The raw cell or title token.</param>
    /// <param name="maxChars">The most characters kept; zero disables truncation.</param>
    /// <returns>Display-safe text.</returns>
    public string Clean(string value, int maxChars)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        StringBuilder kept = new StringBuilder(value.Length);
        foreach (char ch in value)
        {
            // A tab becomes a space before the control-character filter, which would otherwise
            // drop it.
            if (ch == '\t')
            {
                kept.Append(' ');
            }
            else if (!char.IsControl(ch) && ch != '\uFEFF')
            {
                kept.Append(ch);
            }
        }

        string clean = kept.ToString().Trim();

        if (maxChars <= 0 || clean.Length <= maxChars)
        {
            return clean;
        }

        // The ellipsis counts toward maxChars. For example, maxChars 10 keeps 9 characters plus
        // the ellipsis; maxChars 1 gives only the ellipsis.
        int keep = maxChars - Ellipsis.Length;
        if (keep <= 0)
        {
            return Ellipsis;
        }

        // Stepping back one character avoids splitting a surrogate pair, so the kept text never
        // ends on half a character.
        if (char.IsHighSurrogate(clean[keep - 1]))
        {
            keep--;
        }

        return clean.Substring(0, keep).TrimEnd() + Ellipsis;
    }

    /// <summary>
    /// Wraps a clean value so the renderer displays it as literal characters: no embedded tag runs, or interprets additional markup.
    /// </summary>
    /// <param name="value">A cleaned cell or title token.</param>
    /// <returns>The value inside a <c>noparse</c> guard.</returns>
    public string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // A zero-width space after "</" breaks any embedded closing tag, including one with spaces
        // or a different case, so the value cannot end its own guard.
        return NoParseOpen + EmbeddedNoParseClose.Replace(value, "</\u200B$1") + NoParseClose;
    }
}
