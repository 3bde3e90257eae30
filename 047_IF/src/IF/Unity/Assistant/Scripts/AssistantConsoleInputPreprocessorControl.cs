using System.Collections.Generic;
using System.Linq;
using QFSW.QC;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Runs before default-order scripts so Enter and paste are seen before the console handles
    /// them in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [RequireComponent(typeof(QuantumConsole))]
    public class AssistantConsoleInputPreprocessorControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        [SerializeField] private AssistantController _assistant;

        private QuantumConsole _console;
        private HashSet<string> _commandNames;
        private byte[] _pendingImagePng;

        protected override void OnEnable()
        {
            _console = GetComponent<QuantumConsole>();
            if (_assistant == null)
            {
                _assistant = FindFirstObjectByType<AssistantController>();
            }
            // The cache is built once; commands registered later are missed while the cache is
            // non-empty.
            RefreshCommandCache();
        }

        public void Update()
        {
            if (_console == null || !_console.IsActive)
            {
                return;
            }

            var ctrl = InputHelper.GetKey(KeyCode.LeftControl) ||
                       InputHelper.GetKey(KeyCode.RightControl) ||
                       InputHelper.GetKey(KeyCode.LeftCommand) ||
                       InputHelper.GetKey(KeyCode.RightCommand);

            // Ctrl+V / Cmd+V: intercept image paste before Unity consumes the event
            if (ctrl && InputHelper.GetKeyDown(KeyCode.V) && ClipboardImageCapture.HasImage())
            {
                var png = ClipboardImageCapture.GetImageAsPng();
                if (png != null && png.Length > 0)
                {
                    _pendingImagePng = png;

                    // Append [image] marker to console input if not already there
                    var current = _console.Input ?? "";
                    // Repeated pastes replace the held image but add only one marker.
                    if (!current.Contains("[image]"))
                    {
                        _console.OverrideConsoleInput(current + (current.Length > 0 ? " " : "") + "[image]");
                    }

                    Debug.Log($"<color=#00FF88>[Paste]</color> Captured clipboard image ({png.Length:N0} bytes)");
                    // Returning skips the Enter check for this frame.
                    return;
                }
            }

            if (InputHelper.GetKeyDown(KeyCode.Return) || InputHelper.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Shift+Enter inserts a newline instead of submitting.
                if (InputHelper.GetKey(KeyCode.LeftShift) || InputHelper.GetKey(KeyCode.RightShift))
                {
                    _console.OverrideConsoleInput(_console.Input + "\n");
                }
                else
                {
                    ProcessInput();
                }
            }
        }

        public void InvokeCommand() => ProcessInput();

        /// <summary>
        /// Puts <paramref name="utterance"/> in the terminal's input line, for the user to read and send. Idempotent: opens the
        /// terminal and writes the line, overwriting whatever they had typed but not yet sent. Never sends.
        /// </summary>
        public void PrefillForUser(string utterance)
        {
            if (string.IsNullOrWhiteSpace(utterance))
            {
                return;
            }

            if (_console == null)
            {
                return;
            }

            if (!_console.IsActive)
            {
                _console.Activate();
            }

            _console.OverrideConsoleInput(utterance);
        }

        private void ProcessInput()
        {
            var input = _console.Input;

            // Allow submit with just an image and no text
            if (string.IsNullOrWhiteSpace(input) && _pendingImagePng == null)
            {
                return;
            }

            input = (input ?? "").Trim();

            // Strip leading "/" — users may type "/sound" or "sound" interchangeably
            var commandCandidate = input;
            if (commandCandidate.StartsWith("/"))
            {
                commandCandidate = commandCandidate[1..];
            }

            // Any held image forces the chat redirect, even if the text names a command.
            if (_pendingImagePng == null && IsCommand(commandCandidate))
            {
                // Normalize so the underlying QC parser sees a bare command name
                if (input.StartsWith("/"))
                {
                    // Only one leading slash is removed; "//x" keeps one.
                    _console.OverrideConsoleInput(input[1..]);
                }
                _console.InvokeCommand();
                return;
            }

            // Natural language and attachments belong to the chat panel's pipeline; the console is for logs
            // and commands. Say so instead of silently eating the message.
            _pendingImagePng = null;
            var name = _assistant != null && !string.IsNullOrWhiteSpace(_assistant.Name) ? _assistant.Name : "The assistant";
            Debug.Log($"<color=#888888>{name} lives in the chat panel now — open it with the chat button. This console is for logs and commands.</color>");
            _console.OverrideConsoleInput(string.Empty);
        }

        private void RefreshCommandCache()
        {
            _commandNames = new HashSet<string>(
                QuantumConsoleProcessor.GetAllCommands()
                    .Select(c => c.CommandName.ToLowerInvariant())
            );
        }

        /// <summary>
        /// Matches only the first space-separated token, lowercased, against lowercased command
        /// names.
        /// </summary>
        private bool IsCommand(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            if (_commandNames == null || _commandNames.Count == 0)
            {
                // Refreshes when empty, covering commands that were not yet registered at
                // OnEnable.
                RefreshCommandCache();
            }

            var firstToken = input.Split(' ')[0].ToLowerInvariant();
            return _commandNames.Contains(firstToken);
        }
    }
}
