namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Strips the non-spoken "control channels" a reasoning model emits — <c>&lt;thinking&gt;…&lt;/thinking&gt;</c>
    /// reasoning and <c>&lt;spoken&gt;</c> wrapper tags — so the assistant shows the user only what it says,
    /// never its own reasoning. The model writes this as literal text before its reply.
    /// <para>
    /// Streaming-safe: tags can split across chunks, so incomplete tags are held until they resolve, and a lone
    /// <c>&lt;</c> that does not start a known tag is passed through untouched. Never call <see cref="Flush"/>
    /// mid-stream — held partial tags are discarded, which would leak control channels if called early.
    /// </para>
    /// </summary>
    public sealed class AssistantChannelFilter
    {
        private const string ThinkingOpen = "<thinking>";
        private const string ThinkingClose = "</thinking>";
        private const string SpokenOpen = "<spoken>";
        private const string SpokenClose = "</spoken>";

        /// <summary>
        /// Order matters only for display; CouldStartATag checks every entry, so a new control tag
        /// must be added here as well as matched in Push.
        /// </summary>
        private static readonly string[] Tags = new[] { ThinkingOpen, ThinkingClose, SpokenOpen, SpokenClose };

        // A tool-driven turn appends its user-visible record of the tool activity to the stored reply text,
        // so a restored transcript shows what the assistant did. That record is bookkeeping, never spoken, and
        // begins with a distinctive bracketed sentence the model does not write itself.
        private const string ToolRecordStart = "[Tool calls made for this reply";

        /// <summary>
        /// Unemitted text that may still hold the start of a tag; carried between Push calls.
        /// </summary>
        private string _pending = string.Empty;
        private bool _inThinking;

        /// <summary>Drops held partial-tag state and resumes outside any thinking block, for a new response.</summary>
        public void Reset()
        {
            _pending = string.Empty;
            _inThinking = false;
        }

        /// <summary>Filters one streamed chunk, returning the visible text extracted so far.</summary>
        public string Push(string chunk)
        {
            if (!string.IsNullOrEmpty(chunk))
            {
                _pending += chunk;
            }

            var visible = new System.Text.StringBuilder();

            while (_pending.Length > 0)
            {
                if (_inThinking)
                {
                    // Case-insensitive, so "</THINKING>" also closes the block.
                    var close = IndexOf(_pending, ThinkingClose);
                    if (close < 0)
                    {
                        // Keep only a trailing partial "</thinking>" — everything before it is discarded.
                        _pending = TrailingPartialTag(_pending, ThinkingClose);
                        break;
                    }

                    // Text after the close tag stays pending and is scanned again from the top of
                    // the loop.
                    _pending = _pending[(close + ThinkingClose.Length)..];
                    _inThinking = false;
                    continue;
                }

                var lt = _pending.IndexOf('<');
                if (lt < 0)
                {
                    visible.Append(_pending);
                    _pending = string.Empty;
                    break;
                }

                // Everything before the first "<" is always visible, whatever follows it.
                visible.Append(_pending, 0, lt);
                var rest = _pending[lt..];

                if (StartsWith(rest, ThinkingOpen))
                {
                    _pending = rest[ThinkingOpen.Length..];
                    _inThinking = true;
                    continue;
                }

                // A stray close tag with no open block is dropped, not shown.
                if (StartsWith(rest, ThinkingClose))
                {
                    _pending = rest[ThinkingClose.Length..];
                    continue;
                }

                if (StartsWith(rest, SpokenOpen))
                {
                    _pending = rest[SpokenOpen.Length..];
                    continue;
                }

                if (StartsWith(rest, SpokenClose))
                {
                    _pending = rest[SpokenClose.Length..];
                    continue;
                }

                // Only reached when rest is shorter than some tag and is its prefix, e.g. "<thin";
                // a longer non-matching "<" falls through.
                if (CouldStartATag(rest))
                {
                    // Hold until confirmed — this "<" might be the start of a split control tag.
                    _pending = rest;
                    break;
                }

                // A genuine literal "<" (e.g. "x < y"). Emit it and move on.
                visible.Append('<');
                _pending = rest[1..];
            }

            return visible.ToString();
        }

        /// <summary>
        /// Releases held text at the end of a stream. Call once, only after the stream has finished — never
        /// mid-stream (see the type remarks). Held content inside an unclosed thinking block is dropped.
        /// </summary>
        public string Flush()
        {
            // A held prefix like "<spo" at stream end is dropped instead of shown, even though it
            // never became a tag.
            if (_inThinking || CouldStartATag(_pending))
            {
                _pending = string.Empty;
                return string.Empty;
            }

            var held = _pending;
            _pending = string.Empty;
            return held;
        }

        /// <summary>One-shot filter for a complete reply, as stored in history or persisted to disk.</summary>
        public static string Strip(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var filter = new AssistantChannelFilter();
            // Flush must follow Push so a complete reply ending in a partial tag or open thinking
            // block is resolved.
            return (filter.Push(text) + filter.Flush()).Trim();
        }

        /// <summary>
        /// Filter for text read back from a persisted transcript. Beyond the control channels it cuts off the
        /// appended tool-activity record, which is logged separately and never spoken.
        /// </summary>
        public static string ForRestoredTranscript(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Everything from the first tool-record marker onward is removed before tag stripping,
            // so thinking text after it never matters.
            var cut = text.IndexOf(ToolRecordStart, System.StringComparison.Ordinal);
            return Strip(cut < 0 ? text : text[..cut]);
        }

        private static bool StartsWith(string value, string tag) =>
            value.StartsWith(tag, System.StringComparison.OrdinalIgnoreCase);

        private static bool CouldStartATag(string value)
        {
            if (string.IsNullOrEmpty(value) || value[0] != '<')
            {
                return false;
            }

            foreach (var tag in Tags)
            {
                if (value.Length < tag.Length && tag.StartsWith(value, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static string TrailingPartialTag(string value, string tag)
        {
            // Tries longest suffix first, capped at tag length minus one since a full tag would
            // already have been found.
            for (var length = System.Math.Min(value.Length, tag.Length - 1); length > 0; length--)
            {
                var suffix = value[(value.Length - length)..];
                if (tag.StartsWith(suffix, System.StringComparison.OrdinalIgnoreCase))
                {
                    return suffix;
                }
            }

            return string.Empty;
        }

        private static int IndexOf(string value, string tag) =>
            value.IndexOf(tag, System.StringComparison.OrdinalIgnoreCase);
    }
}
