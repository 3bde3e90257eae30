/*
 * Wraps one assistant conversation for a host: each streamed chunk passes straight through to the
 * caller while the whole reply is collected, with events raised around the turn. After the stream
 * ends, the thinking and spoken tag contents are pulled out of the collected reply, the full text
 * is reported, and the conversation is saved if a session store was given. The session methods
 * restore, list or start sessions through the store and then replace the assistant's history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Session;
using IF.AI.Assistant.Core.Speech;

namespace IF.AI.Assistant.Client.Unity
{
    /// <summary>
    /// The host's handle on one conversation: streams turns, splits the reply's channels (text in
    /// &lt;thinking&gt; goes to <see cref="OnThinkingReceived"/>, text in &lt;spoken&gt; to <see cref="OnSpokenReceived"/>),
    /// and keeps the conversation in the session store after each turn.
    /// </summary>
    public sealed class UnityShell : IDisposable
    {
        private readonly IAssistant _assistant;
        private readonly ISessionManager _sessions;

        /// <summary>
        /// Only the assistant is required; the second argument is ignored, and a null session
        /// manager turns off saving and restoring.
        /// </summary>
        public UnityShell(IAssistant assistant, object unused, StreamingSpeechSynthesizer streamingSpeech, ISessionManager sessions)
        {
            _assistant = assistant ?? throw new ArgumentNullException(nameof(assistant));
            StreamingSpeech = streamingSpeech;
            _sessions = sessions;
        }

        public event Action OnProcessing;
        public event Action<string> OnProcessed;
        public event Action<string> OnError;
        public event Action<string> OnThinkingReceived;
        public event Action<string> OnSpokenReceived;

        public IAssistant Assistant => _assistant;
        public StreamingSpeechSynthesizer StreamingSpeech { get; }
        public IReadOnlyList<ChatMessage> History => _assistant.History;
        public bool IsSessionPersistenceAvailable => _sessions != null;

        public IAsyncEnumerable<string> ProcessStreamingAsync(string input, CancellationToken cancellationToken = default)
            => ProcessStreamingAsync(new List<ContentPart> { new TextContent(input) }, cancellationToken);

        public async IAsyncEnumerable<string> ProcessStreamingAsync(List<ContentPart> input, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            OnProcessing?.Invoke();
            var reply = new StringBuilder();
            // The enumerator is driven by hand because C# does not allow yield return inside a try
            // block that has a catch clause; the inner try wraps only MoveNextAsync so the yield
            // can stay outside it.
            var enumerator = _assistant.ProcessStreamingAsync(input, cancellationToken).GetAsyncEnumerator(cancellationToken);
            try
            {
                while (true)
                {
                    string chunk;
                    try
                    {
                        if (!await enumerator.MoveNextAsync().ConfigureAwait(false)) break;
                        chunk = enumerator.Current;
                    }
                    catch (Exception e) when (!(e is OperationCanceledException))
                    {
                        // Failures other than cancellation are reported through OnError and then
                        // rethrown; cancellation propagates without OnError.
                        OnError?.Invoke(e.Message);
                        throw;
                    }
                    reply.Append(chunk);
                    yield return chunk;
                }
            }
            finally
            {
                // Runs when the stream ends, fails or the caller stops enumerating early, so the
                // assistant's stream is always disposed.
                await enumerator.DisposeAsync().ConfigureAwait(false);
            }

            // Reached only when the whole stream was read; a failed stream or a caller that stops
            // early gets no channel events, no OnProcessed and no save.
            var text = reply.ToString();
            foreach (var thought in Channel(text, "thinking")) OnThinkingReceived?.Invoke(thought);
            foreach (var spoken in Channel(text, "spoken")) OnSpokenReceived?.Invoke(spoken);
            OnProcessed?.Invoke(text);
            // The conversation is saved after every completed turn, using the same cancellation
            // token.
            if (_sessions != null) await _sessions.SaveAsync(_assistant, cancellationToken).ConfigureAwait(false);
        }

        private static IEnumerable<string> Channel(string text, string tag)
        {
            var open = "<" + tag + ">";
            var close = "</" + tag + ">";
            // Each search for the next opening tag starts one character past the previous match,
            // and tags match case-sensitively. A body runs to the first closing tag after it, or
            // to the end of the text if there is none; bodies that are empty after trimming are
            // skipped. Example: "<spoken> Hi </spoken><spoken> </spoken>" yields only "Hi".
            for (var at = text.IndexOf(open, StringComparison.Ordinal); at >= 0; at = text.IndexOf(open, at + 1, StringComparison.Ordinal))
            {
                var end = text.IndexOf(close, at, StringComparison.Ordinal);
                var body = end < 0 ? text.Substring(at + open.Length) : text.Substring(at + open.Length, end - at - open.Length);
                if (body.Trim().Length > 0) yield return body.Trim();
            }
        }

        /// <summary>Restores the newest stored session into the conversation.</summary>
        public async Task<SessionRestoreResult> RestoreSessionAsync()
        {
            if (_sessions == null) return new SessionRestoreResult();
            // Index 0 is the newest session; the result is returned whether or not anything was
            // restored.
            var result = await _sessions.RestoreAsync(0).ConfigureAwait(false);
            if (result.WasRestored) _assistant.RestoreHistory(result.Messages, result.SessionName);
            return result;
        }

        /// <summary>Restores the session numbered as <see cref="ListSessionsAsync"/> shows them (1 = newest); returns its messages.</summary>
        public async Task<IList<ChatMessage>> RestoreSessionAsync(int sessionNumber)
        {
            if (_sessions == null || sessionNumber < 1) return new List<ChatMessage>();
            // The 1-based number the user sees becomes the store's 0-based index, so 1 becomes 0;
            // numbers below 1 return an empty list without asking the store.
            var result = await _sessions.RestoreAsync(sessionNumber - 1).ConfigureAwait(false);
            if (result.WasRestored) _assistant.RestoreHistory(result.Messages, result.SessionName);
            return result.Messages;
        }

        public Task<IReadOnlyList<SessionSummary>> ListSessionsAsync()
            => _sessions?.ListAsync() ?? Task.FromResult<IReadOnlyList<SessionSummary>>(Array.Empty<SessionSummary>());

        /// <summary>Starts a fresh session: the history is cleared and later turns are stored under a new id.</summary>
        public Task NewSessionAsync()
        {
            // Without a store the new id is a GUID in "N" format, 32 hex digits with no dashes.
            _assistant.RestoreHistory(new List<ChatMessage>(), _sessions?.NewSessionId() ?? Guid.NewGuid().ToString("N"));
            return Task.CompletedTask;
        }

        public Task StartNewSessionAsync() => NewSessionAsync();

        public void ClearHistory() => _assistant.ClearHistory();

        /// <summary>
        /// The shell owns nothing it has to release.
        /// </summary>
        public void Dispose() { }
    }
}
