/*
 * Defines the speech side of the assistant: recognizing the user's voice, speaking replies,
 * playing audio and letting the host mute or interrupt speech. Recognition returns a
 * SpeechRecognitionResult whose flags tell success, cancellation and error apart. Speaking can
 * take a whole text, can produce WAV bytes, or can be fed text as it streams in, cut into chunks
 * by VoiceChunkingOptions. The audio players take WAV data either as whole clips or as a queue.
 * Session types carry a multimodal user turn and the saved conversations a later run can restore.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;

namespace IF.AI.Assistant.Abstractions.Speech
{
    /// <summary>
    /// Exactly one of three outcomes: success with Text, an error with ErrorMessage, or a
    /// cancellation with ErrorMessage.
    /// </summary>
    public sealed class SpeechRecognitionResult
    {
        public bool IsSuccess { get; private set; }
        public bool IsCancelled { get; private set; }
        public string Text { get; private set; }
        public string ErrorMessage { get; private set; }
        public static SpeechRecognitionResult Success(string text) => new SpeechRecognitionResult { IsSuccess = true, Text = text };
        /// <summary>
        /// An error leaves both IsSuccess and IsCancelled false, which is how it is told apart from
        /// a cancellation.
        /// </summary>
        public static SpeechRecognitionResult Error(string message) => new SpeechRecognitionResult { ErrorMessage = message };
        public static SpeechRecognitionResult Cancelled(string message) => new SpeechRecognitionResult { IsCancelled = true, ErrorMessage = message };
    }

    public interface ISpeechToText
    {
        Task<SpeechRecognitionResult> RecognizeOnceAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The callback fires once per recognized phrase until StopContinuousRecognitionAsync is
        /// called.
        /// </summary>
        Task StartContinuousRecognitionAsync(Action<SpeechRecognitionResult> onRecognized, CancellationToken cancellationToken = default);
        Task StopContinuousRecognitionAsync();
    }

    public sealed class VoiceInfo
    {
        public string Name { get; set; }
        public string Locale { get; set; }
        public string DisplayName { get; set; }
    }

    public enum ChunkingMode { Sentence, Paragraph, None }

    public sealed class VoiceChunkingOptions
    {
        public ChunkingMode Mode { get; set; } = ChunkingMode.Sentence;
        /// <summary>A chunk is let go only once it holds at least this many characters (and ends a sentence).</summary>
        public int MinChunkLength { get; set; } = 60;
        /// <summary>Buffered text older than this is let go at the next boundary whatever its length.</summary>
        public int MaxBufferTimeMs { get; set; } = 3000;
    }

    public interface ITextToSpeech
    {
        bool IsSpeaking { get; }
        string CurrentVoice { get; }
        void SetVoice(string voiceName);
        Task SpeakAsync(string text, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns the audio instead of playing it, for hosts that play it through an IAudioPlayer
        /// or IStreamingAudioPlayer.
        /// </summary>
        Task<byte[]> SynthesizeToAudioAsync(string text, CancellationToken cancellationToken = default);
        Task StopSpeakingAsync();
        Task SpeakWithVoiceAsync(string text, string voiceName, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<VoiceInfo>> GetAvailableVoicesAsync(string locale = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// The caller's function is handed a delegate to push text pieces as they arrive, plus the
        /// token; options controls how the pushed text is cut into spoken chunks.
        /// </summary>
        Task SpeakStreamingAsync(Func<Func<string, Task>, CancellationToken, Task> streamProcessor,
            VoiceChunkingOptions options = null, CancellationToken cancellationToken = default);
    }

    /// <summary>Plays whole WAV clips, one after the other.</summary>
    public interface IAudioPlayer
    {
        bool IsPlaying { get; }
        Task PlayAsync(byte[] wavData, CancellationToken cancellationToken = default);
        void Stop();
    }

    /// <summary>
    /// For audio that arrives in pieces: start, enqueue WAV clips as they are synthesized, then
    /// complete once no more will come.
    /// </summary>
    public interface IStreamingAudioPlayer
    {
        bool IsPlaying { get; }
        void StartStreaming();
        void EnqueueWavData(byte[] wavData);
        void CompleteStreaming();
        void Stop();
    }

    /// <summary>What hosts the spoken side of the assistant: mute and interrupt.</summary>
    public interface ISpeechControl
    {
        bool IsMuted { get; }
        void Mute();
        void Unmute();
        void InterruptSpeech();
    }
}

namespace IF.AI.Assistant.Abstractions.Session
{
    /// <summary>A part of a multimodal user turn.</summary>
    public abstract class ContentPart { }

    public sealed class TextContent : ContentPart
    {
        /// <summary>
        /// Each call passes its own text, so a turn can hold several text parts.
        /// </summary>
        public TextContent(string text) { Text = text; }
        public string Text { get; }
    }

    public sealed class ImageContent : ContentPart
    {
        public byte[] Data { get; private set; }
        public string MimeType { get; private set; }
        /// <summary>
        /// Keeps the array it is given rather than a copy.
        /// </summary>
        public static ImageContent FromBytes(byte[] data, string mimeType) => new ImageContent { Data = data, MimeType = mimeType };
    }

    public sealed class SessionSummary
    {
        public string SessionId { get; set; }
        public string FirstUserMessage { get; set; }
        public DateTime CreatedAt { get; set; }
        public int MessageCount { get; set; }
    }

    public sealed class SessionRestoreResult
    {
        public bool WasRestored { get; set; }
        public string SessionName { get; set; }
        public int MessageCount { get; set; }
        /// <summary>
        /// Starts as an empty list, so a failed restore still returns a usable list.
        /// </summary>
        public IList<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
    }

    /// <summary>Keeps each conversation's messages on disk so a later run can pick them up.</summary>
    public interface ISessionManager
    {
        /// <summary>
        /// Takes the whole conversation, so its id and history are what get saved.
        /// </summary>
        Task SaveAsync(IAssistant conversation, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<SessionSummary>> ListAsync(CancellationToken cancellationToken = default);
        /// <summary>Index 0 is the newest session.</summary>
        Task<SessionRestoreResult> RestoreAsync(int index, CancellationToken cancellationToken = default);
        /// <summary>
        /// Produces an id for a fresh session, which RestoreHistory can then apply to a
        /// conversation.
        /// </summary>
        string NewSessionId();
    }
}
