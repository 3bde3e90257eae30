using System.Linq;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// The words <see cref="WorkspaceAssistantControl.BeginConversationSwitch"/> puts into
    /// the chat — how a switch begins, how it finishes, and what the destination is called.
    /// </summary>
    public static class ConversationSwitchText
    {
        /// <summary>
        /// A longer name is cut at 64 kept characters before trimming. For example, 70 letters
        /// become 64.
        /// </summary>
        private const int MaxNameLength = 64;

        public const string NewConversationNote = "The user just switched to this workspace from another conversation. Its messages are not available here, so do not guess at them. You can switch workspaces with OpenConversation.";

        public const string CarriedConversationNote = "The user just switched to this workspace and the conversation came with them. Its recent messages are in your history, said in another workspace; older ones may be gone. You can switch workspaces with OpenConversation.";

        /// <summary>
        /// The destination's name, reduced to letters, digits, '-', '_', '.' and spaces,
        /// capped in length and trimmed.
        /// </summary>
        public static string CleanName(string name)
        {
            var cleaned = new string((name ?? string.Empty)
                .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == ' ')
                .Take(MaxNameLength)
                .ToArray()).Trim();

            // If nothing survives cleaning, the result still reads as a phrase, for example "Now
            // in the the requested workspace."
            return cleaned.Length > 0 ? cleaned : "the requested";
        }

        /// <summary>
        /// The destination's caption once it has rendered, and how many queued messages
        /// were not sent.
        /// </summary>
        public static string Moved(string name, int unsentMessages, bool leftBehind = false)
        {
            // The raw name is never put into chat text. It always passes through CleanName first.
            var moved = "Now in the " + CleanName(name) + " workspace.";

            if (leftBehind)
            {
                moved += " The conversation stayed behind, because your message did not name this workspace.";
            }

            // Negative counts fall into the plural branch, for example "-1 queued messages were
            // not sent."
            return unsentMessages switch
            {
                0 => moved,
                1 => moved + " 1 queued message was not sent.",
                _ => $"{moved} {unsentMessages} queued messages were not sent.",
            };
        }

        /// <summary>The user moved elsewhere before the switch landed.</summary>
        public static string Cancelled(string name)
            => "Switch to the " + CleanName(name) + " workspace cancelled.";

        /// <summary>
        /// The switch to the destination could not be made.
        /// </summary>
        public static string Failed(string name)
            => "Could not switch to the " + CleanName(name) + " workspace.";
    }
}
