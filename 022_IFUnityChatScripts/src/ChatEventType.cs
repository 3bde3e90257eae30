/*
 * Splits the type names into those the host sends and those it receives. ChatEvent's factories
 * pass matching string literals instead of these constants, so renaming a constant here does not
 * change what those factories emit. SessionNew and SessionRestore have no factory on ChatEvent.
 */
namespace IF.Unity.Chat.Scripts
{
    /// <summary>
    /// Standard event-type strings carried on chat envelopes. The panel's
    /// shell dispatches on <c>type</c>, so these names are the contract.
    /// </summary>
    public static class ChatEventType
    {
        // ---- OUT (host → JS) ----
        public const string StreamingToken  = "StreamingToken";
        public const string StreamingEnd    = "StreamingEnd";
        public const string ThinkingStart   = "ThinkingStart";
        public const string ThinkingEnd     = "ThinkingEnd";
        public const string ToolCallStart   = "ToolCallStart";
        public const string ToolCallEnd     = "ToolCallEnd";
        public const string SpokenResponse  = "SpokenResponse";
        public const string UserEcho        = "UserEcho";
        public const string SessionNew      = "SessionNew";
        public const string SessionRestore  = "SessionRestore";
        public const string SessionInfo     = "SessionInfo";
        public const string Error           = "Error";
        public const string Interrupt       = "Interrupt";
        public const string SetScale        = "SetScale";
        /// <summary>
        /// Covers both ordinary and closing notices; only the payload's endsTurn flag distinguishes
        /// them.
        /// </summary>
        public const string Notice          = "Notice";
        public const string ImageAttached   = "ImageAttached";

        // ---- IN (JS → host) ----
        public const string UserInput       = "UserInput";
        public const string CommandInput    = "CommandInput";
        public const string Ready           = "Ready";
        public const string UIAction        = "UIAction";
        public const string PasteImage      = "PasteImage";
        public const string RemoveImage     = "RemoveImage";
        public const string OpenUrl         = "OpenUrl";
    }
}
