/*
 * Runs a voice-and-chat assistant inside a Unity scene: typed chat from the browser bridge,
 * console commands and recognized speech all become prompts that are queued and sent, one turn at
 * a time, to the backend shell. A single coroutine drains the multimodal queue before the text
 * queue and waits for each turn's streaming reply. That reply is printed to the console sentence
 * by sentence, mirrored to the browser as filtered tokens and, when unmuted, spoken through a
 * parallel speech-queue coroutine. Errors and status notices raised during a turn are queued and
 * delivered from Update. The shell and bridge come in through SetShell and SetBridge; a turn
 * started with no shell logs an error and ends at once. Per-turn tool and retry counters, zeroed
 * as each reply begins, decide what is said when a turn returns no text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Session;
using IF.AI.Assistant.Client.Unity;
using IF.Unity.Chat.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Growl.Scripts;
using QFSW.QC;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Both speech proxies are fetched with GetComponent in OnEnable and dereferenced directly in
    /// Stop, Mute, Unmute and CanSpeechToTextListen; these attributes make Unity add them alongside
    /// this component.
    /// </summary>
    [RequireComponent(typeof(Proxy.SpeechToTextControl))]
    [RequireComponent(typeof(Proxy.TextToSpeechControl))]
    public class AssistantController : StrictMonoBehaviour, IF.AI.Assistant.Abstractions.Speech.ISpeechControl, IUpdateBehaviour
    {
        /// <summary>
        /// Hex colors for Unity rich-text console lines: user input, reply text, the thinking
        /// stream and markers, the spoken stream and markers, and tool start and finish lines.
        /// </summary>
        private const string UserColor = "#66DDFF";
        private const string AssistantColor = "#AAFFAA";
        private const string ThinkingColor = "#FFD700";
        private const string SpeakingColor = "#FF88FF";
        private const string ToolColor = "#FFCC66";
        /// <summary>
        /// Upper bound, in characters, for one console entry; LogChunked cuts to fit it and it is
        /// passed as the piece size to LogTextChunker.Split.
        /// </summary>
        private const int MaxLogSize = 8000;
        /// <summary>
        /// Shown as an error when a turn is cancelled by something other than its own token; see
        /// LineAfterCancel. The name in it is fixed text and does not follow Name.
        /// </summary>
        internal const string TimeoutLine = "Tessa can't answer right now. Try again in a minute.";

        #region Inspector Settings

        /// <summary>
        /// Used in console labels and growl messages, and as the display name whenever the session
        /// identity gives none or the generic one.
        /// </summary>
        public string Name = "Tessa";

        /// <summary>
        /// FormerlySerializedAs makes values serialized under the name Purpose load into this
        /// field.
        /// </summary>
        [TextArea(5, 50)]
        [FormerlySerializedAs("Purpose")]
        public string PlaceBrief = "";

        /// <summary>
        /// Spoken lines for mute, unmute, new session and restored session; a blank value skips the
        /// spoken line. NewChatResponse and SessionRestoredResponse are spoken only while unmuted.
        /// </summary>
        public string MutedResponse = "I'll go on into silent mode and wait for you to wake me up by saying `unmute`.";
        public string UnmutedResponse = "How may I help?";
        public string NewChatResponse = "Our prior conversation has been cleared. I'm ready to begin.";
        public string SessionRestoredResponse = "Welcome back. I remember our last conversation.";

        /// <summary>
        /// The assistant starts muted: recognized speech is ignored except for unmute phrases, and
        /// replies take the text-only path until Unmute runs.
        /// </summary>
        private bool _isMuted = true;

        #endregion

        #region Unity Bootstrap Events

        /// <summary>
        /// OnProcessing fires as each turn begins, OnProcessedEvent with the reply text,
        /// OnErrorEvent from Update when a queued error is handled, OnStopped from Stop and
        /// InterruptSpeech, and OnQueueChanged with a pending count.
        /// </summary>
        public ReadyEvent OnReady = new ReadyEvent();
        public MutedEvent OnMuted = new MutedEvent();
        public ProcessingEvent OnProcessing = new ProcessingEvent();
        public ProcessedEvent OnProcessedEvent = new ProcessedEvent();
        public ErrorEvent OnErrorEvent = new ErrorEvent();
        public StoppedEvent OnStopped = new StoppedEvent();
        public QueueChangedEvent OnQueueChanged = new QueueChangedEvent();

        #region public class Event definitions

        /// <summary>
        /// Serializable UnityEvent subclasses, so the Inspector can show and persist listeners for
        /// the generic event types.
        /// </summary>
        [Serializable]
        public class ReadyEvent : UnityEvent { }

        [Serializable]
        public class MutedEvent : UnityEvent<bool> { }

        [Serializable]
        public class ProcessingEvent : UnityEvent { }

        [Serializable]
        public class ProcessedEvent : UnityEvent<string> { }

        [Serializable]
        public class ErrorEvent : UnityEvent<string> { }

        [Serializable]
        public class StoppedEvent : UnityEvent { }

        [Serializable]
        public class QueueChangedEvent : UnityEvent<int> { }

        #endregion

        #endregion

        #region Properties and Inspector

        public UnityShell Shell => _shell;
        public Proxy.SpeechToTextControl SpeechToText => _speechToText;
        public Proxy.TextToSpeechControl TextToSpeech => _textToSpeech;

        /// <summary>
        /// Reports false when no speech proxy has been fetched yet, as before OnEnable.
        /// </summary>
        public bool IsSpeaking => _textToSpeech?.IsSpeaking ?? false;
        public bool IsMuted => _isMuted;
        public bool IsVoiceAvailable => _textToSpeech != null && _speechToText != null;
        public bool IsProcessing => _isProcessing;
        /// <summary>
        /// Counts text prompts only; multimodal turns waiting in their own queue are not included.
        /// </summary>
        public int QueueCount => _promptQueue.Count;

        private UnityShell _shell;
        /// <summary>
        /// Concurrent queues, because errors and notices are enqueued by the async turn code while
        /// Update drains them; text and multimodal prompts are kept apart so the queue coroutine
        /// can take multimodal first.
        /// </summary>
        private readonly ConcurrentQueue<string> _promptQueue = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<List<ContentPart>> _multimodalQueue = new ConcurrentQueue<List<ContentPart>>();
        private readonly ConcurrentQueue<string> _errorQueue = new ConcurrentQueue<string>();

        // Status lines for the user, delivered on the main thread in Update. The bool is whether
        // the line ends the turn.
        private readonly ConcurrentQueue<(string Text, bool EndsTurn)> _noticeQueue =
                new ConcurrentQueue<(string, bool)>();
        /// <summary>
        /// Clipboard images waiting for the next chat message, kept as three parallel lists where
        /// one index holds one image's bytes, id and preview; every add and remove touches all
        /// three.
        /// </summary>
        private readonly List<byte[]> _pendingImages = new List<byte[]>();
        private readonly List<string> _pendingImageIds = new List<string>();
        private readonly List<string> _pendingImagePreviews = new List<string>();
        /// <summary>
        /// _processingCts is replaced for each turn and cancelled by Stop; _speechCts is linked to
        /// it, so cancelling a turn also silences its speech, while cancelling only _speechCts
        /// leaves the turn running.
        /// </summary>
        private CancellationTokenSource _processingCts;
        private CancellationTokenSource _speechCts;
        private Proxy.SpeechToTextControl _speechToText;
        private Proxy.TextToSpeechControl _textToSpeech;
        /// <summary>
        /// Seconds since text-to-speech last reported speaking; grown each frame in Update, reset
        /// by OnTTSSpoke, and compared with the recognizer's SilenceDuration in
        /// CanSpeechToTextListen.
        /// </summary>
        private float _timeSinceLastSpeech;
        /// <summary>
        /// True from the moment the queue coroutine dequeues a turn until the queue is drained,
        /// Stop runs or the component is disabled; AtTurnEnd reads it to decide whether to hold an
        /// action.
        /// </summary>
        private volatile bool _isProcessing;
        /// <summary>
        /// Holds an action given to AtTurnEnd while a turn runs; released after each turn in
        /// ProcessQueueCoroutine and discarded by Stop and DiscardHeldSwitch.
        /// </summary>
        private HeldSwitch _heldSwitch = new HeldSwitch();
        /// <summary>
        /// Tells the speech-queue coroutine that no more sentences will arrive for this turn; set
        /// false when a speaking turn starts and true once its stream has ended.
        /// </summary>
        private volatile bool _speechProcessingComplete;
        /// <summary>
        /// Records whether the shell streamed any spoken text this turn; when it did not, the whole
        /// reply is queued for speech as one piece.
        /// </summary>
        private volatile bool _spokenContentReceived;
        // How many tools ran in this turn; tells an empty turn that ran tools apart from one
        // that ran none.
        private volatile int _toolsInvokedThisTurn;

        // How many of this turn's tools were client-side directives.
        private volatile int _directiveToolsInvokedThisTurn;

        // Failed backend attempts in this turn; the first one posts a notice into the chat.
        private volatile int _backendRetriesThisTurn;
        /// <summary>
        /// The running queue coroutine, or null when none runs; every entry point starts one only
        /// when this is null.
        /// </summary>
        private Coroutine _queueCoroutine;
        /// <summary>
        /// Filters streamed text down to its visible part before it is sent to the browser; reset
        /// at the start of each reply.
        /// </summary>
        private readonly AssistantChannelFilter _channelFilter = new AssistantChannelFilter();
        private IBrowserBridge _bridge;
        private IInputRouter _inputRouter;
        /// <summary>
        /// The current subscription to the bridge's inbound events, disposed before a new one is
        /// made in SetBridge and in OnDisable.
        /// </summary>
        private IDisposable _bridgeSubscription;
        /// <summary>
        /// Guards the one-time wiring of lifecycle listeners to the bridge, so a second SetBridge
        /// does not add duplicates.
        /// </summary>
        private bool _bridgeEventsWired;
        private ChatSessionIdentity _sessionIdentity;
        /// <summary>
        /// Set by the first SetShell so the previous session is restored only once, even if the
        /// shell is replaced later.
        /// </summary>
        private bool _shellInitialized;

        /// <summary>
        /// Raised when the conversation identity changes.
        /// </summary>
        public event Action<ChatSessionIdentity> SessionIdentityChanged;

        /// <summary>
        /// Raised after a new session has cleared the conversation.
        /// </summary>
        public event Action SessionCleared;

        /// <summary>
        /// Raised when a tool begins.
        /// </summary>
        public event Action<string, string> ToolCallStarted;

        /// <summary>
        /// Raised when a tool finishes.
        /// </summary>
        public event Action<string, string> ToolCallFinished;

        /// <summary>
        /// Post a system notice into the in-browser chat (download link, etc.).
        /// </summary>
        public void PostNotice(string text)
        {
            // Empty text, or a notice posted before any bridge is attached, is dropped without a
            // message.
            if (!string.IsNullOrEmpty(text) && _bridge != null)
            {
                _bridge.Send(ChatEvent.Notice(text));
            }
        }
        /// <summary>
        /// Queue for the current turn's spoken sentences; non-null only while a speaking reply
        /// streams, so spoken text arriving outside that window is logged but not queued.
        /// </summary>
        private ConcurrentQueue<string> _activeSpeechQueue;
        /// <summary>
        /// Handlers built once and kept, so SetShell can unsubscribe the very same delegate
        /// instances from a replaced shell.
        /// </summary>
        private Action<string> _onThinkingHandler;
        private Action<string> _onSpokenHandler;

        protected override void OnEnable()
        {
            // Without an AssistantBootstrapper the component stays inert: no speech wiring, no
            // ready event and no queue restart.
            Debug.Log("Enabling " + Name);
            if (!TryGetComponent<AssistantBootstrapper>(out _))
            {
                Debug.LogError($"There is no AssistantBootstrapper defined. {Name} will not be enabled.");
                return;
            }

            _speechToText = GetComponent<Proxy.SpeechToTextControl>();
            _textToSpeech = GetComponent<Proxy.TextToSpeechControl>();

            // The recognizer asks CanSpeechToTextListen before listening, which blocks it while
            // muted, while speaking and during the silence window after speech.
            _speechToText.CanListen = CanSpeechToTextListen;
            _speechToText.OnRecognized.AddListener(OnSpeechRecognized);
            _speechToText.OnError.AddListener(OnSTTError);

            _textToSpeech.OnSpoke.AddListener(OnTTSSpoke);
            _textToSpeech.OnError.AddListener(OnTTSError);

            OnReady.Invoke();
            StartCoroutine(DelayedGrowls());

            // OnDisable stops the queue coroutine but leaves prompts queued; this resumes them
            // when the component is enabled again.
            if (_queueCoroutine == null && (!_promptQueue.IsEmpty || !_multimodalQueue.IsEmpty))
            {
                _queueCoroutine = StartCoroutine(ProcessQueueCoroutine());
            }
        }

        /// <summary>
        /// Attaches the backend shell, routes its thinking and spoken streams to the console and
        /// the speech queue, and restores the previous session the first time a shell is set.
        /// </summary>
        public void SetShell(UnityShell shell)
        {
            if (shell == null)
            {
                throw new ArgumentNullException(nameof(shell));
            }

            // Handlers are detached from the old shell before the field is replaced; otherwise
            // both shells would keep writing to the console and the speech queue.
            if (_shell != null)
            {
                if (_onThinkingHandler != null)
                {
                    _shell.OnThinkingReceived -= _onThinkingHandler;
                }

                if (_onSpokenHandler != null)
                {
                    _shell.OnSpokenReceived -= _onSpokenHandler;
                }
            }

            _shell = shell;

            // Created only once per component, so the instance attached here is the one detached
            // on the next SetShell.
            if (_onThinkingHandler == null)
            {
                _onThinkingHandler = thinking =>
                {
                    LogChunked(ThinkingColor, "[Thinking] ", EscapeRichText(thinking));
                };
            }

            if (_onSpokenHandler == null)
            {
                _onSpokenHandler = spoken =>
                {
                    // Spoken text is logged even while muted; it is queued for speech only when a
                    // speaking turn has set _activeSpeechQueue.
                    var muteIndicator = _isMuted ? " (muted)" : "";
                    LogChunked(SpeakingColor, "[Spoken]" + muteIndicator + " ", EscapeRichText(spoken));
                    _spokenContentReceived = true;

                    _activeSpeechQueue?.Enqueue(spoken);
                };
            }

            _shell.OnThinkingReceived += _onThinkingHandler;
            _shell.OnSpokenReceived += _onSpokenHandler;

            if (!_shellInitialized)
            {
                // The flag is set before the restore starts, so a second SetShell while the async
                // restore is still running does not begin another one.
                _shellInitialized = true;

                StartCoroutine(this.RunAsyncInCoroutine(InitializeSessionAsync()));
            }
        }

        /// <summary>
        /// Attaches the browser chat bridge: inbound events route through <see cref="Router"/>;
        /// the turn-lifecycle events are forwarded to the bridge by the listeners wired here.
        /// </summary>
        public void SetBridge(IBrowserBridge bridge)
        {
            // A null bridge throws before anything is changed.
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));

            if (!_bridgeEventsWired)
            {
                _bridgeEventsWired = true;

                // The listeners read the _bridge field when they fire, so after a later SetBridge
                // they send to the new bridge. The processed text is stripped of non-visible
                // channels before it closes the stream in the chat.
                OnProcessing.AddListener(() => _bridge?.Send(ChatEvent.ThinkingStart()));
                OnProcessedEvent.AddListener(text => _bridge?.Send(ChatEvent.StreamingEnd(AssistantChannelFilter.Strip(text))));
                OnErrorEvent.AddListener(error => _bridge?.Send(ChatEvent.Error(error)));
                OnStopped.AddListener(() => _bridge?.Send(ChatEvent.Interrupt()));
            }

            // Drops the subscription to any earlier bridge before subscribing to this one, so each
            // inbound event is routed once.
            _bridgeSubscription?.Dispose();
            _bridgeSubscription = _bridge.Received
                    .Subscribe(new ChatEventObserver(evt =>
                    {
                        // Events the router does not handle fall through; only unknown slash
                        // commands get a reply, anything else is ignored.
                        if (Router.TryRoute(evt))
                        {
                            return;
                        }

                        ReportUnroutedCommand(evt);
                    }));

            // Sends the current identity at once so the header of the newly attached chat shows
            // it.
            PublishSessionIdentity();
        }

        /// <summary>
        /// Applies a new conversation identity and publishes it to the in-browser header.
        /// </summary>
        public void SetSessionIdentity(ChatSessionIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            // Stores a copy with the display name resolved, so later changes to the caller's
            // object do not reach the stored identity.
            _sessionIdentity = new ChatSessionIdentity
                               {TrainId = identity.TrainId, WorkspaceId = identity.WorkspaceId, WorkspaceName = identity.WorkspaceName, DisplayName = ResolveDisplayName(identity.DisplayName)};
            PublishSessionIdentity();
            SessionIdentityChanged?.Invoke(_sessionIdentity);
        }

        /// <summary>
        /// A generic display name that is shown as the assistant's own name instead.
        /// </summary>
        public const string GenericDisplayName = "Assistant";

        /// <summary>
        /// Falls back to Name for a blank name or one equal to the generic name after trimming,
        /// ignoring case: " assistant " becomes Name, while "Night Desk" is kept as given.
        /// </summary>
        private string ResolveDisplayName(string trainDisplayName)
        {
            if (string.IsNullOrWhiteSpace(trainDisplayName))
            {
                return Name;
            }

            return trainDisplayName.Trim().Equals(GenericDisplayName, StringComparison.OrdinalIgnoreCase)
                           ? Name
                           : trainDisplayName;
        }

        /// <summary>The conversation identity currently shown in the browser header.</summary>
        public ChatSessionIdentity SessionIdentity => _sessionIdentity ?? new ChatSessionIdentity {DisplayName = Name};

        private void PublishSessionIdentity()
        {
            if (_bridge == null)
            {
                return;
            }

            _bridge.Send(ChatEvent.SessionInfo(SessionIdentity));
        }

        /// <summary>
        /// Replies only to command input that the router did not handle: for "/foo" the error reads
        /// "Unknown command /foo. Try: /help, /clear, ...", and leading slashes are trimmed so
        /// "//foo" also shows as /foo.
        /// </summary>
        private void ReportUnroutedCommand(ChatEvent inputEvent)
        {
            if (inputEvent == null || inputEvent.Type != "CommandInput")
            {
                return;
            }

            var command = inputEvent.PayloadAs<CommandInputPayload>()?.Command;
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            var known = string.Join(", ", Router.Commands.Select(c => $"/{c.Name}"));
            _bridge?.Send(ChatEvent.Error($"Unknown command /{command.TrimStart('/')}. Try: {known}"));
        }

        /// <summary>
        /// Built on first use, which also registers the built-in commands; command help and
        /// RegisterChatCommand all go through this property.
        /// </summary>
        private IInputRouter Router => _inputRouter ??= BuildInputRouter();

        #endregion

        #region Primary API

        /// <summary>
        /// The slash commands this assistant offers, derived from the commands registered on
        /// <see cref="Router"/>, so an answer about commands never names one the chat would not run.
        /// </summary>
        public string BuildCommandHelp()
        {
            // When there are no commands the result is empty, with no heading either.
            var commands = BuildCommandList();
            if (string.IsNullOrEmpty(commands))
            {
                return String.Empty;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine(
                    "SLASH COMMANDS. Typed into the chat, starting with '/'. This is the complete list " +
                    "— if a user asks what commands they can use, answer with these and nothing " +
                    "else. They are not the same as your tools:");
            sb.Append(commands);
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// One line per command, sharing its descriptions with <see cref="BuildCommandHelp"/>
        /// rather than keeping two copies that can drift apart.
        /// </summary>
        private string BuildCommandList()
        {
            var commands = Router?.Commands;
            if (commands == null || commands.Count == 0)
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder();
            foreach (var info in commands)
            {
                // Each line reads like "- /clear — Clear the conversation and start a new
                // session."; the dash part is left out for a command with no description.
                var detail = string.IsNullOrWhiteSpace(info.Description) ? "" : $" — {info.Description}";
                sb.AppendLine($"- /{info.Name}{detail}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Answers <c>/help</c> with the commands registered on <see cref="Router"/>.
        /// </summary>
        private void SendCommandList()
        {
            // Nothing is sent when no command exists; the list's trailing newline is trimmed
            // before it is sent.
            var list = BuildCommandList();
            if (string.IsNullOrEmpty(list))
            {
                return;
            }

            _bridge?.Send(ChatEvent.Notice("Commands you can type:" + System.Environment.NewLine + list.TrimEnd()));
        }

        /// <summary>
        /// Registers a chat slash command owned by a host. The router is built lazily on first
        /// access. A non-empty return value of the handler is posted into the chat as a notice.
        /// </summary>
        public void RegisterChatCommand(string name, Func<string[], string> handler, string description = null)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            // The host handler's returned text becomes a chat notice; a null or empty return posts
            // nothing.
            Router.RegisterCommand(name, args =>
            {
                var response = handler(args);
                if (!String.IsNullOrEmpty(response))
                {
                    _bridge?.Send(ChatEvent.Notice(response));
                }
            }, description);
        }

        private IInputRouter BuildInputRouter()
        {
            // Plain chat text goes through ProcessFromChat so that pending clipboard images join
            // it; the other callbacks handle image paste, image removal and page reload.
            var router = new InputRouter(
                    text => ProcessFromChat(text),
                    AttachClipboardImage,
                    RemovePendingImage,
                    OnPageReady);

            router.RegisterCommand("help", _ => SendCommandList(), "List the commands you can type.");

            router.RegisterCommand("clear", _ => StartNewSession(), "Clear the conversation and start a new session.");
            router.RegisterCommand("sessions", _ => ListSessions(), "List previous conversation sessions.");
            router.RegisterCommand(
                    "session-restore",
                    args =>
                    {
                        // The number is handed unchanged to RestoreSession; a missing or
                        // non-numeric argument gets a usage error instead.
                        if (args.Length > 0 && int.TryParse(args[0], out var number))
                        {
                            RestoreSession(number);
                        }
                        else
                        {
                            _bridge?.Send(ChatEvent.Error("Usage: /session-restore <index>"));
                        }
                    },
                    "Restore a previous session by its number from /sessions. Takes one argument.");
            router.RegisterCommand("mute", _ => Mute(), "Stop speaking out loud.");
            router.RegisterCommand("unmute", _ => Unmute(), "Start speaking out loud again.");
            router.RegisterCommand("stop", _ => Stop(), "Stop the current reply.");

            return router;
        }

        /// <summary>
        /// With no pending images the text takes the text-only path. Otherwise the images are
        /// copied out and all three pending lists cleared before the turn is queued, so the next
        /// message starts with no attachments; blank previews are left out of the echo.
        /// </summary>
        private void ProcessFromChat(string text)
        {
            if (_pendingImages.Count == 0)
            {
                Process(text);
                return;
            }

            var images = _pendingImages.ToArray();
            var previews = _pendingImagePreviews.Where(p => !String.IsNullOrEmpty(p)).ToArray();
            _pendingImages.Clear();
            _pendingImageIds.Clear();
            _pendingImagePreviews.Clear();

            ProcessWithImages(text, images, previews);
        }

        private void AttachClipboardImage()
        {
            // A missing or empty clipboard image is acknowledged to the chat as a failed attach of
            // size zero.
            var png = ClipboardImageCapture.HasImage() ? ClipboardImageCapture.GetImageAsPng() : null;
            if (png == null || png.Length == 0)
            {
                _bridge?.Send(ChatEvent.ImageAttached(false, 0));
                return;
            }

            // A fresh id lets the chat remove this one image later through RemovePendingImage.
            var id = Guid.NewGuid().ToString("N");
            var preview = ImageThumbnail.ToDataUri(png);
            _pendingImages.Add(png);
            _pendingImageIds.Add(id);
            _pendingImagePreviews.Add(preview);
            _bridge?.Send(ChatEvent.ImageAttached(true, png.Length, id, preview));
            Debug.Log($"<color=#00FF88>[Paste]</color> Attached clipboard image ({png.Length:N0} bytes); " +
                      $"pending: {_pendingImages.Count}; acknowledged to UI: {_bridge != null}");
        }

        private void RemovePendingImage(string id)
        {
            // Unknown ids are ignored. The index found in the id list is used for all three lists,
            // which holds because they are always added to and removed from together.
            var index = _pendingImageIds.IndexOf(id);
            if (index < 0)
            {
                return;
            }

            _pendingImageIds.RemoveAt(index);
            _pendingImages.RemoveAt(index);
            _pendingImagePreviews.RemoveAt(index);
        }

        /// <summary>
        /// Multimodal path: attached images plus optional text. A null or empty image list falls
        /// back to the text-only pipeline.
        /// </summary>
        public void ProcessWithImages(string text, IReadOnlyList<byte[]> images, string[] previews = null)
        {
            if (images == null || images.Count == 0)
            {
                Process(text);
                return;
            }

            // One image shows as "[image]", three as "[3 images]"; the placeholder goes only into
            // the console line, while the chat echo gets the raw text and the previews.
            var placeholder = images.Count == 1 ? "[image]" : $"[{images.Count} images]";
            var display = string.IsNullOrWhiteSpace(text) ? placeholder : $"{text} {placeholder}";
            Debug.Log($"<color=#66DDFF>[You]: {EscapeRichText(display)}</color>");
            _bridge?.Send(ChatEvent.UserEcho(text, previews));

            var parts = new List<ContentPart>();
            // Null or zero-length entries are skipped; images come first, and the text, when not
            // blank, is the last part.
            for (var i = 0; i < images.Count; i++)
            {
                if (images[i] != null && images[i].Length > 0)
                {
                    parts.Add(ImageContent.FromBytes(images[i], "image/png"));
                }
            }

            if (!string.IsNullOrWhiteSpace(text))
            {
                parts.Add(new TextContent(text));
            }

            _multimodalQueue.Enqueue(parts);
            // Reports text and multimodal prompts together here, while Process reports only the
            // text queue.
            OnQueueChanged.Invoke(_multimodalQueue.Count + _promptQueue.Count);

            if (_queueCoroutine == null)
            {
                _queueCoroutine = StartCoroutine(ProcessQueueCoroutine());
            }
        }

        /// <summary>
        /// Restores conversation history after the shell is initialized.
        /// </summary>
        private async Task InitializeSessionAsync()
        {
            // Does nothing unless the shell exists and reports persistence available; a restore
            // failure is logged as a warning and not rethrown.
            if (_shell?.IsSessionPersistenceAvailable != true)
            {
                return;
            }

            try
            {
                var restoreResult = await _shell.RestoreSessionAsync();
                if (restoreResult?.WasRestored == true)
                {
                    Debug.Log($"Session restored: {EscapeRichText(restoreResult.SessionName)} ({restoreResult.MessageCount} messages)");

                    var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();
                    growl.AddNotification($"Session restored with {restoreResult.MessageCount} messages from your last conversation.");

                    // Restored history is printed to the console, which in turn publishes it to
                    // the chat.
                    DisplayRestoredHistory();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Failed to restore session: {ex.Message}");
            }
        }

        /// <summary>
        /// Displays restored conversation history in the log.
        /// </summary>
        private void DisplayRestoredHistory()
        {
            // Only user and assistant messages are printed. A user message goes out as one line;
            // an assistant message is split into MaxLogSize pieces with the name label on the
            // first piece only.
            var history = _shell?.History;
            if (history == null || history.Count == 0)
            {
                return;
            }

            Debug.Log("<color=#888888>--- Previous conversation ---</color>");

            foreach (var message in history)
            {
                if (message.Role == ChatRole.User)
                {
                    Debug.Log($"<color={UserColor}>[You]: {EscapeRichText(message.Content)}</color>");
                }
                else if (message.Role == ChatRole.Assistant)
                {
                    var isFirstChunk = true;
                    foreach (var chunk in LogTextChunker.Split(message.Content, MaxLogSize))
                    {
                        var label = isFirstChunk ? $"[{Name}]: " : string.Empty;
                        Debug.Log($"<color={AssistantColor}>{label}{ConsoleReply(chunk)}</color>");
                        isFirstChunk = false;
                    }
                }
            }

            Debug.Log("<color=#888888>--- End of previous conversation ---</color>");

            PublishRestoredTranscript();
        }

        /// <summary>
        /// Repaints the chat pane when the browser page (re)loads, which throws away everything
        /// it had rendered.
        /// </summary>
        private void OnPageReady()
        {
            PublishSessionIdentity();
            PublishRestoredTranscript();
        }

        /// <summary>
        /// Publishes the shell's conversation history to the chat pane.
        /// </summary>
        private void PublishRestoredTranscript()
        {
            // Sends user and assistant messages as role and text pairs. Assistant text goes
            // through the channel filter's transcript form, and entries whose text ends up blank
            // are dropped.
            var history = _shell?.History;
            if (history == null || history.Count == 0)
            {
                return;
            }

            _bridge?.Send(ChatEvent.Create(
                    "SessionRestore",
                    new
                    {
                        messages = history
                                   .Where(m => m.Role == ChatRole.User || m.Role == ChatRole.Assistant)
                                   .Select(m =>
                                   {
                                       var role = m.Role == ChatRole.User ? "user" : "assistant";
                                       var text = m.Role == ChatRole.User ? m.Content : AssistantChannelFilter.ForRestoredTranscript(m.Content);
                                       return new {role, text};
                                   })
                                   .Where(m => !String.IsNullOrWhiteSpace(m.text))
                                   .ToArray()
                    }));
        }

        /// <summary>
        /// Errors and notices are queued by the turn's async code and handled here, so their
        /// growls, UnityEvents and bridge sends run from the frame loop. Within one frame all
        /// errors are handled before any notice.
        /// </summary>
        public void Update()
        {
            _timeSinceLastSpeech += Time.deltaTime;

            while (_errorQueue.TryDequeue(out var error))
            {
                HandleError(error);
            }

            while (_noticeQueue.TryDequeue(out var notice))
            {
                HandleNotice(notice.Text, notice.EndsTurn);
            }
        }

        /// <summary>
        /// Listening is refused while muted, while speaking, and until SilenceDuration seconds have
        /// passed since OnTTSSpoke last reset the timer: with a SilenceDuration of 1.5, a call 0.8
        /// s after that reset returns false.
        /// </summary>
        private bool CanSpeechToTextListen()
        {
            if (_isMuted)
            {
                return false;
            }

            if (_textToSpeech.IsSpeaking)
            {
                return false;
            }

            if (_timeSinceLastSpeech < _speechToText.SilenceDuration)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Waits one second, then posts the startup notices through the scene's single growl
        /// manager.
        /// </summary>
        public System.Collections.IEnumerator DelayedGrowls()
        {
            yield return WaitConstants.WaitOneSecond;
            var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();
            growl.AddNotification(
                    $"{Name} (your AI assistant) has started in silent mode. To un-mute, use the microphone icon, `/unmute` in the chat, or `ai-unmute` in the console.");
            growl.AddNotification($"Open the console (F12) to chat with {Name} or type `/` for commands.");
            growl.AddNotification($"Open help window (F1) to general instructions and guidance.");
            growl.AddNotification($"{Name} will always fact-check, cross-reference and provide sources for all information provided.");
            growl.AddNotification($"Use /clear to clear previous sessions and preserve {Name}'s energy.");
            growl.AddWarning("An AI can be wrong. Always check your planned actions or resolution plans with a peer.");
        }
        #endregion

        #region QC command methods
        /// <summary>
        /// Stop runs first, so the current turn is cancelled and speech silenced before the history
        /// is cleared; the async reset then runs as a coroutine.
        /// </summary>
        [CommandDescription("Starts a new chat session with the AI assistant, clearing prior context and starting a fresh session file.")]
        public void StartNewSession()
        {
            Stop();
            StartCoroutine(this.RunAsyncInCoroutine(StartNewSessionAsync()));
        }

        private async Task StartNewSessionAsync()
        {
            // Clears the console, tells the chat to clear, resets the shell and only then raises
            // SessionCleared, so listeners see the event after the shell reset has finished.
            if (QuantumConsole.Instance != null)
            {
                QuantumConsole.Instance.ClearConsole();
            }

            _bridge?.Send(ChatEvent.Create("SessionNew"));

            if (_shell != null)
            {
                await _shell.NewSessionAsync();
            }
            SessionCleared?.Invoke();

            Debug.Log("<color=#00FF00><b>── New Session Started ──</b></color>");

            if (!_isMuted && !String.IsNullOrWhiteSpace(NewChatResponse))
            {
                await _textToSpeech.SpeakAsync(NewChatResponse);
            }
        }

        [CommandDescription("Lists all available conversation sessions.")]
        public void ListSessions()
        {
            StartCoroutine(this.RunAsyncInCoroutine(ListSessionsAsync()));
        }

        private async Task ListSessionsAsync()
        {
            if (_shell?.IsSessionPersistenceAvailable != true)
            {
                Debug.Log("Session persistence is not available.");
                return;
            }

            var sessions = await _shell.ListSessionsAsync();
            if (sessions.Count == 0)
            {
                Debug.Log("No sessions found.");
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Available sessions ({sessions.Count}):");
            // Sessions are shown numbered from 1, as "[1] <month day hh:mm> (12 msgs) - first
            // question"; a session with no first user message shows "(empty)".
            for (var i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                var preview = string.IsNullOrEmpty(session.FirstUserMessage) ? "(empty)" : session.FirstUserMessage;
                sb.AppendLine($"  [{i + 1}] {session.CreatedAt:MMM dd HH:mm} ({session.MessageCount} msgs) - {preview}");
            }

            Debug.Log(sb.ToString());
        }

        [CommandDescription("Restores a previous conversation session by index. Use ai-sessions to see available sessions.")]
        public void RestoreSession(int sessionIndex)
        {
            StartCoroutine(this.RunAsyncInCoroutine(RestoreSessionByIndexAsync(sessionIndex)));
        }

        /// <summary>
        /// The index is passed unchanged to the shell's RestoreSessionAsync; failures are logged as
        /// warnings.
        /// </summary>
        private async Task RestoreSessionByIndexAsync(int sessionIndex)
        {
            if (_shell?.IsSessionPersistenceAvailable != true)
            {
                Debug.Log("Session persistence is not available.");
                return;
            }

            try
            {
                var history = await _shell.RestoreSessionAsync(sessionIndex);
                // An empty history covers both an index that matched nothing and a session with no
                // messages; both are reported the same way.
                if (history.Count > 0)
                {
                    Debug.Log($"Restored session with {history.Count} messages.");

                    var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();
                    growl.AddNotification($"Restored session with {history.Count} messages.");

                    DisplayRestoredHistory();

                    if (!_isMuted && !String.IsNullOrWhiteSpace(SessionRestoredResponse))
                    {
                        await _textToSpeech.SpeakAsync(SessionRestoredResponse);
                    }
                }
                else
                {
                    Debug.Log("Session not found or empty.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Failed to restore session: {ex.Message}");
            }
        }

        #endregion
        protected override void OnDisable()
        {
            // Cancels and disposes the turn's token source, detaches from the bridge, stops the
            // queue coroutine and unwires the speech proxies. Queued prompts stay queued for
            // OnEnable to resume.
            _processingCts?.Cancel();
            _processingCts?.Dispose();
            _processingCts = null;
            _bridgeSubscription?.Dispose();
            _bridgeSubscription = null;
            if (_queueCoroutine != null)
            {
                StopCoroutine(_queueCoroutine);
                _queueCoroutine = null;
            }
            // Cleared here because the stopped coroutine will not reach its own reset.
            _isProcessing = false;

            if (_speechToText != null)
            {
                _speechToText.OnRecognized.RemoveListener(OnSpeechRecognized);
                _speechToText.OnError.RemoveListener(OnSTTError);
            }

            if (_textToSpeech != null)
            {
                _textToSpeech.OnSpoke.RemoveListener(OnTTSSpoke);
                _textToSpeech.OnError.RemoveListener(OnTTSError);
            }
        }

        /// <summary>
        /// Restarts the silence window checked by CanSpeechToTextListen.
        /// </summary>
        private void OnTTSSpoke()
        {
            _timeSinceLastSpeech = 0f;
        }

        /// <summary>
        /// A speech failure only warns; the reply text is already on screen.
        /// </summary>
        private void OnTTSError(string error)
        {
            Debug.LogWarning($"T2S Error: {error}");
            var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();
            growl.AddWarning($"{Name} could not speak that out loud. Her reply is on screen.");
        }

        private void OnSTTError(string error)
        {
            Debug.LogWarning($"S2T Error: {error}");

            var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();
            growl.AddWarning($"{Name} encountered an error understanding you. Please try again...");
        }

        private void OnSpeechRecognized(string recognizedText)
        {
            // While muted only the unmute phrase gets through; everything else is ignored.
            if (string.IsNullOrWhiteSpace(recognizedText))
            {
                return;
            }

            // Unmute phrases are passed to Process as ordinary prompts; they do not call Unmute
            // here.
            if (_isMuted && !IsUnmuteCommand(recognizedText))
            {
                return;
            }

            Process(recognizedText);
        }

        /// <summary>
        /// Unmute phrases that are acted on even while muted: only these short phrases may break
        /// the mute.
        /// </summary>
        internal bool IsUnmuteCommand(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // Periods are trimmed from the two ends of the raw input before whitespace and case
            // are normalized: "Unmute." becomes "unmute" and matches, "please unmute" does not.
            var normalized = input.Trim('.').Trim().ToLowerInvariant();
            return normalized == "unmute" || normalized == "unmute yourself";
        }

        public void Process(string input)
        {
            // The prompt is echoed to the console and the chat at once, before it waits in the
            // queue.
            Debug.Log($"<color=#66DDFF>[You]: {EscapeRichText(input)}</color>");
            _bridge?.Send(ChatEvent.UserEcho(input));

            _promptQueue.Enqueue(input);
            // Reports the text queue count only.
            OnQueueChanged.Invoke(_promptQueue.Count);

            if (_queueCoroutine == null)
            {
                _queueCoroutine = StartCoroutine(ProcessQueueCoroutine());
            }
        }

        private System.Collections.IEnumerator ProcessQueueCoroutine()
        {
            // One frame first, so StartCoroutine returns (and _queueCoroutine is set) before a turn can finish and
            // clear it; otherwise a finished coroutine would be kept and later prompts never started.
            yield return null;

            // Multimodal turns take precedence over queued text prompts.
            while (true)
            {
                // Checked again before every text prompt, so an image turn added mid-queue runs
                // next.
                if (_multimodalQueue.TryDequeue(out var parts))
                {
                    _isProcessing = true;
                    OnQueueChanged.Invoke(_multimodalQueue.Count + _promptQueue.Count);

                    try
                    {
                        yield return this.RunAsyncInCoroutine(ProcessMultimodalAsync(parts));
                    }
                    finally
                    {
                        // Releases any action held by AtTurnEnd once this turn has finished,
                        // before the next prompt is dequeued.
                        _heldSwitch.Release();
                    }

                    continue;
                }

                // Both queues empty ends the loop.
                if (!_promptQueue.TryDequeue(out var input))
                {
                    break;
                }

                _isProcessing = true;
                OnQueueChanged.Invoke(_promptQueue.Count);

                try
                {
                    yield return this.RunAsyncInCoroutine(ProcessAsync(input));
                }
                finally
                {
                    _heldSwitch.Release();
                }
            }

            // Reached only when the loop exits normally; Stop and OnDisable do this reset
            // themselves when they stop the coroutine.
            _isProcessing = false;
            _queueCoroutine = null;
            OnQueueChanged.Invoke(0);
        }

        /// <summary>
        /// Speaks queued sentences one at a time, in arrival order, until the stream is marked
        /// complete and the queue is empty. speechDone is set true after a full drain and false on
        /// cancellation; StreamResponseAsync waits on it.
        /// </summary>
        private System.Collections.IEnumerator ProcessSpeechQueueCoroutine(ConcurrentQueue<string> queue, CancellationToken token, TaskCompletionSource<bool> speechDone)
        {
            while (!_speechProcessingComplete || !queue.IsEmpty)
            {
                if (token.IsCancellationRequested)
                {
                    speechDone?.TrySetResult(false);
                    yield break;
                }

                if (queue.TryDequeue(out var text))
                {
                    yield return this.RunAsyncInCoroutine(SpeakLoggingFailuresAsync(text, token));
                }
                else
                {
                    // Nothing queued yet but the stream is still open; wait a frame and look
                    // again.
                    yield return null;
                }
            }

            speechDone?.TrySetResult(true);
        }

        /// <summary>
        /// Speaks one queued sentence without letting a synthesis fault escape: speech is advisory,
        /// and a throw inside this loop would stop every sentence queued behind it.
        /// </summary>
        private async Task SpeakLoggingFailuresAsync(string text, CancellationToken token)
        {
            try
            {
                await _shell.StreamingSpeech.SpeakAsync(text, token);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Debug.LogWarning($"[Speech failed, continuing without audio] {ex.Message}");
            }
        }

        [CommandDescription("Processes the provided input by combining all text segments into a single prompt.")]
        public void Process(params string[] segments)
        {
            // Segments are joined with single spaces, so "what", "is" and "up" become "what is
            // up".
            Process(String.Join(" ", segments));
        }

        /// <summary>
        /// Attaches the given PNG bytes alongside optional text and runs a multimodal turn.
        /// </summary>
        public void ProcessWithImage(string text, byte[] imagePngBytes)
        {
            // Unlike ProcessWithImages, this echoes the placeholder text to the chat, sends no
            // previews and adds the image part as given.
            var display = string.IsNullOrWhiteSpace(text) ? "[image]" : $"{text} [image]";
            Debug.Log($"<color=#66DDFF>[You]: {EscapeRichText(display)}</color>");
            _bridge?.Send(ChatEvent.UserEcho(display));

            var parts = new List<ContentPart>();
            parts.Add(ImageContent.FromBytes(imagePngBytes, "image/png"));

            if (!string.IsNullOrWhiteSpace(text))
            {
                parts.Add(new TextContent(text));
            }

            _multimodalQueue.Enqueue(parts);
            OnQueueChanged.Invoke(_multimodalQueue.Count + _promptQueue.Count);

            if (_queueCoroutine == null)
            {
                _queueCoroutine = StartCoroutine(ProcessQueueCoroutine());
            }
        }

        private Task ProcessMultimodalAsync(List<ContentPart> parts)
        {
            if (_shell == null)
            {
                Debug.LogError("Assistant not initialized");
                return Task.CompletedTask;
            }

            // A fresh token source per turn; Stop cancels whichever one is current.
            _processingCts = new CancellationTokenSource();
            return StreamResponseAsync(_shell.ProcessStreamingAsync(parts, _processingCts.Token));
        }

        private Task ProcessAsync(string input)
        {
            if (_shell == null)
            {
                Debug.LogError("Assistant not initialized");
                return Task.CompletedTask;
            }

            _processingCts = new CancellationTokenSource();

            return StreamResponseAsync(_shell.ProcessStreamingAsync(input, _processingCts.Token));
        }

        private async Task StreamResponseAsync(IAsyncEnumerable<string> chunks)
        {
            // The token is read once here, so a later turn's new source does not change which
            // token this turn checks.
            var cancellationToken = _processingCts.Token;

            // Per-turn counters are zeroed before streaming; tool and retry callbacks during the
            // turn raise them, and ReportEmptyTurn reads them at the end.
            System.Threading.Interlocked.Exchange(ref _toolsInvokedThisTurn, 0);
            System.Threading.Interlocked.Exchange(ref _directiveToolsInvokedThisTurn, 0);
            System.Threading.Interlocked.Exchange(ref _backendRetriesThisTurn, 0);

            var sentThinkingEnd = false;
            _channelFilter.Reset();

            try
            {
                Debug.Log($"<color={ThinkingColor}>[Thinking]</color>");
                OnProcessing.Invoke();

                // The speaking path is taken only when unmuted and the shell has a streaming
                // speech service. Both paths log sentences and stream filtered tokens to the chat
                // the same way.
                if (!_isMuted && _shell.StreamingSpeech != null)
                {
                    var fullResponse = new StringBuilder();
                    var displayBuffer = new StringBuilder();
                    var isFirstSentence = true;
                    var hasShownSpeakingIndicator = false;
                    var speechQueue = new ConcurrentQueue<string>();

                    _speechProcessingComplete = false;
                    _speechCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var speechToken = _speechCts.Token;
                    var speechDone = new TaskCompletionSource<bool>();
                    // Cancelling the speech token completes speechDone with false, so the wait
                    // below returns even when the speech coroutine has stopped. The registration
                    // is disposed when the block ends.
                    using var speechCancelled = speechToken.Register(() => speechDone.TrySetResult(false));

                    StartCoroutine(ProcessSpeechQueueCoroutine(speechQueue, speechToken, speechDone));

                    _spokenContentReceived = false;
                    // Opens the window in which the shell's spoken events are queued; closed again
                    // right after the stream ends.
                    _activeSpeechQueue = speechQueue;

                    var leading = new LeadingWhitespaceGate();
                    await using var enumerator = chunks.GetAsyncEnumerator();
                    while (await enumerator.MoveNextAsync())
                    {
                        var chunk = enumerator.Current;
                        // Cancellation is checked as each chunk arrives, so a Stop is noticed at
                        // the next chunk in any case.
                        cancellationToken.ThrowIfCancellationRequested();

                        // An empty release means the gate passed nothing on for this chunk, and
                        // the chunk is skipped entirely.
                        var released = leading.Push(chunk);
                        if (released.Length == 0)
                        {
                            continue;
                        }

                        if (!hasShownSpeakingIndicator)
                        {
                            Debug.Log($"<color={SpeakingColor}>[Speaking]</color>");
                            hasShownSpeakingIndicator = true;
                        }

                        fullResponse.Append(released);
                        displayBuffer.Append(released);

                        if (_bridge != null)
                        {
                            // Only the filtered, visible part reaches the chat; the first
                            // non-empty piece closes the thinking indicator, once per turn.
                            var visibleDelta = _channelFilter.Push(released);
                            if (!string.IsNullOrEmpty(visibleDelta))
                            {
                                if (!sentThinkingEnd)
                                {
                                    _bridge.Send(ChatEvent.ThinkingEnd());
                                    sentThinkingEnd = true;
                                }

                                _bridge.Send(ChatEvent.StreamingToken(visibleDelta));
                            }
                        }

                        // The display buffer holds one sentence: when it ends at a boundary, as in
                        // "All good. ", it is logged trimmed and cleared. The first sentence
                        // carries the name label.
                        var buffer = displayBuffer.ToString();
                        if (EndsWithSentenceBoundary(buffer))
                        {
                            var trimmedSentence = buffer.Trim();
                            if (!String.IsNullOrEmpty(trimmedSentence))
                            {
                                if (isFirstSentence)
                                {
                                    Debug.Log($"<color={AssistantColor}>[{Name}]: {ConsoleReply(trimmedSentence)}</color>");
                                    isFirstSentence = false;
                                }
                                else
                                {
                                    Debug.Log($"<color={AssistantColor}>{ConsoleReply(trimmedSentence)}</color>");
                                }
                            }

                            displayBuffer.Clear();
                        }
                    }

                    // Checked again after the stream ends, so a cancel between the last chunk and
                    // here skips the closing log.
                    cancellationToken.ThrowIfCancellationRequested();

                    var remaining = displayBuffer.ToString().Trim();
                    if (!String.IsNullOrEmpty(remaining))
                    {
                        if (isFirstSentence)
                        {
                            if (!hasShownSpeakingIndicator)
                            {
                                Debug.Log($"<color={SpeakingColor}>[Speaking]</color>");
                            }

                            Debug.Log($"<color={AssistantColor}>[{Name}]: {ConsoleReply(remaining)}</color>");
                        }
                        else
                        {
                            Debug.Log($"<color={AssistantColor}>{ConsoleReply(remaining)}</color>");
                        }
                    }

                    _activeSpeechQueue = null;

                    // When the shell sent no spoken text, the whole reply is queued as a single
                    // utterance instead.
                    if (!_spokenContentReceived)
                    {
                        var leftover = fullResponse.ToString().Trim();
                        if (!String.IsNullOrEmpty(leftover))
                        {
                            speechQueue.Enqueue(leftover);
                        }
                    }

                    // Tells the speech coroutine that no more text is coming, then waits until it
                    // has spoken everything or was cancelled.
                    _speechProcessingComplete = true;
                    await speechDone.Task;

                    // A Stop during speech ends the turn here, without raising OnProcessedEvent.
                    cancellationToken.ThrowIfCancellationRequested();

                    // An empty reply is reported instead of processed when ReportEmptyTurn has
                    // something to say; when only directive tools ran it returns false and the
                    // empty text is still passed to OnProcessedEvent.
                    if (fullResponse.Length == 0 && ReportEmptyTurn())
                    {
                        return;
                    }

                    OnProcessedEvent.Invoke(fullResponse.ToString());
                }
                else
                {
                    // Text-only path. Here fullResponse is the per-sentence buffer, cleared at
                    // each boundary, and displayBuffer keeps the whole reply;
                    // hasShownSpeakingIndicator starts true and means the name label is still to
                    // be printed.
                    var displayBuffer = new StringBuilder();
                    var fullResponse = new StringBuilder();
                    var hasShownSpeakingIndicator = true;
                    var leading = new LeadingWhitespaceGate();

                    await using var enumerator = chunks.GetAsyncEnumerator();
                    while (await enumerator.MoveNextAsync())
                    {
                        var chunk = enumerator.Current;
                        cancellationToken.ThrowIfCancellationRequested();

                        var released = leading.Push(chunk);
                        if (released.Length == 0)
                        {
                            continue;
                        }

                        displayBuffer.Append(released);
                        fullResponse.Append(released);

                        if (_bridge != null)
                        {
                            var visibleDelta = _channelFilter.Push(released);
                            if (!string.IsNullOrEmpty(visibleDelta))
                            {
                                if (!sentThinkingEnd)
                                {
                                    _bridge.Send(ChatEvent.ThinkingEnd());
                                    sentThinkingEnd = true;
                                }

                                _bridge.Send(ChatEvent.StreamingToken(visibleDelta));
                            }
                        }

                        var responseText = fullResponse.ToString();
                        if (EndsWithSentenceBoundary(responseText))
                        {
                            var trimmedSentence = responseText.Trim();
                            if (!String.IsNullOrEmpty(trimmedSentence))
                            {
                                if (hasShownSpeakingIndicator)
                                {
                                    Debug.Log($"<color={AssistantColor}>[{Name}]: {ConsoleReply(trimmedSentence)}</color>");
                                    hasShownSpeakingIndicator = false;
                                }
                                else
                                {
                                    Debug.Log($"<color={AssistantColor}>{ConsoleReply(trimmedSentence)}</color>");
                                }
                            }

                            fullResponse.Clear();
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    var remaining = fullResponse.ToString().Trim();
                    if (!String.IsNullOrEmpty(remaining))
                    {
                        if (hasShownSpeakingIndicator)
                        {
                            Debug.Log($"<color={AssistantColor}>[{Name}]: {ConsoleReply(remaining)}</color>");
                        }
                        else
                        {
                            Debug.Log($"<color={AssistantColor}>{ConsoleReply(remaining)}</color>");
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Same empty-reply rule as the speaking path, applied to the whole reply held
                    // in displayBuffer.
                    if (displayBuffer.Length == 0 && ReportEmptyTurn())
                    {
                        return;
                    }

                    OnProcessedEvent.Invoke(displayBuffer.ToString());
                }
            }
            catch (OperationCanceledException)
            {
                // Stop cancels the turn's own token and gets no error line; any other
                // cancellation, such as a timeout, shows TimeoutLine.
                var closing = LineAfterCancel(cancellationToken);
                if (closing != null)
                {
                    OnError(closing);
                }
            }
            catch (NullReferenceException nrex)
            {
                // Logged with its stack trace and reported to the user as an internal error.
                Debug.LogError($"NullReferenceException in ProcessAsync: {nrex.Message}\n{nrex.StackTrace}");
                OnError($"Internal error: {nrex.Message}");
            }
            catch (Exception ex)
            {
                // Other failures show the exception text to the user and log the detailed line
                // built by FailureMessage.
                var shown = FailureMessage(ex, out var logLine);
                Debug.LogWarning(logLine);
                OnError(shown);
            }
        }

        /// <summary>
        /// What to show the user and what to log when a turn cannot be completed. The shown text
        /// is the exception's message; the log line also carries the status code, attempt count
        /// and wait time when the failure came from the assistant service.
        /// </summary>
        internal static string FailureMessage(Exception ex, out string logLine)
        {
            // Walks the InnerException chain and uses the first AssistantException that carries a
            // status code. For status 503, three attempts and WaitedFor of 42.3 s the log reads
            // "[Assistant request failed: <reason>, last status 503, 3 attempt(s) over 42s]".
            // Otherwise the outermost exception's type and message are logged.
            for (var cursor = ex; cursor != null; cursor = cursor.InnerException)
            {
                if (cursor is AssistantException assistant && assistant.StatusCode != null)
                {
                    var waited = assistant.WaitedFor == null ? "" : $" over {assistant.WaitedFor.Value.TotalSeconds:0}s";
                    logLine = $"[Assistant request failed: {assistant.Reason}, last status {assistant.StatusCode}, " +
                              $"{assistant.Attempts} attempt(s){waited}]";
                    return assistant.Message;
                }
            }

            logLine = ex == null ? "[Assistant request failed: no exception]" : $"[Assistant request failed: {ex.GetType().Name}: {ex.Message}]";
            return ex?.Message ?? "The assistant request failed.";
        }

        private void OnProcessed(string content)
        {
            // Strips leading whitespace and raises OnProcessedEvent even for blank text. For
            // non-blank text it stops current speech, starts a spoken copy when unmuted, and logs
            // the text in MaxLogSize pieces, labelled silent when muted.
            content = LeadingWhitespaceGate.TrimLeading(content);
            OnProcessedEvent.Invoke(content);

            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            if (_textToSpeech.IsSpeaking)
            {
                _textToSpeech.StopSpeaking();
            }

            if (!_isMuted)
            {
                // Not awaited; the speech runs on its own, using the current turn's token when
                // there is one.
                _shell.StreamingSpeech?.SpeakAsync(content, _processingCts?.Token ?? CancellationToken.None);

                foreach (var chunk in LogTextChunker.Split(content, MaxLogSize))
                {
                    Debug.Log($"{Name}: {ConsoleReply(chunk)}");
                }
            }
            else
            {
                foreach (var chunk in LogTextChunker.Split(content, MaxLogSize))
                {
                    Debug.Log($"{Name} (silent): {ConsoleReply(chunk)}");
                }
            }
        }

        private void OnProcessedSilent(string content)
        {
            // Same as OnProcessed but never speaks and never stops current speech.
            content = LeadingWhitespaceGate.TrimLeading(content);
            OnProcessedEvent.Invoke(content);

            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            foreach (var chunk in LogTextChunker.Split(content, MaxLogSize))
            {
                Debug.Log($"{Name}: {ConsoleReply(chunk)}");
            }
        }

        private void OnError(string error)
        {
            // Only queues the message; HandleError runs from Update.
            _errorQueue.Enqueue(error);
        }

        private void HandleError(string error)
        {
            // Raising OnErrorEvent also sends a chat error through the listener wired in
            // SetBridge; then the error is logged and shown as a growl.
            OnErrorEvent.Invoke(error);

            Debug.LogWarning($"Assistant Error: {EscapeRichText(error)}");

            var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();
            growl?.AddWarning($"{Name} encountered an error: {error}");
        }

        /// <summary>
        /// Converts raw http/https URLs in already-escaped panel text into rich-text
        /// hyperlinks. Call only on content that has gone through <see cref="EscapeRichText"/>
        /// first; this emits intentional link markup that must bypass the escape pass.
        /// </summary>
        internal static string FormatUrls(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return System.Text.RegularExpressions.Regex.Replace(
                    text,
                    @"(https?://[^\s<>""']+)",
                    match =>
                    {
                        var url = match.Value;
                        var safeUrl = url.Replace("\"", "%22");
                        return $"<link=\"{safeUrl}\"><color=#66AAFF><u>{url}</u></color></link>";
                    });
        }

        /// <summary>
        /// Escapes untrusted text for the rich-text console.
        /// </summary>
        private static string EscapeRichText(string text)
        {
            return UntrustedText.ForRichText(text);
        }

        /// <summary>
        /// Escapes model output for the console and marks up its http/https links. The chat
        /// browser has its own renderer and never passes through this.
        /// </summary>
        internal static string ConsoleReply(string text)
        {
            // Escaping comes first; running FormatUrls first would have its link markup escaped
            // into visible text.
            return FormatUrls(EscapeRichText(text));
        }

        /// <summary>
        /// Formats colored log text and splits it into chunks that fit the
        /// console-log limit. Each chunk opens and closes <c><color></c> so chunks
        /// stay independently valid for the Unity rich-text console.
        /// </summary>
        private static void LogChunked(string colorHex, string prefix, string inner, string suffix = "")
        {
            // Reserve room for the color/prefix/suffix wrapper and a continuation label.
            var overhead = $"<color={colorHex}></color>{prefix}{suffix}".Length;
            // With color #FFD700 and prefix "[Thinking] " the overhead is 34 characters and the
            // payload 8000 - 34 - 16 = 7950. A 16000-character text then gives (16000 + 7949) /
            // 7950 = 3 pieces of 7950, 7950 and 100, labelled [1/3] to [3/3]. The payload never
            // goes below 256.
            var payload = MaxLogSize - overhead - 16;
            if (payload < 256)
            {
                payload = 256;
            }

            if (inner.Length <= payload)
            {
                Debug.Log($"<color={colorHex}>{prefix}{inner}{suffix}</color>");
                return;
            }

            var total = (inner.Length + payload - 1) / payload;
            for (var i = 0; i < total; i++)
            {
                var offset = i * payload;
                var remaining = inner.Length - offset;
                var take = remaining < payload ? remaining : payload;
                var piece = inner.Substring(offset, take);
                Debug.Log($"<color={colorHex}>{prefix}[{i + 1}/{total}] {piece}{suffix}</color>");
            }
        }

        internal static bool EndsWithSentenceBoundary(string text)
        {
            // A boundary is a trailing newline, or one of . ! ? : followed by one whitespace
            // character: "Done. " and "Steps:\n" qualify, "Done." and "3.5" do not, so a sentence
            // is flushed only once the next chunk brings its space. Text shorter than two
            // characters never qualifies, even "\n".
            if (string.IsNullOrEmpty(text) || text.Length < 2)
            {
                return false;
            }

            if (text.EndsWith("\n"))
            {
                return true;
            }

            var last = text[text.Length - 1];
            var secondLast = text[text.Length - 2];

            return (secondLast == '.' || secondLast == '!' || secondLast == '?' || secondLast == ':') && char.IsWhiteSpace(last);
        }

        /// <summary>
        /// No-op when already muted. Otherwise the mute event fires and Stop cancels the turn and
        /// silences speech before the mute line is spoken through the text-to-speech coroutine.
        /// </summary>
        [CommandDescription("Mutes the AI assistant voice output.")]
        public void Mute()
        {
            if (_isMuted)
            {
                return;
            }

            _isMuted = true;
            OnMuted.Invoke(true);
            Stop();

            if (!string.IsNullOrWhiteSpace(MutedResponse))
            {
                StartCoroutine(_textToSpeech.Speak(MutedResponse));
            }

            var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();
            growl.AddNotification($"{Name} was muted.");
        }

        [CommandDescription("Unmutes the AI assistant voice output.")]
        public void Unmute()
        {
            if (!_isMuted)
            {
                return;
            }

            // Unmuting restarts nothing; the next turn takes the speaking path.
            _isMuted = false;
            OnMuted.Invoke(false);

            if (!string.IsNullOrWhiteSpace(UnmutedResponse))
            {
                StartCoroutine(_textToSpeech.Speak(UnmutedResponse));
            }

            var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();
            growl.AddNotification($"{Name} was unmuted.");
        }

        /// <summary>
        /// Acts only while speech is playing. Cancelling the linked _speechCts stops this turn's
        /// speech queue without cancelling the turn: the stream continues, speechDone completes
        /// with false, and the reply still ends with OnProcessedEvent.
        /// </summary>
        public void InterruptSpeech()
        {
            if (!_textToSpeech.IsSpeaking)
            {
                return;
            }

            _speechCts?.Cancel();
            _textToSpeech.StopSpeaking();

            Debug.Log($"<color=#FFA500><i>[Speech interrupted]</i></color>");
            OnStopped.Invoke();
        }

        #region UnitySink
        /// <summary>
        /// Called once per failed attempt while the backend is retrying. The first one per
        /// turn posts a notice into the chat so the user knows the reply is still coming.
        /// </summary>
        internal void OnBackendRetrying(int attempt, TimeSpan delay)
        {
            // Interlocked.Increment returns the new count, so only the first failed attempt after
            // StreamResponseAsync zeroed the counter posts the chat notice; later attempts only
            // log.
            var first = System.Threading.Interlocked.Increment(ref _backendRetriesThisTurn) == 1;
            Debug.Log($"<color=#888888>[Assistant service not answering: attempt {attempt} " +
                      $"in {delay.TotalSeconds:0.#}s]</color>");

            if (first)
            {
                _bridge?.Send(ChatEvent.Notice(RetryingNotice));
            }
        }

        /// <summary>
        /// What the chat says while the first reply has not arrived, stated with the backend's
        /// own cold-start budget.
        /// </summary>
        internal static string RetryingNotice =>
                "The assistant service is not answering. Trying again for up to " +
                $"{IF.AI.Assistant.Backend.Proxy.ProxyChatClient.ColdStartBudget.TotalSeconds:0} seconds.";

        /// <summary>
        /// Called when a tool is invoked: counts it for the empty-turn check and announces it in
        /// the console and the chat.
        /// </summary>
        internal void OnToolInvoking(string toolName)
        {
            // Every tool raises the tool count; directive tools also raise the directive count,
            // which EmptyResponseMessage subtracts.
            System.Threading.Interlocked.Increment(ref _toolsInvokedThisTurn);

            if (IsDirectiveTool(toolName))
            {
                System.Threading.Interlocked.Increment(ref _directiveToolsInvokedThisTurn);
            }

            Debug.Log($"<color={ToolColor}>[Thinking: {toolName}]</color>");
            _bridge?.Send(ChatEvent.ToolCallStart(toolName));
        }

        /// <summary>
        /// Whether <paramref name="toolName"/> is one of the client-side directives. Matched on
        /// the part after the last <c>-</c>, which is what <see cref="DirectiveTools"/> names.
        /// </summary>
        internal static bool IsDirectiveTool(string toolName)
        {
            if (string.IsNullOrEmpty(toolName))
            {
                return false;
            }

            // Only the text after the last hyphen is compared, ignoring case:
            // "ops-ShowNotification" and "shownotification" match, while "ShowNotification-"
            // leaves an empty title and does not.
            var sep = toolName.LastIndexOf('-');
            var title = sep < 0 ? toolName : toolName.Substring(sep + 1);
            return DirectiveTools.Contains(title);
        }

        /// <summary>
        /// Tool titles compared case-insensitively by IsDirectiveTool.
        /// </summary>
        private static readonly HashSet<string> DirectiveTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                                                                 {
                                                                         "ShowNotification",
                                                                         "SurfaceInline",
                                                                         "OpenConversation",
                                                                         "FocusConversation",
                                                                         "SpawnTrain",
                                                                         "CloseTrain",
                                                                         "GoToService",
                                                                 };

        /// <summary>
        /// What to put in the panel when a turn has produced no reply text, or null when there is
        /// nothing to say because only directive tools ran.
        /// </summary>
        internal static string EmptyResponseMessage(int toolsInvoked, int directiveToolsInvoked)
        {
            // Worked cases: 2 tools that were both directives give null; 0 tools give the
            // didn't-get-a-reply line; 3 tools with 1 directive count 2 and give the plural line;
            // 1 tool that is not a directive gives the singular line.
            var clientTools = toolsInvoked - directiveToolsInvoked;

            // Only directives ran: they already spoke for the turn, so an empty reply is expected.
            if (directiveToolsInvoked > 0 && clientTools <= 0)
            {
                return null;
            }

            if (toolsInvoked <= 0)
            {
                return "I didn't get a reply back, so I haven't checked anything yet. Please ask again.";
            }

            var count = Math.Max(clientTools, 1);

            if (count != 1)
            {
                return $"I ran {count} tools but stopped before writing my answer, so I haven't reached a conclusion. " +
                       "Their raw results are in the cards above.";
            }

            return "I ran 1 tool but stopped before writing my answer, so I haven't reached a conclusion. Its raw result is in the card above.";
        }

        /// <summary>
        /// An empty turn is a failure when no tool ran at all.
        /// </summary>
        internal static bool EmptyResponseIsFailure(int toolsInvoked)
        {
            // Only the total matters: any tool run turns an empty reply into a closing notice
            // rather than an error.
            return toolsInvoked == 0;
        }

        /// <summary>
        /// The line to show after a turn ended in cancellation. Returns null when the turn's own
        /// token was cancelled (a Stop or session reset); otherwise the cancellation came from
        /// elsewhere, such as a timeout, and <see cref="TimeoutLine"/> is shown.
        /// </summary>
        internal static string LineAfterCancel(CancellationToken turnToken)
        {
            // The check is on the turn's own token as captured when streaming began.
            return turnToken.IsCancellationRequested ? null : TimeoutLine;
        }

        /// <summary>
        /// Reports a turn that ended without reply text: as an error when no tool ran, otherwise
        /// as a closing notice. Returns false when there is nothing to report.
        /// </summary>
        private bool ReportEmptyTurn()
        {
            // Failure messages go to the error queue and show as errors and growls; others are
            // queued as turn-ending notices. Both return true, which tells the caller to skip
            // OnProcessedEvent.
            var toolsInvoked = _toolsInvokedThisTurn;
            var message = EmptyResponseMessage(toolsInvoked, _directiveToolsInvokedThisTurn);
            if (message == null)
            {
                return false;
            }

            if (EmptyResponseIsFailure(toolsInvoked))
            {
                OnError(message);
                return true;
            }

            _noticeQueue.Enqueue((message, true));
            return true;
        }

        /// <summary>
        /// Delivers a queued status line to the console and the chat.
        /// </summary>
        private void HandleNotice(string notice, bool endsTurn)
        {
            // The console copy is escaped and its links formatted; the chat gets a closing notice
            // when the line ends the turn, a plain notice otherwise.
            Debug.Log(FormatUrls(EscapeRichText(notice)));
            _bridge?.Send(endsTurn ? ChatEvent.ClosingNotice(notice) : ChatEvent.Notice(notice));
        }

        /// <summary>
        /// Fires as each tool begins, so listeners can be told what is about to run.
        /// </summary>
        internal void RaiseToolCallStarted(string toolName, string arguments)
        {
            ToolCallStarted?.Invoke(toolName, arguments);
        }

        /// <summary>
        /// Raised when a tool has finished; logs the completion to the console.
        /// </summary>
        internal void OnToolCompleted(string toolName, string result)
        {
            // Listeners are told before the console line is written.
            ToolCallFinished?.Invoke(toolName, result);
            Debug.Log($"<color={ToolColor}>[Done: {toolName}]</color>");
        }

        internal void OnToolResult(string toolName, string value, bool success)
        {
            // Sends the tool's result value and success flag to the chat.
            _bridge?.Send(ChatEvent.ToolCallEnd(toolName, value, success));
        }
        #endregion

        [CommandDescription("Stops the current AI response but continues processing queued prompts.")]
        public void Stop()
        {
            // Discards any action held by AtTurnEnd first, so it does not run at the end of the
            // stopped turn.
            _heldSwitch.Discard();

            // Captured before cancelling, so the interrupt line and growl appear only when
            // something was processing or speaking.
            var wasWorking = _isProcessing || _textToSpeech.IsSpeaking;

            _processingCts?.Cancel();
            _textToSpeech.StopStreamingSpeech();
            _textToSpeech.StopSpeaking();

            // The queue coroutine is stopped outright; a new one is started below if text prompts
            // are still waiting.
            if (_queueCoroutine != null)
            {
                StopCoroutine(_queueCoroutine);
                _queueCoroutine = null;
            }

            _isProcessing = false;

            if (wasWorking)
            {
                Debug.Log($"<color=#FFA500><i>[Tool interrupted]</i></color>");

                var growl = this.GetSingleInstanceComponent<GrowlManagerControl>();
                growl.AddNotification($"{Name} was interrupted.");
            }

            // Raised even when nothing was running, which also sends an interrupt event to the
            // chat.
            OnStopped.Invoke();

            // Only the text queue is checked here.
            if (!_promptQueue.IsEmpty)
            {
                _queueCoroutine = StartCoroutine(ProcessQueueCoroutine());
            }
        }

        /// <summary>
        /// Runs <paramref name="run"/> once the current turn has finished, or right now when none
        /// is in progress.
        /// </summary>
        public void AtTurnEnd(Action run, Action dropped)
        {
            // Whether to run now or hold is decided from _isProcessing at call time; a held action
            // is released in ProcessQueueCoroutine after the turn.
            _heldSwitch.RunOrHold(_isProcessing, run, dropped);
        }

        /// <summary>
        /// Releases a held switch, so it does not fire at the end of the turn.
        /// </summary>
        public void DiscardHeldSwitch()
        {
            _heldSwitch.Discard();
        }

        /// <summary>
        /// Empties both prompt queues synchronously, whether or not a turn is in flight, and says
        /// so to the UI. Returns how many were dropped.
        /// </summary>
        public int DropQueuedPrompts()
        {
            // Leaves the running turn alone. OnQueueChanged fires with zero only when something
            // was dropped.
            var dropped = 0;

            while (_promptQueue.TryDequeue(out _))
            {
                dropped++;
            }

            while (_multimodalQueue.TryDequeue(out _))
            {
                dropped++;
            }

            if (dropped > 0)
            {
                OnQueueChanged.Invoke(0);
            }

            return dropped;
        }

        [CommandDescription("Stops the AI assistant and clears all pending prompts.")]
        public void StopAll()
        {
            // Drains only the text queue before Stop, so Stop finds it empty and does not restart
            // the queue; the number cleared is logged afterwards.
            var clearedCount = 0;
            while (_promptQueue.TryDequeue(out _))
            {
                clearedCount++;
            }

            Stop();

            if (clearedCount > 0)
            {
                Debug.Log($"<color=#FFA500><i>[Cleared {clearedCount} pending prompt(s)]</i></color>");
            }
        }

        public void StopSpeaking()
        {
            // Silences speech without cancelling the turn, since only the linked speech source is
            // cancelled; both one-shot and streaming speech are stopped.
            _speechCts?.Cancel();
            _textToSpeech.StopSpeaking();
            _textToSpeech.StopStreamingSpeech();
        }

        /// <summary>
        /// Adapts a callback to IObserver for the bridge's Received stream: each event goes to the
        /// callback, stream errors are logged as warnings and completion is ignored.
        /// </summary>
        private sealed class ChatEventObserver : IObserver<ChatEvent>
        {
            private readonly Action<ChatEvent> _onNext;

            public ChatEventObserver(Action<ChatEvent> onNext)
            {
                _onNext = onNext;
            }

            public void OnNext(ChatEvent value)
            {
                _onNext(value);
            }

            public void OnError(Exception error)
            {
                Debug.LogWarning("Chat bridge error: " + error.Message);
            }

            public void OnCompleted()
            {
            }
        }
    }
}
