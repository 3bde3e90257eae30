/*
 * InputRouter sends each inbound ChatEvent to a callback chosen by its type. Command input goes to
 * a handler looked up by normalized name, user text goes to the required default handler, and
 * ready, image-paste and image-remove events go to optional callbacks. Commands must be registered
 * through RegisterCommand before they can be routed; it keeps the handler dictionary and the info
 * list in step. TryRoute returns false when no handler matches, an optional callback was not
 * supplied, or a needed payload field is missing.
 */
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
    public sealed class InputRouter : IInputRouter
    {
        /// <summary>
        /// The ordinal ignore-case comparer makes "Help" and "help" the same key, so both share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, Action<string[]>> _commands =
            new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ChatCommandInfo> _commandInfo = new List<ChatCommandInfo>();

        private readonly Action<string> _defaultHandler;
        private readonly Action? _imagePasteHandler;
        private readonly Action<string>? _imageRemoveHandler;
        private readonly Action? _readyHandler;

        public InputRouter(
            Action<string> defaultHandler,
            Action? imagePasteHandler = null,
            Action<string>? imageRemoveHandler = null,
            Action? readyHandler = null)
        {
            _readyHandler = readyHandler;
            // Only the default handler is required, and a null one throws. The other callbacks may
            // be null, which makes their event types go unconsumed.
            _defaultHandler = defaultHandler ?? throw new ArgumentNullException(nameof(defaultHandler));
            _imagePasteHandler = imagePasteHandler;
            _imageRemoveHandler = imageRemoveHandler;
        }

        public IReadOnlyList<ChatCommandInfo> Commands => _commandInfo;

        /// <summary>
        /// Register a slash command. Name is case-insensitive; stored
        /// without a leading slash. Re-registering overwrites.
        /// </summary>
        public void RegisterCommand(string name, Action<string[]> handler, string? description = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Command name required.", nameof(name));
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            var normalized = Normalize(name);
            _commands[normalized] = handler;
            // Removing before adding keeps one info entry per name. A re-registered command moves
            // to the end of the list with its new description, so the list stays in registration
            // order.
            _commandInfo.RemoveAll(c => string.Equals(c.Name, normalized, StringComparison.OrdinalIgnoreCase));
            _commandInfo.Add(new ChatCommandInfo(normalized, description));
        }

        /// <summary>
        /// Route an inbound event. Returns true if the event was consumed
        /// (commands always; plain text via default handler).
        /// </summary>
        public bool TryRoute(ChatEvent inputEvent)
        {
            if (inputEvent == null) return false;

            switch (inputEvent.Type)
            {
                case ChatEventType.CommandInput:
                    var cmd = inputEvent.PayloadAs<CommandInputPayload>();
                    if (cmd == null || string.IsNullOrWhiteSpace(cmd.Command))
                        return false;
                    // Normalizing here as well as at registration means "/Help" and " help" both
                    // find a command registered as "help".
                    if (_commands.TryGetValue(Normalize(cmd.Command), out var handler))
                    {
                        // Missing args become an empty array, so handlers never receive null.
                        handler(cmd.Args ?? Array.Empty<string>());
                        return true;
                    }
                    return false;

                case ChatEventType.UserInput:
                    var userInput = inputEvent.PayloadAs<UserInputPayload>();
                    // User input is always consumed; a missing payload or text is passed on as an
                    // empty string.
                    _defaultHandler(userInput?.Text ?? string.Empty);
                    return true;

                case ChatEventType.Ready:
                    if (_readyHandler == null) return false;
                    _readyHandler();
                    return true;

                case ChatEventType.RemoveImage:
                    if (_imageRemoveHandler == null) return false;
                    var removeImg = inputEvent.PayloadAs<RemoveImagePayload>();
                    // A blank or missing image id leaves the event unconsumed instead of calling
                    // the remove handler.
                    if (removeImg == null || string.IsNullOrWhiteSpace(removeImg.Id)) return false;
                    _imageRemoveHandler(removeImg.Id);
                    return true;

                case ChatEventType.PasteImage:
                    if (_imagePasteHandler == null) return false;
                    _imagePasteHandler();
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Trims, then strips only one leading slash: " //x " becomes "/x".
        /// </summary>
        private static string Normalize(string name)
        {
            name = name.Trim();
            if (name.StartsWith("/", StringComparison.Ordinal))
                name = name.Substring(1);
            return name;
        }
    }
}
