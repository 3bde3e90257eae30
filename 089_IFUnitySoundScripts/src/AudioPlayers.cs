/*
 * Plays synthesized speech through a Unity AudioSource, either as one whole clip or as a stream of
 * WAV chunks. UnityAudioPlayer posts the clip's start to the main-thread context captured in Awake
 * and then polls until playback stops. StreamingAudioPlayer lets any thread decode and queue
 * chunks, while Update on the main thread starts the next chunk whenever the source is idle and
 * raises the start and complete events. StreamingAudioPlayerAdapter forwards the library's
 * streaming interface to one StreamingAudioPlayer.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions.Speech;
using IF.Unity.Sound.Scripts.Wav;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace IF.Unity.Sound.Scripts
{
    /// <summary>Plays whole WAV clips on this object's AudioSource, one at a time.</summary>
    public class UnityAudioPlayer : MonoBehaviour, IAudioPlayer
    {
        private AudioSource _source;
        private ILogger _logger;
        private SynchronizationContext _main;

        public bool IsPlaying => _source != null && _source.isPlaying;

        public void SetLogger(ILogger logger) => _logger = logger;

        /// <summary>
        /// Awake runs on Unity's main thread, so later calls post their AudioSource work to this
        /// context.
        /// </summary>
        private void Awake() => _main = SynchronizationContext.Current;

        /// <summary>Starts the clip on the main thread and completes when it has played (or was stopped).</summary>
        public async Task PlayAsync(byte[] wavData, CancellationToken cancellationToken = default)
        {
            if (wavData == null || wavData.Length == 0) return;
            var clip = WavUtility.ToAudioClip(wavData, "Speech");
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // main thread inside SetResult.
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Play()
            {
                // Uses the object's AudioSource, adding one on first use if there is none.
                _source ??= GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
                _source.clip = clip;
                _source.Play();
                _logger?.LogDebug("Playing {Seconds:0.0}s of speech", clip.length);
                started.SetResult(true);
            }
            // Calls already on the main thread, or made before Awake captured a context, play
            // directly; all others post Play to the main thread.
            if (_main == null || SynchronizationContext.Current == _main) Play(); else _main.Post(_ => Play(), null);
            await started.Task.ConfigureAwait(false);
            // Polls every 20 ms until the source stops; cancelling stops the source, and
            // Task.Delay then throws OperationCanceledException to the caller.
            using (cancellationToken.Register(Stop))
                while (IsPlaying) await Task.Delay(20, cancellationToken).ConfigureAwait(false);
        }

        public void Stop()
        {
            if (_source != null) _source.Stop();
        }
    }

    /// <summary>
    /// Plays WAV chunks back to back as they arrive: chunks queue from any thread, and each frame the next one starts
    /// once the current has finished. Playback starts with the first chunk and completes when the stream was marked
    /// complete and every chunk has played.
    /// </summary>
    public class StreamingAudioPlayer : MonoBehaviour
    {
        /// <summary>
        /// Decoded chunks waiting to play; the queue is concurrent because EnqueueWavData may run
        /// off the main thread while Update dequeues.
        /// </summary>
        private readonly ConcurrentQueue<AudioClip> _pending = new ConcurrentQueue<AudioClip>();
        private AudioSource _source;
        private ILogger _logger;
        private bool _streaming, _completed, _playing;
        /// <summary>
        /// Samples in queued chunks that have not started, added on enqueue and subtracted when a
        /// chunk starts; Interlocked keeps updates from both threads intact.
        /// </summary>
        private int _bufferedSamples;

        public event Action OnPlaybackStarted;
        public event Action OnPlaybackComplete;

        public bool IsPlaying => _playing;
        public int BufferedSamples => _bufferedSamples;

        public void SetLogger(ILogger logger) => _logger = logger;

        public void StartStreaming()
        {
            // Drops any chunks left from an earlier stream before arming playback.
            Clear();
            _streaming = true;
            _completed = false;
        }

        public void EnqueueWavData(byte[] wavData)
        {
            var clip = WavUtility.ToAudioClip(wavData, "SpeechChunk");
            // Unity's clip.samples counts per channel, so a stereo chunk adds half its interleaved
            // values.
            Interlocked.Add(ref _bufferedSamples, clip.samples);
            _pending.Enqueue(clip);
        }

        public void CompleteStreaming() => _completed = true;

        public void Stop()
        {
            Clear();
            _streaming = false;
            if (_source != null) _source.Stop();
            // OnPlaybackComplete fires on Stop only if a chunk had started playing.
            if (_playing)
            {
                _playing = false;
                OnPlaybackComplete?.Invoke();
            }
        }

        private void Clear()
        {
            while (_pending.TryDequeue(out _)) { }
            Interlocked.Exchange(ref _bufferedSamples, 0);
        }

        private void Update()
        {
            if (!_streaming) return;
            _source ??= GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
            // The current chunk must finish before the next starts, so chunks never overlap.
            if (_source.isPlaying) return;
            if (_pending.TryDequeue(out var clip))
            {
                Interlocked.Add(ref _bufferedSamples, -clip.samples);
                _source.clip = clip;
                _source.Play();
                if (!_playing)
                {
                    _playing = true;
                    _logger?.LogDebug("Streaming speech started");
                    OnPlaybackStarted?.Invoke();
                }
            }
            else if (_completed && _playing)
            {
                // Completion needs CompleteStreaming to have been called, the queue empty, the
                // source idle and at least one chunk played; streaming then stays off until the
                // next StartStreaming.
                _playing = false;
                _streaming = false;
                OnPlaybackComplete?.Invoke();
            }
        }
    }

    /// <summary>The streaming player as the assistant library's <see cref="IStreamingAudioPlayer"/>.</summary>
    public sealed class StreamingAudioPlayerAdapter : IStreamingAudioPlayer
    {
        private readonly StreamingAudioPlayer _player;

        public StreamingAudioPlayerAdapter(StreamingAudioPlayer player) => _player = player ?? throw new ArgumentNullException(nameof(player));

        public bool IsPlaying => _player.IsPlaying;
        public void StartStreaming() => _player.StartStreaming();
        public void EnqueueWavData(byte[] wavData) => _player.EnqueueWavData(wavData);
        public void CompleteStreaming() => _player.CompleteStreaming();
        public void Stop() => _player.Stop();
    }
}
