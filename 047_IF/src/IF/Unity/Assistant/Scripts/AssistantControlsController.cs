/*
 * Drives the assistant's on-screen status icons, amplitude slider, queue counter and stop/mute
 * controls from the events of an AssistantController and its optional speech-to-text and
 * text-to-speech parts. Awake wires the input actions and UI buttons once, while OnEnable and
 * OnDisable add and remove the controller listeners as the component toggles. OnEnable also copies
 * the current muted and speaking state onto the icons. User input flows back through Stop and Mute
 * into the controller, and each event handler only shows or hides its icon or button.
 */
using System.Collections;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.Assistant.Scripts
{
    public class AssistantControlsController : StrictMonoBehaviour
    {
        /// <summary>
        /// When left unassigned, OnEnable and OnDisable return before touching any listener, so the
        /// icons keep whatever state the scene gives them.
        /// </summary>
        public AssistantController AssistantController;

        public GameObject MutedIcon;
        public GameObject RecordingIcon;
        public GameObject ProcessingIcon;
        public GameObject SpeakingIcon;
        public GameObject ErrorIcon;

        public GameObject StopButton;
        public GameObject MuteButton;

        public UnityEngine.UI.Slider AmplitudeSlider;

        [Tooltip("Optional text to display the number of queued prompts")]
        public TMPro.TMP_Text QueueCountValue;

        /// <summary>
        /// Both actions are enabled and subscribed in Awake and unsubscribed only in OnDestroy.
        /// Their shortcuts therefore keep working while this component is disabled.
        /// </summary>
        public InputActionReference StopAction;
        public InputActionReference MuteAction;

        protected override void Awake()
        {
            StopAction.action.Enable();
            StopAction.action.performed += OnStop;

            MuteAction.action.Enable();
            MuteAction.action.performed += OnMute;

            StopButton
                .GetComponent<UnityEngine.UI.Button>()
                .onClick.Subscribe(() => { Stop(); }
                )
                .DisposeWith(this);

            MuteButton
                .GetComponent<UnityEngine.UI.Button>()
                .onClick.Subscribe(() => { Mute(); }
                )
                .DisposeWith(this);
        }

        protected override void OnEnable()
        {
            // With no controller there is nothing to listen to, and the initial icon sync below is
            // skipped as well.
            if (AssistantController == null)
            {
                return;
            }

            AssistantController.OnMuted.AddListener(OnMuted);

            // Speech-to-text and text-to-speech are optional. Without them, the recording,
            // amplitude and speaking indicators are never driven by events.
            if (AssistantController.SpeechToText != null)
            {
                AssistantController.SpeechToText.OnRecording.AddListener(OnSTTRecording);
                AssistantController.SpeechToText.OnRecorded.AddListener(OnSTTRecorded);
                AssistantController.SpeechToText.OnRecognized.AddListener(OnSTTRecognized);
                AssistantController.SpeechToText.OnError.AddListener(OnSTTError);
                AssistantController.SpeechToText.OnAmplitudeChanged.AddListener(OnSTTAmplitudeChanged);
            }

            AssistantController.OnProcessing.AddListener(OnKernelProcessing);
            AssistantController.OnProcessedEvent.AddListener(OnKernelProcessed);
            AssistantController.OnErrorEvent.AddListener(OnKernelError);
            AssistantController.OnStopped.AddListener(OnKernelStopped);
            AssistantController.OnQueueChanged.AddListener(OnQueueChanged);

            if (AssistantController.TextToSpeech != null)
            {
                AssistantController.TextToSpeech.OnSpeaking.AddListener(OnTTSSpeaking);
                AssistantController.TextToSpeech.OnSpoke.AddListener(OnTTSSpoke);
                AssistantController.TextToSpeech.OnError.AddListener(OnTTSError);
            }

            // Listeners are removed while the component is disabled, so any change in that time
            // was missed and is resynced here. The stop button starts visible only if speech is
            // playing, not if a prompt is still processing.
            MutedIcon.SetActive(AssistantController.IsMuted);
            SpeakingIcon.SetActive(AssistantController.IsSpeaking);
            StopButton.SetActive(AssistantController.IsSpeaking);
        }

        protected override void OnDisable()
        {
            if (AssistantController == null)
            {
                return;
            }

            AssistantController.OnMuted.RemoveListener(OnMuted);

            if (AssistantController.SpeechToText)
            {
                AssistantController.SpeechToText.OnRecording.RemoveListener(OnSTTRecording);
                AssistantController.SpeechToText.OnRecorded.RemoveListener(OnSTTRecorded);
                AssistantController.SpeechToText.OnRecognized.RemoveListener(OnSTTRecognized);
                AssistantController.SpeechToText.OnError.RemoveListener(OnSTTError);
                AssistantController.SpeechToText.OnAmplitudeChanged.RemoveListener(OnSTTAmplitudeChanged);
            }

            AssistantController.OnProcessing.RemoveListener(OnKernelProcessing);
            AssistantController.OnProcessedEvent.RemoveListener(OnKernelProcessed);
            AssistantController.OnErrorEvent.RemoveListener(OnKernelError);
            AssistantController.OnStopped.RemoveListener(OnKernelStopped);
            AssistantController.OnQueueChanged.RemoveListener(OnQueueChanged);

            if (AssistantController.TextToSpeech)
            {
                AssistantController.TextToSpeech.OnSpeaking.RemoveListener(OnTTSSpeaking);
                AssistantController.TextToSpeech.OnSpoke.RemoveListener(OnTTSSpoke);
                AssistantController.TextToSpeech.OnError.RemoveListener(OnTTSError);
            }
        }

        /// <summary>
        /// The on-screen stop button always calls this full Stop, even during speech, unlike the
        /// keyboard path in OnStop.
        /// </summary>
        public void Stop()
        {
            AssistantController.Stop();
        }

        /// <summary>
        /// Toggles the mute state. The muted icon then updates through the OnMuted event rather
        /// than here.
        /// </summary>
        public void Mute()
        {
            if (AssistantController.IsMuted)
            {
                AssistantController.Unmute();
            }
            else
            {
                AssistantController.Mute();
            }
        }

        private void OnStop(InputAction.CallbackContext obj)
        {
            // Only when nothing is being spoken does the key fall through to Stop, so a second
            // press after speech ends is what reaches the controller's Stop.
            if (AssistantController.IsSpeaking)
            {
                // If currently speaking, interrupt speech playback only
                AssistantController.InterruptSpeech();
                return;
            }

            Stop();
        }

        private void OnMute(InputAction.CallbackContext obj) => Mute();

        private void OnMuted(bool arg0)
        {
            MutedIcon.SetActive(arg0);
        }

        private void OnSTTRecording()
        {
            RecordingIcon.SetActive(true);
            // Resetting to zero keeps the previous recording's last level from showing at the
            // start of a new one.
            AmplitudeSlider.value = 0f;
        }

        private void OnSTTRecorded()
        {
            RecordingIcon.SetActive(false);
        }

        private void OnSTTRecognized(string arg0)
        {
        }

        private void OnSTTError(string arg0)
        {
            // Each error starts its own coroutine that shows the error icon for 5 seconds.
            StartCoroutine(ShowIconForSeconds(ErrorIcon, 5f));
        }

        private void OnSTTAmplitudeChanged(float amplitude)
        {
            // Amplitude is scaled by 100 before it reaches the slider, so an amplitude of 0.25
            // shows as 25.
            AmplitudeSlider.value = amplitude * 100;
        }

        private void OnKernelProcessing()
        {
            ProcessingIcon.SetActive(true);
            StopButton.SetActive(true);
        }

        private void OnKernelProcessed(string content)
        {
            ProcessingIcon.SetActive(false);
            // If speech starts afterwards, OnTTSSpeaking shows the stop button again.
            StopButton.SetActive(false);
        }

        private void OnKernelError(string arg0)
        {
            ProcessingIcon.SetActive(false);
            StopButton.SetActive(false);
            StartCoroutine(ShowIconForSeconds(ErrorIcon, 5f));
        }

        private void OnKernelStopped()
        {
            ProcessingIcon.SetActive(false);
            SpeakingIcon.SetActive(false);
            StopButton.SetActive(false);
        }

        private void OnQueueChanged(int count)
        {
            // Update queue count display if text component is assigned
            if (QueueCountValue != null)
            {
                // A count of 3 shows "3". A count of 0 clears the text and hides the object, so an
                // empty queue shows nothing.
                QueueCountValue.text = count > 0 ? count.ToString() : "";
                QueueCountValue.gameObject.SetActive(count > 0);
            }
        }

        private void OnTTSSpeaking()
        {
            SpeakingIcon.SetActive(true);
            StopButton.SetActive(true);
        }

        private void OnTTSSpoke()
        {
            SpeakingIcon.SetActive(false);

            // Processing may still be running after one spoken reply, so the stop button stays
            // available until OnKernelProcessed, OnKernelError or OnKernelStopped hides it.
            if (!AssistantController.IsProcessing)
            {
                StopButton.SetActive(false);
            }
        }

        private void OnTTSError(string arg0)
        {
            StartCoroutine(ShowIconForSeconds(ErrorIcon, 5f));
        }

        private IEnumerator ShowIconForSeconds(GameObject icon, float seconds)
        {
            // A null icon ends the coroutine at once, so an unassigned ErrorIcon is tolerated on
            // every error path.
            if (icon == null)
            {
                yield break;
            }

            icon.SetActive(true);
            yield return new WaitForSeconds(seconds);
            icon.SetActive(false);
        }

        protected override void OnDestroy()
        {
            // Only the input-action handlers need removing here. The button subscriptions were
            // passed to DisposeWith in Awake.
            StopAction.action.performed -= OnStop;
            MuteAction.action.performed -= OnMute;

            base.OnDestroy();
        }
    }
}
