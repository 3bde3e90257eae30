/*
 * Turns streamed or complete reply text into short pieces that are synthesized and played one
 * after another, and gives the model a tool to list or change the voice. SmartChunker buffers text
 * and releases at most one chunk per AddContent call, so callers need FlushRemaining at the end to
 * get what is left. StreamingSpeechSynthesizer splits a whole text with a chunker whose timer is
 * effectively off. It then overlaps synthesis of each next chunk with playback of the current one,
 * raising events around each chunk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Speech;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace IF.AI.Assistant.Core.Speech
{
    /// <summary>
    /// Cuts streamed text into speakable chunks: in Sentence mode a chunk ends at a sentence end and holds at least
    /// MinChunkLength characters, unless the text has waited MaxBufferTimeMs; Paragraph mode cuts at blank lines; None never cuts.
    /// </summary>
    public sealed class SmartChunker
    {
        private readonly VoiceChunkingOptions _options;
        private readonly StringBuilder _buffer = new StringBuilder();
        /// <summary>
        /// Measures how long the oldest unsent text has waited. It restarts when text arrives in an
        /// empty buffer and after every cut.
        /// </summary>
        private readonly Stopwatch _since = new Stopwatch();

        public SmartChunker(VoiceChunkingOptions options) { _options = options ?? new VoiceChunkingOptions(); }

        public string AddContent(string content)
        {
            if (string.IsNullOrEmpty(content)) return null;
            if (_buffer.Length == 0) _since.Restart();
            _buffer.Append(content);
            // In None mode text only accumulates, and FlushRemaining is the only way to get it
            // out.
            if (_options.Mode == ChunkingMode.None) return null;
            var text = _buffer.ToString();
            var overdue = _since.ElapsedMilliseconds >= _options.MaxBufferTimeMs;
            var cut = -1;
            // The whole buffer is rescanned from the start on each call.
            for (var i = 0; i < text.Length; i++)
            {
                if (!IsBoundary(text, i)) continue;
                // When not overdue, the cut is the first boundary that makes a piece of at least
                // MinChunkLength characters. When overdue the loop keeps going, so the cut is the
                // last boundary, sending as much as possible. Example with a minimum of 20 on "Hi.
                // How are you today? Fine": the '.' at index 2 gives 3 characters, which is too
                // short. The '?' at index 21 gives 22, so the piece is "Hi. How are you today?"
                // and " Fine" stays buffered.
                if (i + 1 >= _options.MinChunkLength || overdue) { cut = i + 1; if (!overdue) break; }
            }
            // With no usable boundary, the text waits for more content.
            if (cut <= 0) return null;
            var chunk = text.Substring(0, cut).Trim();
            // The boundary character is removed with the piece. Leading whitespace left in the
            // buffer is trimmed off when the next piece is cut.
            _buffer.Remove(0, cut);
            _since.Restart();
            // A piece that is only whitespace is dropped, but it is still removed from the buffer.
            return chunk.Length > 0 ? chunk : null;
        }

        public string FlushRemaining()
        {
            // The stopwatch is not reset here, but the next AddContent restarts it because the
            // buffer is empty.
            var rest = _buffer.ToString().Trim();
            _buffer.Clear();
            return rest.Length > 0 ? rest : null;
        }

        private bool IsBoundary(string text, int i)
        {
            // Paragraph mode cuts after the second newline of a pair.
            if (_options.Mode == ChunkingMode.Paragraph) return text[i] == '\n' && i > 0 && text[i - 1] == '\n';
            // A sentence end is . ! ? or a newline, followed by whitespace (so "3.5" and "e.g." mid-word stay whole).
            if (text[i] == '\n') return true;
            // Punctuation at the very end of the buffer is not a boundary yet, because the
            // following character has not arrived.
            return (text[i] == '.' || text[i] == '!' || text[i] == '?') && i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]);
        }
    }

    public sealed class SpeechChunkEventArgs : EventArgs
    {
        public int ChunkIndex { get; set; }
        public string Text { get; set; }
        public bool IsLastChunk { get; set; }
    }

    /// <summary>
    /// Speaks text chunk by chunk: the next chunk is synthesized while the current one plays.
    /// </summary>
    public sealed class StreamingSpeechSynthesizer
    {
        private readonly ITextToSpeech _tts;
        private readonly IAudioPlayer _player;
        private readonly VoiceChunkingOptions _options;
        private readonly ILogger _logger;

        public StreamingSpeechSynthesizer(ITextToSpeech tts, IAudioPlayer player, VoiceChunkingOptions options, ILogger logger = null)
        {
            _tts = tts; _player = player; _options = options ?? new VoiceChunkingOptions(); _logger = logger ?? NullLogger.Instance;
        }

        public event EventHandler<SpeechChunkEventArgs> ChunkStarting;
        public event EventHandler<SpeechChunkEventArgs> ChunkCompleted;
        public event EventHandler SpeechCompleted;

        public IReadOnlyList<string> Chunk(string text)
        {
            // With MaxBufferTimeMs at int.MaxValue, the text is never overdue in practice, so
            // pieces are cut only by length and boundaries.
            var chunker = new SmartChunker(new VoiceChunkingOptions { Mode = _options.Mode, MinChunkLength = _options.MinChunkLength, MaxBufferTimeMs = int.MaxValue });
            var chunks = new List<string>();
            var first = chunker.AddContent(text);
            // Each added space lets a trailing '.' become a boundary and pulls the next piece out
            // of text already buffered. Example with a minimum of 5 on "Hello there. Bye.": the
            // first call gives "Hello there.", the next " " call gives "Bye.", the third gives
            // null, and the flush returns nothing. In None mode the whole text comes back from the
            // flush as a single chunk.
            while (first != null) { chunks.Add(first); first = chunker.AddContent(" "); }
            var rest = chunker.FlushRemaining();
            if (rest != null) chunks.Add(rest);
            return chunks;
        }

        public async Task SpeakAsync(string text, CancellationToken cancellationToken = default)
        {
            // Without a speech engine, a player or any text, the method returns without raising
            // any event.
            if (_tts == null || _player == null || string.IsNullOrWhiteSpace(text)) return;
            var chunks = Chunk(text);
            // The first synthesis starts before the loop, so it can already be running when the
            // first ChunkStarting fires.
            Task<byte[]> next = chunks.Count > 0 ? _tts.SynthesizeToAudioAsync(chunks[0], cancellationToken) : null;
            for (var i = 0; i < chunks.Count; i++)
            {
                // The token is checked before each chunk. A cancelled call throws, and
                // SpeechCompleted is not raised.
                cancellationToken.ThrowIfCancellationRequested();
                var args = new SpeechChunkEventArgs { ChunkIndex = i, Text = chunks[i], IsLastChunk = i == chunks.Count - 1 };
                // ChunkStarting fires before this chunk's audio has been awaited.
                ChunkStarting?.Invoke(this, args);
                var audio = await next.ConfigureAwait(false);
                // The next chunk's synthesis starts before this chunk plays, so synthesis and
                // playback overlap.
                next = i + 1 < chunks.Count ? _tts.SynthesizeToAudioAsync(chunks[i + 1], cancellationToken) : null;
                // ChunkCompleted fires once the audio is ready, before it is played.
                ChunkCompleted?.Invoke(this, args);
                // A null or empty result is skipped with a debug log, and speaking continues with
                // the next chunk.
                if (audio != null && audio.Length > 0) await _player.PlayAsync(audio, cancellationToken).ConfigureAwait(false);
                else _logger.LogDebug("Chunk {Index} had no audio (speech unavailable)", i);
            }
            SpeechCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class VoiceParameters
    {
        [Description("Voice to use; empty to list the voices")] public string Voice { get; set; }
    }

    /// <summary>Lets the model list the voices or change the voice.</summary>
    public sealed class VoiceTool : ToolBase<VoiceParameters>
    {
        private readonly ITextToSpeech _tts;
        private readonly Action<string> _changed;
        private readonly ILogger _logger;

        public VoiceTool(ITextToSpeech tts, Action<string> changed, ILogger logger = null)
        {
            _tts = tts; _changed = changed; _logger = logger ?? NullLogger.Instance;
        }

        public override string Name => "Voice";
        public override string Description => "List the available voices, or change the voice Tessa speaks with.";

        public override async Task<ToolResult> ExecuteAsync(VoiceParameters parameters, CancellationToken cancellationToken = default)
        {
            // A blank or missing voice lists the voices instead of changing the voice.
            if (string.IsNullOrWhiteSpace(parameters?.Voice))
            {
                var voices = await _tts.GetAvailableVoicesAsync(null, cancellationToken).ConfigureAwait(false);
                // When the engine reports no voices, the reply names the current voice, or
                // "default" if none is set.
                return ToolResult.Success(voices.Count == 0
                    ? $"Current voice: {_tts.CurrentVoice ?? "default"}; no voice list is available."
                    : "Voices: " + string.Join(", ", voices.Select(v => v.Name)));
            }
            // The name is passed as given, without checking it against the list. The callback, if
            // one was given, is told afterwards.
            _tts.SetVoice(parameters.Voice);
            _changed?.Invoke(parameters.Voice);
            return ToolResult.Success("Voice set to " + parameters.Voice + ".");
        }
    }
}
