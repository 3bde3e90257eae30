/*
 * Listens to the default microphone in a coroutine loop, cuts out utterances by amplitude, sends
 * each one as WAV to the server for recognition and reports transcripts and errors through Unity
 * events. OnEnable waits for the configuration provider, and InitializeWithInstanceConfig then
 * stores the instance id and a client factory, sets _isReady and starts ContinuousRecord.
 * ContinuousRecord watches a looping two-second clip until a sample passes SilenceThreshold while
 * keeping the last half second in a ring buffer, then records until silence or the time cap,
 * prepends that buffer and hands the clip to ProcessClip, which filters it and calls
 * RecognizeAsync. The ISpeechToText methods record nothing themselves; they only subscribe to
 * OnRecognized and OnError, so they need the loop to be running. OnDisable unsubscribes from the
 * provider, stops the loop and the microphone, and clears readiness.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions.Speech;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.API.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Sound.Scripts.Wav;
using IF.Unity.Threading.Tasks.Scripts;
using UnityEngine;
using UnityEngine.Events;

namespace IF.Unity.Assistant.Scripts.Proxy;

/// <summary>
/// Speech-to-text control that sends recorded audio to the server
/// via the APM SDK's RecognizeSpeechAsync().
///
/// Delivers transcripts through <see cref="OnRecognized"/> (Unity event).
/// Also implements <see cref="ISpeechToText"/> for interface compatibility.
/// </summary>
public class SpeechToTextControl : StrictMonoBehaviour, ISpeechToText
{
    /// <summary>
    /// Must be assigned in the inspector; without it OnEnable logs an error and recording never
    /// starts.
    /// </summary>
    [Header("Configuration")]
    [Tooltip("Assign a DesktopConfigurationProviderControl to get config from server (required).")]
    public DesktopConfigurationProviderControl? ConfigurationProvider;

    /// <summary>
    /// Non-null only while ContinuousRecord is running; InitializeWithInstanceConfig checks it so
    /// that initializing again does not start a second loop, and OnDisable stops and clears it.
    /// </summary>
    private Coroutine? _recordCoroutine;
    /// <summary>
    /// Set only by a successful InitializeWithInstanceConfig and cleared in OnDisable;
    /// RecognizeAsync calls it with the null-forgiving operator, so it may only run after _isReady
    /// has been checked.
    /// </summary>
    private Func<IAssistantClient>? _clientFactory;
    private Guid _instanceSecondaryId;

    // Configuration state
    private bool _waitingForConfig;
    /// <summary>
    /// True only between a successful initialization and OnDisable; ProcessClip reads it to choose
    /// between calling the server and raising OnError.
    /// </summary>
    private bool _isReady;

    protected override void OnEnable()
    {
        Start();

        if (ConfigurationProvider == null)
        {
            UnityEngine.Debug.LogError("SpeechToTextControl: No ConfigurationProvider assigned. STT requires server configuration.");
            return;
        }

        // An already loaded configuration is used at once; otherwise both listeners are attached
        // and _waitingForConfig lets only the first loaded or failed callback act.
        if (ConfigurationProvider.IsConfigured)
        {
            InitializeWithInstanceConfig(ConfigurationProvider.Value);
        }
        else
        {
            _waitingForConfig = true;
            ConfigurationProvider.OnLoaded.AddListener(OnConfigLoaded);
            ConfigurationProvider.OnFailed.AddListener(OnConfigFailed);
        }
    }

    private void OnConfigLoaded(EnterInstanceViewModel config)
    {
        // Ignores callbacks when no wait is pending, so a second OnLoaded after the first result
        // does not initialize again.
        if (!_waitingForConfig) return;
        _waitingForConfig = false;
        InitializeWithInstanceConfig(config);
    }

    private void OnConfigFailed(string error)
    {
        if (!_waitingForConfig) return;
        _waitingForConfig = false;
        UnityEngine.Debug.LogError($"SpeechToTextControl: Config failed ({error}). STT will not be available.");
    }

    private void InitializeWithInstanceConfig(EnterInstanceViewModel instanceConfig)
    {
        // A missing instance id leaves _isReady false and the loop unstarted, so every later use
        // of this component reports that STT is not initialized.
        var instanceId = instanceConfig.Instance.Id;
        if (instanceId is null)
        {
            UnityEngine.Debug.LogError("SpeechToTextControl: Instance has no ID. STT will not work.");
            return;
        }

        // The factory captures the provider and calls GetAssistantClient on each use, so every
        // recognition gets its client at call time rather than once here.
        var apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();
        if (apiClientProvider == null)
        {
            UnityEngine.Debug.LogError("SpeechToTextControl: API client provider not available. STT will not work.");
            return;
        }

        // These fields are set only after both checks pass, so a failed initialization leaves no
        // half-configured state.
        _instanceSecondaryId = instanceId.Value;
        _clientFactory = () => apiClientProvider.GetAssistantClient();
        _isReady = true;

        // Start recording now that we're ready
        if (_recordCoroutine is null)
        {
            _recordCoroutine = StartCoroutine(ContinuousRecord());
        }

        UnityEngine.Debug.Log($"SpeechToTextControl: STT initialized via SDK client for instance {_instanceSecondaryId}");
    }

    /// <summary>
    /// Removing the listeners stops a provider that loads after disabling from initializing a
    /// disabled component.
    /// </summary>
    protected override void OnDisable()
    {
        if (ConfigurationProvider != null)
        {
            ConfigurationProvider.OnLoaded.RemoveListener(OnConfigLoaded);
            ConfigurationProvider.OnFailed.RemoveListener(OnConfigFailed);
        }

        if (_recordCoroutine is not null)
        {
            // Stopping the coroutine does not call Microphone.End, so a device started by the loop
            // is ended here as well.
            StopCoroutine(_recordCoroutine);
            Microphone.End(null);
            _recordCoroutine = null;
        }

        _clientFactory = null;
        _isReady = false;
    }

    /// <summary>
    /// These UnityEvent subclasses are marked Serializable so that Unity can show the public event
    /// fields below in the inspector and keep their listeners.
    /// </summary>
    [Serializable]
    public class SpeechRecognizedEvent : UnityEvent<string>
    {
    }

    [Serializable]
    public class SpeechErrorEvent : UnityEvent<string>
    {
    }

    [Serializable]
    public class RecordingEvent : UnityEvent
    {
    }

    [Serializable]
    public class RecordedEvent : UnityEvent
    {
    }

    [Serializable]
    public class MonitorAmplitudeEvent : UnityEvent<float>
    {
    }

    /// <summary>
    /// Carries the peak absolute amplitude and the clip length in seconds, in that order, as
    /// ProcessClip raises it.
    /// </summary>
    [Serializable]
    public class ClipAnalyzedEvent : UnityEvent<float, float>
    {
    }

    /// <summary>
    /// Event that's fired when speech is recognized with the recognized text.
    /// </summary>
    public SpeechRecognizedEvent OnRecognized = new();

    /// <summary>
    /// Event that's fired when an error occurs during speech recognition.
    /// </summary>
    public SpeechErrorEvent OnError = new();

    /// <summary>
    /// Event that's fired when recording is started.
    /// </summary>
    public RecordingEvent OnRecording = new();

    /// <summary>
    /// Event that's fired when recording is stopped.
    /// </summary>
    public RecordedEvent OnRecorded = new();

    /// <summary>
    /// Amplitude events.
    /// </summary>
    public MonitorAmplitudeEvent OnAmplitudeChanged = new();

    /// <summary>
    /// Raised for every finished clip before the amplitude and duration filters, so listeners also
    /// see clips that are later dropped.
    /// </summary>
    public ClipAnalyzedEvent OnClipAnalyzed = new();

    /// <summary>
    /// Predicate that determines whether continuous speech recognition is enabled.
    /// </summary>
    public Func<bool> CanListen = () => true;

    /// <summary>
    /// Silence threshold above which the microphone will unmute.
    /// </summary>
    public float SilenceThreshold = 0.9f;

    /// <summary>
    /// The duration of relative silence during continuous speech recognition before muting the microphone.
    /// </summary>
    public float SilenceDuration = 0.6f;

    /// <summary>
    /// The minimum amplitude required to register speech and unmute the microphone (range: 0.0 - 1.0).
    /// </summary>
    public float MinSpeechAmplitude = 0.05f;

    /// <summary>
    /// The microphone sampling rate (default is 16 kHz).
    /// </summary>
    public int SampleRate = 16000;

    /// <summary>
    /// The maximum recording duration .
    /// </summary>
    public float MaxSoundRecordSeconds = 10f;

    /// <summary>
    /// Seconds; ProcessClip drops shorter clips, and the length it measures includes the
    /// half-second pre-buffer, e.g. 8000 pre-buffer samples plus 1600 recorded samples at 16000 Hz
    /// give 0.6 s.
    /// </summary>
    public float MinSpeechDuration = 0.3f;

    private IEnumerator ContinuousRecord()
    {
        // Pre-buffer to capture speech onset
        var preBufferLengthSeconds = 0.5f;
        // At the default 16000 Hz this is 8000 samples; preBufferIndex is the next write slot and
        // therefore also the oldest sample, and both persist across utterances.
        var preBufferSamples = Mathf.CeilToInt(preBufferLengthSeconds * SampleRate);
        var preBuffer = new float[preBufferSamples];
        var preBufferIndex = 0;

        while (true)
        {
            // While listening is disabled the microphone is not opened; amplitude is reported as
            // zero and the check repeats every half second.
            if (!CanListen())
            {
                OnAmplitudeChanged.Invoke(0);
                yield return WaitConstants.WaitOneHalfSecond;
                continue;
            }

            var preBufferClipSeconds = 2;
            // A looping clip used only to detect speech onset; at 16000 Hz it holds 32000 samples,
            // which is bufferSamples.
            var preClip = Microphone.Start(null, true, preBufferClipSeconds, SampleRate);

            var lastSample = 0;
            var soundDetected = false;

            var bufferSamples = preBufferClipSeconds * SampleRate;

            while (!soundDetected)
            {
                if (!CanListen())
                {
                    OnAmplitudeChanged.Invoke(0);
                    yield return WaitConstants.WaitOneHalfSecond;
                    continue;
                }

                var pos = Microphone.GetPosition(null);

                if (pos != lastSample)
                {
                    // When the write position has wrapped, the count spans the end and the start,
                    // e.g. lastSample 30000, pos 2000 and bufferSamples 32000 give 32000 - 30000 +
                    // 2000 = 4000 samples.
                    var count = pos > lastSample ? pos - lastSample : bufferSamples - lastSample + pos;
                    if (count > 0 && count <= bufferSamples)
                    {
                        var temp = new float[count];
                        if (pos > lastSample)
                        {
                            preClip.GetData(temp, lastSample);
                        }
                        else
                        {
                            // The wrapped read is done in two parts, 2000 samples from lastSample
                            // to the end and 2000 from the start in the example above, joined in
                            // time order.
                            var part1Length = bufferSamples - lastSample;
                            var part2Length = pos;
                            var part1 = new float[part1Length];
                            var part2 = new float[part2Length];
                            if (part1Length > 0)
                                preClip.GetData(part1, lastSample);
                            if (part2Length > 0)
                                preClip.GetData(part2, 0);
                            if (part1Length > 0)
                                part1.CopyTo(temp, 0);
                            if (part2Length > 0)
                                part2.CopyTo(temp, part1Length);
                        }

                        // Keep pre-buffer updated with latest pre-speech audio
                        for (var i = 0; i < temp.Length; i++)
                        {
                            preBuffer[preBufferIndex] = temp[i];
                            preBufferIndex = (preBufferIndex + 1) % preBufferSamples;
                        }

                        // Peak absolute sample of this chunk; Prepend(0) keeps Max defined for an
                        // empty sequence.
                        var max = temp.Select(Mathf.Abs).Prepend(0).Max();
                        OnAmplitudeChanged.Invoke(max);

                        // Onset is any sample above SilenceThreshold (default 0.9), not
                        // MinSpeechAmplitude, which is checked only later in ProcessClip.
                        if (max > SilenceThreshold)
                            soundDetected = true;
                    }

                    lastSample = pos;
                }

                yield return null;
            }

            // The looping clip is ended before a second, non-looping recording is started on the
            // same default device.
            Microphone.End(null);
            OnRecording.Invoke();

            // Non-looping clip rounded up to whole seconds, e.g. 10 seconds at 16000 Hz is 160000
            // samples; when it fills, IsRecording turns false and ends the loop below.
            var clip = Microphone.Start(null, false, Mathf.CeilToInt(MaxSoundRecordSeconds), SampleRate);
            var silentTime = 0f;
            var elapsed = 0f;
            lastSample = 0;
            bool speaking = true;

            while (Microphone.IsRecording(null) && speaking && elapsed < MaxSoundRecordSeconds)
            {
                var pos = Microphone.GetPosition(null);
                // The clip does not loop, so only forward progress is read.
                if (pos > lastSample)
                {
                    var count = pos - lastSample;
                    if (count > 0 && count <= clip.samples)
                    {
                        var temp = new float[count];
                        clip.GetData(temp, lastSample);

                        var max = temp.Select(Mathf.Abs).Prepend(0).Max();

                        if (max > SilenceThreshold)
                        {
                            silentTime = 0f;
                        }
                        else
                        {
                            // Silence grows by the frame time only on frames that bring new
                            // samples with no peak above SilenceThreshold; with the default 0.6 s
                            // at 60 frames per second that is about 36 such frames in a row.
                            silentTime += UnityEngine.Time.deltaTime;
                            if (silentTime >= SilenceDuration)
                            {
                                speaking = false;
                            }
                        }
                    }

                    lastSample = pos;
                }

                // Elapsed time counts every frame, new samples or not, and caps the recording at
                // MaxSoundRecordSeconds.
                elapsed += UnityEngine.Time.deltaTime;
                yield return null;
            }

            Microphone.End(null);
            OnRecorded.Invoke();

            // Combine pre-buffer with main clip for complete utterance
            var mainClipSamples = lastSample * clip.channels;
            // lastSample is the last position read, so only the recorded part of the clip is
            // copied, not the unused rest of the fixed-length clip.
            var mainClipData = new float[mainClipSamples];
            if (mainClipSamples > 0)
                clip.GetData(mainClipData, 0);

            // Rearrange circular buffer into chronological order
            var preBufferOrdered = new float[preBufferSamples];
            var idx = preBufferIndex; // oldest samples start here
            for (var i = 0; i < preBufferSamples; i++)
            {
                preBufferOrdered[i] = preBuffer[idx];
                idx = (idx + 1) % preBufferSamples;
            }

            // Combine pre-buffer + main clip into single audio
            var combinedSamples = preBufferSamples + mainClipSamples;
            // The pre-buffer comes first so the onset captured before detection precedes the main
            // recording, e.g. 8000 + 24000 = 32000 samples, or 2 s at 16000 Hz.
            var combinedData = new float[combinedSamples];
            Array.Copy(preBufferOrdered, 0, combinedData, 0, preBufferSamples);
            Array.Copy(mainClipData, 0, combinedData, preBufferSamples, mainClipSamples);

            var combinedLength = preBufferSamples + mainClipSamples;
            var combinedClip = AudioClip.Create("CombinedClip", combinedLength, clip.channels, SampleRate, false);
            combinedClip.SetData(combinedData, 0);

            // Waits for ProcessClip, server call included, before listening again, so utterances
            // are handled one at a time, followed by a half-second pause.
            yield return StartCoroutine(ProcessClip(combinedClip));

            yield return WaitConstants.WaitOneHalfSecond;
        }
    }

    private IEnumerator ProcessClip(AudioClip clip)
    {
        var samples = new float[clip.samples];
        clip.GetData(samples, 0);

        // Peak amplitude and length in seconds of the combined clip, pre-buffer included, feed
        // both OnClipAnalyzed and the two filters below.
        var maxAmplitude = samples.Select(Mathf.Abs).Prepend(0).Max();
        var clipLength = clip.samples / (float)clip.frequency;

        OnClipAnalyzed.Invoke(maxAmplitude, clipLength);

        // Filter: skip if too quiet (likely noise/breathing)
        if (maxAmplitude < MinSpeechAmplitude)
            yield break;

        // Filter: skip if too short (likely a click/pop, not speech)
        if (clipLength < MinSpeechDuration)
            yield break;

        var wave = WavEncoder.EncodeToWAV(clip);

        SpeechRecognitionResult? result = null;

        if (_isReady)
        {
            // The error callback reports the inner exception's message when there is one, then the
            // exception's own message, then a fixed text.
            yield return this.RunAsyncInCoroutine(RecognizeAsync(wave),
                r => result = r,
                ex => OnError.Invoke(ex?.InnerException?.Message ?? ex?.Message ?? "Recognition failed"));
        }
        else
        {
            OnError.Invoke("STT not initialized — no proxy configured");
            yield break;
        }

        // A null result, which RecognizeAsync returns for a blank transcript, ends processing
        // without raising either event.
        if (result is null)
            yield break;

        // A successful but blank transcript is dropped silently; only a failed result raises
        // OnError.
        if (result.IsSuccess && !string.IsNullOrWhiteSpace(result.Text))
        {
            OnRecognized.Invoke(result.Text);
        }
        else if (!result.IsSuccess)
        {
            OnError.Invoke(result.ErrorMessage ?? "Recognition failed");
        }
    }

    /// <summary>
    /// Sends the audio to the server via the APM SDK's RecognizeSpeechAsync() method.
    /// </summary>
    ///
    /// <param name="wavData">The audio data as a WAV byte array.</param>
    ///
    /// <returns>Task containing the speech recognition result.</returns>
    private async Task<SpeechRecognitionResult?> RecognizeAsync(byte[] wavData)
    {
        // Safe to dereference only because ProcessClip calls this after checking _isReady.
        var client = _clientFactory!();

        // The SDK's RecognizeSpeechAsync takes a FileParameter for audio upload
        var audioFile = new FileParameter(
            new System.IO.MemoryStream(wavData),
            "recording.wav",
            "audio/wav");

        // No cancellation token is passed, so a running request is not stopped when the component
        // is disabled.
        var response = await client.RecognizeSpeechAsync(_instanceSecondaryId, audioFile)
            .ConfigureAwait(false);

        // A blank transcript yields null rather than a success with empty text.
        if (!string.IsNullOrWhiteSpace(response.Transcript))
        {
            return SpeechRecognitionResult.Success(response.Transcript);
        }

        return null;
    }

    /// <summary>
    /// Perform speech recognition once and return the result.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation.</param>
    /// <returns>Task containing the speech recognition result.</returns>
    public Task<SpeechRecognitionResult> RecognizeOnceAsync(CancellationToken cancellationToken = default)
    {
        // Completes with the next OnRecognized or OnError raised by the running loop; it does not
        // start a recording of its own.
        var tcs = new TaskCompletionSource<SpeechRecognitionResult>();

        // Handle cancellation
        if (cancellationToken.CanBeCanceled)
        {
            // On cancellation both handlers are detached and the task ends with a Cancelled
            // result; TrySetResult lets whichever of cancellation, success or error comes first
            // decide the result.
            cancellationToken.Register(() =>
            {
                OnRecognized.RemoveListener(OnRecognizedHandler);
                OnError.RemoveListener(OnErrorHandler);
                tcs.TrySetResult(SpeechRecognitionResult.Cancelled("Recognition cancelled"));
            });
        }

        // Each local handler detaches both handlers before completing, so only one result is ever
        // delivered.
        void OnRecognizedHandler(string text)
        {
            OnRecognized.RemoveListener(OnRecognizedHandler);
            OnError.RemoveListener(OnErrorHandler);
            tcs.TrySetResult(SpeechRecognitionResult.Success(text));
        }

        void OnErrorHandler(string error)
        {
            OnRecognized.RemoveListener(OnRecognizedHandler);
            OnError.RemoveListener(OnErrorHandler);
            tcs.TrySetResult(SpeechRecognitionResult.Error(error));
        }

        OnRecognized.AddListener(OnRecognizedHandler);
        OnError.AddListener(OnErrorHandler);

        return tcs.Task;
    }

    /// <summary>
    /// Hold the callback and handlers of the latest StartContinuousRecognitionAsync call so that
    /// StopContinuousRecognitionAsync can remove them.
    /// </summary>
    private CancellationTokenSource? _continuousRecognitionCts;
    private Action<SpeechRecognitionResult>? _continuousCallback;
    private UnityAction<string>? _recognizedHandler;
    private UnityAction<string>? _errorHandler;

    /// <summary>
    /// Start continuous speech recognition. Recognized phrases are delivered via callback.
    /// </summary>
    /// <param name="onRecognized">Callback invoked for each recognition result.</param>
    /// <param name="cancellationToken">Cancellation token to stop continuous recognition.</param>
    /// <returns>Task that completes when recognition is stopped.</returns>
    public Task StartContinuousRecognitionAsync(
        Action<SpeechRecognitionResult> onRecognized,
        CancellationToken cancellationToken = default)
    {
        _continuousCallback = onRecognized;
        _continuousRecognitionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        _recognizedHandler = (string text) =>
            _continuousCallback?.Invoke(SpeechRecognitionResult.Success(text));
        _errorHandler = (string error) =>
            _continuousCallback?.Invoke(SpeechRecognitionResult.Error(error));

        OnRecognized.AddListener(_recognizedHandler);
        OnError.AddListener(_errorHandler);

        // Local copies make the cancellation callback remove the handlers of this call even after
        // the fields are replaced or set to null.
        var recognizedHandler = _recognizedHandler;
        var errorHandler = _errorHandler;
        _continuousRecognitionCts.Token.Register(() =>
        {
            OnRecognized.RemoveListener(recognizedHandler);
            OnError.RemoveListener(errorHandler);
        });

        // Returns at once; results arrive through the callback for as long as the recording loop
        // raises events.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stop continuous speech recognition.
    /// </summary>
    /// <returns>Task that completes when recognition has stopped.</returns>
    public Task StopContinuousRecognitionAsync()
    {
        // Cancelling runs the registered removal of the handlers; the explicit removal below also
        // covers handlers whose registration has already run.
        _continuousRecognitionCts?.Cancel();
        _continuousRecognitionCts?.Dispose();
        _continuousRecognitionCts = null;
        _continuousCallback = null;

        if (_recognizedHandler is not null)
        {
            OnRecognized.RemoveListener(_recognizedHandler);
            _recognizedHandler = null;
        }
        if (_errorHandler is not null)
        {
            OnError.RemoveListener(_errorHandler);
            _errorHandler = null;
        }

        return Task.CompletedTask;
    }
}
