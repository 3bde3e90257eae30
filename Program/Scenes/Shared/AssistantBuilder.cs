/*
 * Builds the assistant into the current scene and returns its AssistantController. One
 * instance-context object's DesktopConfigurationProviderControl is handed to the bootstrapper,
 * both speech controls and the energy control, so all four read the same configuration. The
 * optional layout id is set on that context. Build then adds the scene context applicator, the
 * on-screen controls bound to the returned controller, the approval and consent dialogs, and a
 * console with an input preprocessor.
 */
using IF.Unity.Assistant.Scripts;
using IF.Unity.Assistant.Scripts.Proxy;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using QFSW.QC;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Program.Scenes.Shared
{
    /// <summary>
    /// The assistant as a scene holds it: the instance context (entered from the picked grid, or the space of
    /// <paramref name="layoutId"/>), the assistant object (controller, bootstrapper, speech both ways, energy), the
    /// scene context applicator, the approval and consent dialogs, the on-screen controls and the console.
    /// </summary>
    public static class AssistantBuilder
    {
        /// <summary>The Shoebox stand-in of stubs/Servers on this machine (its default port).</summary>
        public const string ShoeboxStandIn = "http://127.0.0.1:5082";

        /// <summary>
        /// TBootstrapper is added as a component of the assistant object, next to the audio source,
        /// both speech controls and the energy control.
        /// </summary>
        public static AssistantController Build<TBootstrapper>(Transform canvas, string layoutId = null) where TBootstrapper : AssistantBootstrapper
        {
            // Each Build call creates a new UIThreadRunner object.
            new GameObject("UIThreadRunner", typeof(UIThreadRunner));
            var context = new GameObject("InstanceContext", typeof(DesktopConfigurationProviderControl)).GetComponent<DesktopConfigurationProviderControl>();
            // Stays null when the caller passes no layout id.
            context.LayoutId = layoutId;

            var assistant = new GameObject("Assistant", typeof(AudioSource), typeof(TextToSpeechControl), typeof(SpeechToTextControl),
                typeof(EnergyStateControl), typeof(TBootstrapper));
            var bootstrapper = assistant.GetComponent<TBootstrapper>();
            bootstrapper.ConfigurationProvider = context;
            // The bootstrapper's base URL is always the class constant.
            bootstrapper.ShoeboxBaseUrl = ShoeboxStandIn;
            assistant.GetComponent<TextToSpeechControl>().ConfigurationProvider = context;
            assistant.GetComponent<SpeechToTextControl>().ConfigurationProvider = context;
            // The controller is not created here; it is read back from the assistant object with
            // GetComponent.
            var controller = assistant.GetComponent<AssistantController>();

            var applicator = new GameObject("SceneContext", typeof(ContextApplicatorControl)).GetComponent<ContextApplicatorControl>();
            // F9 is the key bound to the applicator's diagnostics toggle.
            applicator.DiagnosticsToggleAction = InputActionReference.Create(new InputAction("Context diagnostics", binding: "<Keyboard>/f9"));

            var energy = assistant.GetComponent<EnergyStateControl>();
            energy.ConfigurationProvider = context;
            // The energy bar is a plain slider placed directly on the canvas.
            energy.EnergyBar = DialogParts.Child(canvas, "Energy", typeof(Slider)).GetComponent<Slider>();

            // The controls need the controller fetched above, so they are wired after it.
            Controls(canvas, controller);
            Approval(canvas);
            Consent(canvas);

            var console = new GameObject("Console", typeof(QuantumConsole));
            console.AddComponent<AssistantConsoleInputPreprocessorControl>();
            return controller;
        }

        private static void Controls(Transform canvas, AssistantController controller)
        {
            // The controls component is added to a new canvas child rather than created with it.
            var controls = DialogParts.Child(canvas, "AssistantControls").AddComponent<AssistantControlsController>();
            controls.AssistantController = controller;
            // Makes a hidden label whose name and text are both the given string; for example,
            // Icon("Muted") yields an inactive label named and reading "Muted".
            GameObject Icon(string name) { var icon = DialogParts.Label(controls.transform, name, name).gameObject; icon.SetActive(false); return icon; }
            controls.MutedIcon = Icon("Muted");
            controls.RecordingIcon = Icon("Recording");
            controls.ProcessingIcon = Icon("Processing");
            controls.SpeakingIcon = Icon("Speaking");
            controls.ErrorIcon = Icon("Error");
            // Stop and Mute are stored as GameObjects with no click handler attached here.
            controls.StopButton = DialogParts.Button(controls.transform, "Stop", "Stop").gameObject;
            controls.MuteButton = DialogParts.Button(controls.transform, "Mute", "Mute").gameObject;
            controls.AmplitudeSlider = DialogParts.Child(controls.transform, "Amplitude", typeof(Slider)).GetComponent<Slider>();
            controls.QueueCountValue = DialogParts.Label(controls.transform, "Queue");
            // Escape stops the assistant and F8 mutes it.
            controls.StopAction = InputActionReference.Create(new InputAction("Stop assistant", binding: "<Keyboard>/escape"));
            controls.MuteAction = InputActionReference.Create(new InputAction("Mute assistant", binding: "<Keyboard>/f8"));

            // Where am I: the toggle shows or hides the current location's name, read from the scene's context applicator.
            var where = DialogParts.Child(controls.transform, "WhereAmI", typeof(Toggle), typeof(WhereAmIControl)).GetComponent<WhereAmIControl>();
            DialogParts.Label(where.transform, "Label", "Where am I?");
            var popup = DialogParts.Child(where.transform, "Location");
            popup.SetActive(false);
            // Wire sets the control's serialized fields by name through reflection and throws
            // MissingFieldException if a name is not found on the type or its bases.
            CompanionBuilder.Wire(where, "_container", popup);
            CompanionBuilder.Wire(where, "_locationText", DialogParts.Label(popup.transform, "Name"));
            where.GetComponent<Toggle>().onValueChanged.AddListener(where.OnToggled);
        }

        private static void Approval(Transform canvas)
        {
            // Allow and Deny each call their handler and then close the dialog; only the Allow
            // button is also stored on the control.
            var dialog = DialogParts.Dialog<ToolApprovalModalControl>(canvas, "ToolApproval", "May Tessa do this?", out var panel);
            dialog.PurposeLabel = DialogParts.Label(panel, "Purpose");
            dialog.PayloadLabel = DialogParts.Label(panel, "Payload");
            dialog.AllowButton = DialogParts.Button(panel, "Allow", "Allow", () => { dialog.OnAllow(); dialog.Close(); });
            DialogParts.Button(panel, "Deny", "Deny", () => { dialog.OnDeny(); dialog.Close(); });
        }

        private static void Consent(Transform canvas)
        {
            // Same labels as the approval dialog, but here Allow and Deny call only their
            // handlers, and this builder closes nothing.
            var dialog = DialogParts.Dialog<PersonaConsentModalControl>(canvas, "PersonaConsent", "May Tessa send this?", out var panel);
            dialog.PurposeLabel = DialogParts.Label(panel, "Purpose");
            dialog.PayloadLabel = DialogParts.Label(panel, "Payload");
            DialogParts.Button(panel, "Allow", "Allow", dialog.OnAllow);
            DialogParts.Button(panel, "Deny", "Deny", dialog.OnDeny);
        }
    }
}
