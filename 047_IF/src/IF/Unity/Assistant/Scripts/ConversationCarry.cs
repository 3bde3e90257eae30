using System.Collections.Generic;
using System.Linq;
using IF.AI.Assistant.Abstractions;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Which of the previous conversation belongs to the new train.
    ///
    /// Switching workspaces no longer throws the conversation away. It follows the
    /// user, and the new train receives what was said, not what the previous train's
    /// tools and prompts produced.
    /// </summary>
    public static partial class ConversationCarry
    {
        // Where the tool-call banner a reply carries begins. It is cut off before the
        // reply is carried to the new train.
        private const string ToolRecordStart = "\n\n[Tool calls made for this reply";

        // A space name shorter than this does not count as detection, because the
        // names are plain English as well as machine names.
        private const int ShortestName = 3;

        /// <summary>
        /// Did the person say, in their most recent message, which space they are
        /// talking about — by its name or by its id?
        /// </summary>
        public static bool UserNamed(IReadOnlyList<ChatMessage>? history, string? name, string? id)
        {
            // The last UserMessage, not the last chat line. An assistant message
            // cannot name anything the user is going to do.
            var words = history?.LastOrDefault(m => m.Role == ChatRole.User)?.Content;
            // No user message, or one with empty text, names nothing, so the conversation is
            // treated as not following the user.
            if (string.IsNullOrEmpty(words))
            {
                return false;
            }

            // Both sides are squeezed the same way, so the match does not depend on whatever
            // Squeeze removes from either side.
            var squeezed = Squeeze(words);
            return Names(squeezed, name) || Names(squeezed, id);
        }

        /// <summary>
        /// The part of <paramref name="history"/> that came after <paramref name="anchor"/>.
        ///
        /// The anchor is looked up by reference, from the end of the history backwards.
        /// When it is not found, the whole history is returned.
        /// </summary>
        public static IEnumerable<ChatMessage> SinceEntry(IReadOnlyList<ChatMessage> history, ChatMessage anchor)
        {
            var anchorAt = -1;
            // Searching from the end finds the latest occurrence of the anchor, and the loop stops
            // at the first hit.
            for (var i = history.Count - 1; i >= 0 && anchorAt < 0; i--)
            {
                if (ReferenceEquals(history[i], anchor))
                {
                    anchorAt = i;
                }
            }

            // When the anchor is absent, anchorAt stays -1 and Skip(0) returns the whole history,
            // not an empty one.
            return history.Skip(anchorAt + 1);
        }

        /// <summary>
        /// What was actually said: user messages with text, and assistant replies
        /// without their tool banner. Assistant replies before the first user message
        /// are left out, and every other role is dropped.
        /// </summary>
        public static List<ChatMessage> Spoken(IEnumerable<ChatMessage> messages)
        {
            var spoken = new List<ChatMessage>();
            foreach (var message in messages)
            {
                // User messages with empty text are dropped, but they still end the check for a
                // leading assistant reply only once one has been added.
                if (message.Role == ChatRole.User)
                {
                    if (!string.IsNullOrEmpty(message.Content))
                    {
                        spoken.Add(ChatMessage.User(message.Content!));
                    }
                    continue;
                }

                // Assistant replies only count once a user line has been kept, so a greeting or a
                // prompt-driven opening is not carried.
                if (message.Role == ChatRole.Assistant && spoken.Count > 0)
                {
                    // A reply that is nothing but the tool banner becomes empty here and is
                    // dropped below.
                    var content = WithoutToolRecord(message.Content);
                    if (!string.IsNullOrEmpty(content))
                    {
                        spoken.Add(ChatMessage.Assistant(content!));
                    }
                }
            }

            return spoken;
        }

        /// <summary>
        /// Hands the carried conversation to the new train without disturbing what it
        /// already knows: the carry is appended to the train's own history, and nothing
        /// is sent.
        /// </summary>
        public static void Into(IAssistant train, IReadOnlyList<ChatMessage> carried)
        {
            if (train == null)
            {
                throw new System.ArgumentNullException(nameof(train));
            }

            // Both the existing history and the conversation id are kept, and the carry goes at
            // the end, so the new train's own context comes first.
            train.RestoreHistory(train.History.Concat(carried).ToList(), train.ConversationId);
        }

        private static bool Names(string words, string? name)
        {
            var squeezed = Squeeze(name);
            // A name or id that squeezes to fewer than three characters never matches, so a null
            // or empty name is never detected.
            return squeezed.Length >= ShortestName && words.Contains(squeezed);
        }

        private static string Squeeze(string? text) =>
            new string((text ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        private static string WithoutToolRecord(string? text)
        {
            var end = (text ?? string.Empty).IndexOf(ToolRecordStart, System.StringComparison.Ordinal);
            // With null text, IndexOf runs on the empty string and returns -1, so null is passed
            // back unchanged.
            return end < 0 ? text! : text!.Substring(0, end);
        }
    }
}
