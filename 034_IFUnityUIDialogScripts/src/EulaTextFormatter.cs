using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Turns the EULA's markdown into the markup the dialog's text box draws.
///
/// The agreement is ordinary markdown: "# " and "## " headings, "- " lists, blank lines
/// between paragraphs, and sentences wrapped one per line.
///
/// What this draws: blank-line-separated paragraphs, each line on its own, with headings in bold
/// and a little larger, and "- " items as bullets. Everything else is shown as it comes;
/// <c>**bold**</c> and <c>`code`</c> are unwrapped, since they would otherwise show their
/// asterisks and backticks; and a <c>&lt;</c> is guarded, since TextMesh Pro reads one as the
/// start of a tag.
///
/// What it costs: <b>italics</b> arrive unmarked, and so do links, block quotes and tables.
/// </summary>
/// <example>
/// Inputs: <see cref="Format"/> takes the text asset's text; the text box has Rich Text on.
///
/// Outputs: the pieces to hand to the body's instances, one per text box.
/// </example>
namespace IF.Unity.UI.Dialog.Scripts
{
    /// <summary>
    /// Converts markdown to TextMesh Pro markup, split into the pieces the text boxes take one
    /// each.
    /// </summary>
    public class EulaTextFormatter
    {
        /// <summary>Heading sizes per hash level, levels beyond the list reusing its last.</summary>
        public int[] HeadingSizePercent { get; set; } = new[] { 150, 125, 110 };

        /// <summary>
        /// Longest chunk, in characters. A paragraph that will not fit beside the chunk so far
        /// starts a new one; a paragraph is never split.
        /// </summary>
        public int MaxCharactersPerChunk { get; set; } = 4000;

        /// <summary>
        /// Trailing hashes after a heading's text are dropped, as in "## Terms ##", giving "Terms".
        /// </summary>
        private static readonly Regex Heading = new Regex(@"^(?<level>#{1,6})[ \t]+(?<text>.*?)[ \t]*#*[ \t]*$");
        /// <summary>
        /// A line of three or more dashes, spaces allowed between, is a rule and draws as an empty
        /// line.
        /// </summary>
        private static readonly Regex Rule = new Regex(@"^[ \t]*(-[ \t]*){3,}$");
        /// <summary>
        /// The indent is captured so nested items keep their depth before the bullet.
        /// </summary>
        private static readonly Regex Bullet = new Regex(@"^(?<indent>[ \t]*)[-*][ \t]+");
        /// <summary>
        /// Lazy, so "**a** and **b**" bolds two spans instead of one from the first pair to the
        /// last.
        /// </summary>
        private static readonly Regex Bold = new Regex(@"\*\*(?<text>.+?)\*\*");
        private static readonly Regex Code = new Regex(@"`(?<text>[^`]+)`");

        /// <summary>
        /// Converts the whole document to chunks, one per text box.
        /// </summary>
        /// <example>
        /// Input: <c>"# Terms\n"</c>.
        ///
        /// Expected output: <c>{"&lt;size=150%&gt;&lt;b&gt;Terms&lt;/b&gt;&lt;/size&gt;"}</c>, one chunk.
        /// </example>
        public IReadOnlyList<string> Format(string markdown)
        {
            var chunks = new List<string>();
            if (string.IsNullOrEmpty(markdown))
            {
                return chunks;
            }

            // Windows and old Mac line endings are folded to "\n" first, so a "\r" never lingers
            // in the text.
            string[] lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            StringBuilder chunk = new StringBuilder();
            StringBuilder paragraph = new StringBuilder();

            void EndParagraph()
            {
                if (paragraph.Length == 0)
                {
                    return;
                }

                // A paragraph that will not fit after the chunk so far begins a new one. A
                // paragraph longer than the limit rides on alone.
                if (chunk.Length > 0 && chunk.Length + paragraph.Length > this.MaxCharactersPerChunk)
                {
                    // The trailing blank lines that ended the last paragraph are trimmed so a box
                    // does not end in empty space.
                    chunks.Add(chunk.ToString().TrimEnd('\n'));
                    chunk.Clear();
                }

                chunk.Append(paragraph);
                paragraph.Clear();
            }

            foreach (string line in lines)
            {
                // Indentation survives on the line itself, so that lists keep their structure.
                if (line.Trim().Length == 0)
                {
                    // The blank line is kept in the paragraph so paragraphs stay separated inside
                    // a chunk.
                    paragraph.Append('\n');
                    EndParagraph();
                }
                else
                {
                    paragraph.Append(this.FormatLine(line)).Append('\n');
                }
            }

            EndParagraph();
            if (chunk.Length > 0)
            {
                chunks.Add(chunk.ToString().TrimEnd('\n'));
            }

            return chunks;
        }

        /// <summary>
        /// Converts one line to markup.
        /// </summary>
        /// <example>
        /// Input: <c>"## Licensee Obligations (End-User Compliance — Binding)"</c>.
        ///
        /// Expected output: <c>"&lt;size=125%&gt;&lt;b&gt;Licensee Obligations (End-User Compliance — Binding)&lt;/b&gt;&lt;/size&gt;"</c>.
        /// </example>
        public string FormatLine(string line)
        {
            if (Rule.IsMatch(line))
            {
                return string.Empty;
            }

            Match heading = Heading.Match(line);
            if (heading.Success)
            {
                int level = heading.Groups["level"].Value.Length;
                // Level 1 takes the first size; levels past the list, such as 4 to 6 with three
                // sizes, take the last, 110.
                int size = this.HeadingSizePercent[System.Math.Min(level, this.HeadingSizePercent.Length) - 1];

                // Inline markup runs on the text before the tags are added, so it never guards them.
                return "<size=" + size + "%><b>" + FormatInline(heading.Groups["text"].Value) + "</b></size>";
            }

            Match bullet = Bullet.Match(line);
            if (bullet.Success)
            {
                return bullet.Groups["indent"].Value + "• " + FormatInline(line.Substring(bullet.Length));
            }

            return FormatInline(line);
        }

        /// <summary>
        /// Unwraps <c>`code`</c>, bolds <c>**bold**</c>, and guards every <c>&lt;</c> in the text.
        /// TextMesh Pro treats a <c>&lt;</c> as the start of a tag and would hide its text.
        /// </summary>
        private static string FormatInline(string text)
        {
            // Done before bold and code so the added tags are not themselves guarded.
            string result = text.Replace("<", "<noparse><</noparse>");

            // Code spans are unwrapped first.
            result = Code.Replace(result, m => m.Groups["text"].Value);

            // Italics arrive unmarked; a lone `*` is shown as it is.
            return Bold.Replace(result, m => "<b>" + m.Groups["text"].Value + "</b>");
        }
    }
}
