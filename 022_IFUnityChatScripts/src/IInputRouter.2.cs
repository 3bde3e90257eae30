using System;
using System.Collections.Generic;

namespace IF.Unity.Chat.Scripts
{
    /// <summary>
    /// Routes input events from the JS side to the appropriate consumer:
    /// slash commands to registered handlers, plain text to a default
    /// handler. Registered commands are enumerable so callers can build
    /// autocomplete lists, help screens, etc.
    /// </summary>
    public interface IInputRouter
    {
        /// <summary>
        /// Register a slash command. Name is case-insensitive; stored
        /// without a leading slash. Re-registering overwrites.
        /// </summary>
        void RegisterCommand(string name, Action<string[]> handler, string? description = null);

        /// <summary>Snapshot of all currently registered commands.</summary>
        IReadOnlyList<ChatCommandInfo> Commands { get; }

        /// <summary>
        /// Route an inbound event. Returns true if the event was consumed
        /// (commands always; plain text via default handler).
        /// </summary>
        bool TryRoute(ChatEvent inputEvent);
    }
}
