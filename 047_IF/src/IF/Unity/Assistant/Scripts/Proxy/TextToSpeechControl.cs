using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions.Speech;
using IF.AI.Assistant.Core.Speech;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using IF.Unity.Sound.Scripts;
using IF.Unity.Sound.Scripts.Wav;
using IF.Unity.Threading.Tasks.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;

namespace IF.Unity.Assistant.Scripts.Proxy;

/// <summary>
/// Unity MonoBehaviour that provides text-to-speech functionality by calling
/// the API server's TTS endpoint.
/// This creates a client-server architecture where the server handles AI processing.
/// Implements the platform-agnostic ITextToSpeech interface.
/// </summary>
public class TextToSpeechControl : StrictMonoBehaviour, ITextToSpeech
{
    #region Fields

    #region Inspector assigned

    [Header("Configuration")]
    [Tooltip("Assign a DesktopConfigurationProviderControl to get config from server (required).")]
    public DesktopConfigurationProviderControl ConfigurationProvider;

    #endregion

    #region Runtime fields

    // SDK client factory for TTS operations
    private Func<IAssistantClient>? _clientFactory;
    /// <summary>
    /// Secondary instance id sent with every synthesis request; only meaningful once _clientFactory
    /// is set.
    /// </summary>
    private Guid _instanceSecondaryId;
    /// <summary>
    /// True only between subscribing to the provider's events and the first load or failure, so a
    /// late or repeated callback is ignored.
    /// </summary>
    private bool _waitingForConfig;

    private string? _currentVoice;

    // Streaming TTS fields
    private StreamingAudioPlayer? _streamingPlayer;
    /// <summary>
    /// Volatile because the drain loop reads it on another thread to decide when an empty queue
    /// means the stream is finished.
    /// </summary>
    private volatile bool _isStreamingSpeech;
    private CancellationTokenSource? _streamingCts;
    private SmartChunker? _chunker;
    /// <summary>
    /// Holds synthesis tasks in the order chunks arrived; requests run concurrently but audio is
    /// enqueued to the player in this order.
    /// </summary>
    private System.Collections.Concurrent.ConcurrentQueue<Task<byte[]>>? _prefetchQueue;

    // Cached logger
    private ILogger _logger = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    #endregion

    #endregion

    public bool IsSpeaking { get; private set; }

    /// <summary>
    /// Readiness means only that a client factory exists; it is cleared again in OnDisable.
    /// </summary>
    public bool IsReady => _clientFactory != null;

    protected override void OnEnable()
    {
        // Calls the base Start, not OnEnable, so whatever Start sets up in the base class runs on
        // every enable.
        base.Start();
        var factory = this.GetSingleInstanceComponent<LoggerFactoryControl>();
        if (factory != null)
        {
            _logger = factory.CreateLogger<TextToSpeechControl>();
        }

        // Validate configuration provider is assigned
        if (ConfigurationProvider == null)
        {
            _logger.LogError("No ConfigurationProvider assigned. TTS requires server configuration.");
            return;
        }

        // Check if already configured or wait for config load
        if (ConfigurationProvider.IsConfigured)
        {
            InitializeWithInstanceConfig(ConfigurationProvider.Value);
            return;
        }

        // Set before subscribing so a callback raised during AddListener is still accepted.
        _waitingForConfig = true;
        ConfigurationProvider.OnLoaded.AddListener(OnConfigLoaded);
        ConfigurationProvider.OnFailed.AddListener(OnConfigFailed);
    }

    private void OnConfigLoaded(EnterInstanceViewModel config)
    {
        if (!_waitingForConfig) return;

        _waitingForConfig = false;
        InitializeWithInstanceConfig(config);
    }

    private void OnConfigFailed(string error)
    {
        if (!_waitingForConfig) return;

        _waitingForConfig = false;
        _logger.LogError("Config failed ({Error}). TTS will not be available.", error);
    }

    private void InitializeWithInstanceConfig(EnterInstanceViewModel instanceConfig)
    {
        // Get instance ID from the view model
        var instanceId = instanceConfig.Instance.Id;
        if (!instanceId.HasValue)
        {
            _logger.LogError("Instance has no ID. TTS will not work.");
            return;
        }

        // Get the API client provider for SDK client
        var apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();
        if (apiClientProvider == null)
        {
            _logger.LogError("API client provider not available. TTS will not work.");
            return;
        }

        // Assigned only after both checks pass, so IsReady stays false when the instance id or
        // client provider is missing.
        _instanceSecondaryId = instanceId.Value;
        _clientFactory = () => apiClientProvider.GetAssistantClient();

        _logger.LogDebug("TTS initialized via SDK client for instance {InstanceId}", _instanceSecondaryId);
    }


    /// <summary>
    /// Synthesizes text to audio bytes (WAV format) by calling the API server.
    /// Returns null if TTS is unavailable (403 or other error).
    /// </summary>
    private async Task<byte[]?> SynthesizeAudioAsync(string text, CancellationToken cancellationToken = default)
    {
        // Null here means "skip speech", the same result callers get for 403 and non-WAV
        // responses.
        if (_clientFactory == null)
        {
            return null;
        }

        try
        {
            var client = _clientFactory();
            var request = new SynthesizeSpeechRequestModel(text) { Voice = _currentVoice };
            using var response = await client.SynthesizeSpeechWithResponseAsync(
                _instanceSecondaryId, request, cancellationToken).ConfigureAwait(false);
            var audioData = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var contentType = response.Content.Headers.ContentType?.MediaType;

            // Validate we got actual audio data, not an error response
            if (audioData == null || audioData.Length < 44)
            {
                // 44 bytes is the size of a standard RIFF/WAV header, so anything shorter cannot
                // hold audio.
                _logger.LogWarning("TTS returned empty or too-small response ({Length} bytes, Content-Type: {ContentType})",
                    audioData?.Length ?? 0, contentType ?? "null");
                return null;
            }

            // Check for RIFF/WAV header - if not, this is likely an error response
            if (audioData[0] != 'R' || audioData[1] != 'I' || audioData[2] != 'F' || audioData[3] != 'F')
            {
                // Log what we got for debugging
                var preview = System.Text.Encoding.UTF8.GetString(audioData, 0, Math.Min(audioData.Length, 200));
                // Only the first 200 bytes are logged, so a large error body does not flood the
                // log.
                _logger.LogWarning("TTS response is not WAV audio (Content-Type: {ContentType}): {Preview}",
                    contentType ?? "null", preview);
                return null;
            }

            return audioData;
        }
        catch (IF.Api.Http.Abstractions.ApiException ex) when (ex.StatusCode == 403)
        {
            // 403 is treated as "TTS unavailable" and not as an error; other exceptions propagate
            // to the caller.
            _logger.LogDebug("TTS unavailable (403 Forbidden). Speech will be skipped.");
            return null;
        }
    }

    protected override void OnDisable()
    {
        if (ConfigurationProvider != null)
        {
            ConfigurationProvider.OnLoaded.RemoveListener(OnConfigLoaded);
            ConfigurationProvider.OnFailed.RemoveListener(OnConfigFailed);
        }

        // Dropping the factory makes IsReady false, so a later OnEnable must go through
        // configuration again.
        _clientFactory = null;
    }

    public IEnumerator Speak(string text)
    {
        if (!IsReady)
        {
            _logger.LogWarning("Adapter not initialized, cannot speak.");
            OnError.Invoke("TTS not ready");
            yield break;
        }

        byte[]? audioData = null;
        var failed = false;

        // Run async synthesis via coroutine helper - AI processing still happens on server
        yield return this.RunAsyncInCoroutine<byte[]?>(
            SynthesizeAudioAsync(text),
            result => audioData = result,
            ex =>
            {
                IsSpeaking = false;
                failed = true;
                OnError.Invoke(ex?.InnerException?.Message ?? ex?.Message ?? "Synthesis failed");
            });

        // A null result has already been logged or reported, so playback is skipped without
        // raising OnError a second time; a skipped request still raises OnSpoke so waiters finish.
        if (audioData == null)
        {
            if (!failed)
            {
                OnSpoke.Invoke();
            }
            yield break;
        }

        // Convert WAV bytes to AudioClip for Unity playback
        var audioClip = WavUtility.ToAudioClip(audioData, "TTS");

        // Play using Unity's AudioSource (local playback on client)
        var audioSource = GetComponent<AudioSource>();
        audioSource.clip = audioClip;
        audioSource.Play();

        IsSpeaking = true;
        OnSpeaking.Invoke();

        // Wait for playback to complete
        StartCoroutine(WaitForSpeechEnd(audioSource));
    }

    private IEnumerator WaitForSpeechEnd(AudioSource source)
    {
        if (source == null)
        {
            yield break;
        }

        // Polls once per frame; OnSpoke fires only when the clip stops playing by itself or
        // through StopSpeaking.
        while (source.isPlaying)
        {
            yield return null;
        }

        IsSpeaking = false;
        OnSpoke.Invoke();
    }

    public void StopSpeaking()
    {
        var audioSource = GetComponent<AudioSource>();
        if (audioSource != null && audioSource.isPlaying)
        {
            audioSource.Stop();
        }

        // Also try UnityAudioPlayer wrapper
        var audioPlayer = GetComponent<UnityAudioPlayer>();
        audioPlayer?.Stop();

        IsSpeaking = false;
    }

    public string CurrentVoice => _currentVoice;

    public void SetVoice(string voiceName)
    {
        if (string.IsNullOrEmpty(voiceName))
        {
            throw new ArgumentException("Voice name cannot be null or empty", nameof(voiceName));
        }

        _currentVoice = voiceName;
    }

    public Task SpeakAsync(string text, CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<bool>();

        if (cancellationToken.CanBeCanceled)
        {
            // On cancellation both listeners are removed so a later OnSpoke or OnError from
            // another request cannot complete this task.
            cancellationToken.Register(() =>
            {
                StopSpeaking();
                OnSpoke.RemoveListener(OnDone);
                OnError.RemoveListener(OnErrorHandler);
                tcs.TrySetCanceled(cancellationToken);
            });
        }

        // Listeners are added before the coroutine starts so a synchronous error from Speak is not
        // missed.
        OnSpoke.AddListener(OnDone);
        OnError.AddListener(OnErrorHandler);

        StartCoroutine(Speak(text));

        return tcs.Task;

        void OnDone()
        {
            // OnErrorHandler stays attached after success and is removed only when an error fires
            // or the token is cancelled.
            OnSpoke.RemoveListener(OnDone);
            tcs.TrySetResult(true);
        }

        void OnErrorHandler(string error)
        {
            OnError.RemoveListener(OnErrorHandler);
            tcs.TrySetException(new InvalidOperationException(error));
        }
    }

    public Task<byte[]?> SynthesizeToAudioAsync(string text, CancellationToken cancellationToken = default)
    {
        if (!IsReady)
        {
            Debug.LogWarning("TextToSpeechControl: TTS not ready - speech config still loading");
            _logger.LogWarning("Adapter not initialized, cannot synthesize speech.");
            return Task.FromResult<byte[]?>(null);
        }

        // SynthesizeAudioAsync already uses server config via HTTP
        return SynthesizeAudioAsync(text, cancellationToken);
    }

    public Task StopSpeakingAsync()
    {
        StopSpeaking();
        return Task.CompletedTask;
    }

    public Task SpeakWithVoiceAsync(string text, string voiceName, CancellationToken cancellationToken = default)
    {
        if (!IsReady)
        {
            _logger.LogWarning("TTS proxy not initialized, cannot speak.");
            return Task.FromException(new InvalidOperationException("TTS not ready"));
        }

        // Store original voice and set new one for this request
        var originalVoice = _currentVoice;
        // The voice is swapped for the whole request and restored in the continuation, whether the
        // request succeeded, failed or was cancelled.
        _currentVoice = voiceName;

        // Speak with the new voice, then restore original
        return SpeakAsync(text, cancellationToken).ContinueWith(t =>
        {
            _currentVoice = originalVoice;
            // Rethrow if faulted
            if (t.IsFaulted && t.Exception != null)
            {
                // The inner exception is rethrown so callers see the original error, not an
                // AggregateException.
                throw t.Exception.InnerException ?? t.Exception;
            }
        });
    }

    public Task<IReadOnlyList<VoiceInfo>> GetAvailableVoicesAsync(string? locale = null,
        CancellationToken cancellationToken = default)
    {
        // Client-server architecture - voice listing not currently supported via proxy
        return Task.FromResult<IReadOnlyList<VoiceInfo>>(Array.Empty<VoiceInfo>());
    }

    #region Streaming TTS

    /// <summary>
    /// Lazily gets or creates the streaming audio player.
    /// </summary>
    private StreamingAudioPlayer StreamingPlayer
    {
        get
        {
            if (_streamingPlayer == null)
            {
                // An existing StreamingAudioPlayer on the object is reused; one is added only when
                // none is present.
                _streamingPlayer = GetComponent<StreamingAudioPlayer>();
                if (_streamingPlayer == null)
                {
                    _streamingPlayer = gameObject.AddComponent<StreamingAudioPlayer>();
                }
                // Forward events
                _streamingPlayer.OnPlaybackStarted += () =>
                {
                    IsSpeaking = true;
                    OnSpeaking.Invoke();
                };
                _streamingPlayer.OnPlaybackComplete += () =>
                {
                    IsSpeaking = false;
                    OnSpoke.Invoke();
                };
            }

            return _streamingPlayer;
        }
    }


    public async Task SpeakStreamingAsync(
        Func<Func<string, Task>, CancellationToken, Task> streamProcessor,
        VoiceChunkingOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (!IsReady)
        {
            _logger.LogWarning("TTS not initialized, cannot stream speech.");
            return;
        }

        options ??= new VoiceChunkingOptions();

        // Create chunker to accumulate chunks with smart punctuation parsing
        _chunker = new SmartChunker(options);
        // The linked source lets StopStreamingSpeech cancel both synthesis and draining without
        // affecting the caller's token.
        _streamingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _isStreamingSpeech = true;

        // Initialize prefetch queue for fast TTS
        _prefetchQueue = new System.Collections.Concurrent.ConcurrentQueue<Task<byte[]>>();

        Task? drainTask = null;

        try
        {
            // Start streaming player
            StreamingPlayer.StartStreaming();

            // Start background task to drain prefetch queue sequentially
            drainTask = DrainPrefetchQueueAsync(_streamingCts.Token);

            // Process stream and queue chunks for TTS (non-blocking)
            await streamProcessor(async chunk =>
            {
                var speakText = _chunker.AddContent(chunk);
                if (!string.IsNullOrEmpty(speakText))
                {
                    // Start TTS synthesis immediately (don't await - queue for sequential processing)
                    var synthesisTask = SynthesizeAudioAsync(speakText, _streamingCts.Token);
                    // Enqueued without awaiting, so the next chunk's synthesis can overlap with
                    // playback of earlier ones.
                    _prefetchQueue!.Enqueue(synthesisTask);
                }
                await Task.CompletedTask;
            }, _streamingCts.Token);

            // Process any remaining content
            var finalChunk = _chunker.FlushRemaining();
            if (!string.IsNullOrEmpty(finalChunk))
            {
                var synthesisTask = SynthesizeAudioAsync(finalChunk, _streamingCts.Token);
                _prefetchQueue!.Enqueue(synthesisTask);
            }

            // Wait for all queued audio to be fetched and played
            _isStreamingSpeech = false;
            if (drainTask != null)
            {
                await drainTask;
            }

            // Signal streaming complete and wait for playback
            StreamingPlayer.CompleteStreaming();

            // Wait for all audio to finish playing
            while (StreamingPlayer.IsPlaying || StreamingPlayer.BufferedSamples > 0)
            {
                // Waits until both the playing flag and the buffered samples run out, so the last
                // chunk finishes before the method returns.
                await Task.Delay(50, _streamingCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Streaming was cancelled
            StreamingPlayer.Stop();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Streaming speech error");
            StreamingPlayer.Stop();
            throw;
        }
        finally
        {
            // Reset again here because an exception can skip the earlier reset, and the drain loop
            // exits only when this is false.
            _isStreamingSpeech = false;

            // Ensure drain task completes
            if (drainTask != null)
            {
                // Drain errors are swallowed here so they cannot hide the exception already
                // propagating from the try block.
                try { await drainTask; }
                catch { /* ignore */ }
            }

            _chunker = null;
            _prefetchQueue = null;
        }
    }

    /// <summary>
    /// Drains the prefetch queue sequentially, enqueueing audio to the streaming player.
    /// </summary>
    private async Task DrainPrefetchQueueAsync(CancellationToken cancellationToken)
    {
        // Captured locally because the finally block in SpeakStreamingAsync sets the field to
        // null.
        var queue = _prefetchQueue;
        while (!cancellationToken.IsCancellationRequested && queue != null)
        {
            if (queue.TryDequeue(out var task))
            {
                try
                {
                    // Awaiting in dequeue order keeps audio in text order even if a later request
                    // finishes first.
                    var audioData = await task;
                    if (audioData != null && audioData.Length > 0)
                    {
                        StreamingPlayer.EnqueueWavData(audioData);
                    }
                }
                catch (Exception ex)
                {
                    // One failed chunk is logged and skipped; the rest of the stream keeps
                    // playing.
                    _logger.LogWarning(ex, "TTS synthesis failed for chunk");
                }
            }
            else if (!_isStreamingSpeech)
            {
                // No more items and streaming done
                break;
            }
            else
            {
                // Wait a bit for more items
                await Task.Delay(10, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Stops streaming playback immediately.
    /// </summary>
    public void StopStreamingSpeech()
    {
        // Cancelling also stops the drain loop and the playback wait, so SpeakStreamingAsync ends
        // through its cancellation branch.
        _streamingCts?.Cancel();
        _isStreamingSpeech = false;
        StreamingPlayer.Stop();
        IsSpeaking = false;
    }

    #endregion

    #region Event classes

    [Serializable]
    public class SpeakingEvent : UnityEvent;

    [Serializable]
    public class SpokeEvent : UnityEvent;

    [Serializable]
    public class SynthesisErrorEvent : UnityEvent<string>;

    #endregion

    #region Event instances

    public SpeakingEvent OnSpeaking = new();
    public SpokeEvent OnSpoke = new();
    public SynthesisErrorEvent OnError = new();

    #endregion
}
