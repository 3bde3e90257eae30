/*
 * Drives the assistant scene end to end through the engine loop. Each test builds a signed-in
 * scene with Scene, advances frames with Engine.Run or Engine.RunUntil, and works the UI through
 * ConsoleInput commands. It then asserts on what reaches the chat page, the speech events, the
 * microphone, the saved preferences and the check report. Scene makes the logging, token and
 * token-manager objects first, then composes the assistant and chat window inside one
 * Engine.Deferred block. The Shoebox server is shared by every test in the class.
 */
using System;
using System.IO;
using System.Linq;
using IF.Api.Http.Abstractions;
using IF.APM.App.Http.Api.Client;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Assistant.Scripts.Checks;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Chat.VuplexBridge.Scripts;
using IF.Unity.Engine.Scripts.Logging;
using Program.Scenes.Shared;
using Servers.Shoebox;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests
{
    /// <summary>The concrete bootstrapper a scene gives the assistant (the grid's comes with the grid scene).</summary>
    public sealed class StandInAssistantBootstrapper : AssistantBootstrapper { }

    public class AssistantUnityTests : EngineTest
    {
        /// <summary>
        /// Started on first use by any test and then shared. GetResult blocks that first caller
        /// until the server is up, and because Lazy caches a thrown exception, every later access
        /// rethrows a failed start.
        /// </summary>
        private static readonly Lazy<ShoeboxServer> Shoebox = new(() => ShoeboxServer.StartAsync().GetAwaiter().GetResult());

        /// <summary>Signed in as <paramref name="subject"/>, the assistant of the Spatial Observatory space and its chat window.</summary>
        protected static (AssistantController Controller, ChatWindowHost Host) Scene(string subject = StandIns.Alice)
        {
            // These objects are made before and outside the deferred block, so they already exist
            // when the assistant is composed.
            new GameObject("Logging", typeof(LoggerFactoryControl));
            // The token is minted for the given subject with the scopes openid and api and a
            // sixty-minute lifetime, so each test acts as that signed-in user.
            new GameObject("Tokens", typeof(TokenStorageControl)).GetComponent<TokenStorageControl>().AccessToken =
                StandIns.SignIn.MintAccessToken(subject, StandIns.Client, "openid api", TimeSpan.FromMinutes(60));
            new GameObject("TokenManager", typeof(TokenManagerControl)).GetComponent<TokenManagerControl>().CloudDetails =
                new CloudDetails { ApiUrl = StandIns.Api.Address };
            AssistantController controller;
            ChatWindowHost host;
            // The bootstrapper's Shoebox address is assigned inside the same block as Build,
            // before the block is disposed.
            using (Engine.Deferred())
            {
                // Both the assistant and the chat window are built under this canvas, which is why
                // console paths such as Canvas/Chat start with its name.
                var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
                // The generic argument is the bootstrapper type added to the controller's object,
                // and GetComponent on the next line finds it there.
                controller = AssistantBuilder.Build<StandInAssistantBootstrapper>(canvas, "so");
                controller.GetComponent<StandInAssistantBootstrapper>().ShoeboxBaseUrl = Shoebox.Value.Address;
                host = ChatWindowBuilder.Build(canvas, controller);
            }
            // Shell is set once the assistant has started. The test fails if that has not happened
            // within the RunUntil limit.
            Assert.True(Engine.RunUntil(() => controller.Shell != null, 3000), "the assistant did not start");
            return (controller, host);
        }

        /// <summary>
        /// Gives an empty string when ChatPage or its Text is absent, so Contains checks and
        /// failure messages never get null.
        /// </summary>
        private static string Page() => ConsoleInput.Find("ChatPage")?.GetComponent<Text>()?.text ?? "";

        /// <summary>
        /// Opening the chat, asking for MakeShoebox with a diagram of edges web to api and api to
        /// db, and allowing the tool must put the tool's reply on the page. The reply names web as
        /// the entry point and counts 3 services, alongside a tool marker and the user's own line.
        /// </summary>
        [Fact]
        public void AMessageTypedToTheChatRunsAToolAndTheReplyReachesTheChatWindow()
        {
            var (controller, host) = Scene();
            Assert.Equal("clicked Canvas/Chat", ConsoleInput.Execute("click Canvas/Chat"));
            Assert.True(Engine.RunUntil(() => host.Bridge != null, 600));

            ConsoleInput.Execute("chat Please MakeShoebox {\"Diagram\":\"graph LR\\n web --> api\\n api --> db\"}");
            Assert.True(Engine.RunUntil(() => ConsoleInput.Find("ToolApproval/Panel/Allow") != null, 3000), "no approval asked");
            Assert.Equal("clicked Canvas/ToolApproval/Panel/Allow", ConsoleInput.Execute("click ToolApproval/Panel/Allow"));
            // Page() is the failure message, so a timeout shows what the page held.
            Assert.True(Engine.RunUntil(() => Page().Contains("MakeShoebox says:"), 3000), Page());
            Assert.Contains("[tool", Page());
            Assert.Contains("entry point web, 3 service(s)", Page());
            Assert.Contains("You: Please MakeShoebox", Page());
        }

        /// <summary>
        /// OpenConversation must move the assistant to a new train id, and FocusConversation with
        /// the first id must bring it back. After each step, the session identity must match the
        /// assistant's train id.
        /// </summary>
        [Fact]
        public void OpeningAnotherConversationAndFocusingTheFirstAgainNamesTheConversationInFocus()
        {
            var (controller, host) = Scene();
            ConsoleInput.Execute("click Canvas/Chat");
            Assert.True(Engine.RunUntil(() => host.Bridge != null && controller.SessionIdentity.TrainId != null, 600));
            var first = controller.SessionIdentity.TrainId;
            string Train() => ((IF.AI.Assistant.Core.Assistant)controller.Shell.Assistant).TrainId;
            void Ask(string tool, string arguments, Func<bool> done)
            {
                ConsoleInput.Execute("chat Please " + tool + " " + arguments);
                // Allow is clicked on every poll, so approval is given on whichever frame the
                // panel appears.
                Assert.True(Engine.RunUntil(() => { ConsoleInput.Execute("click ToolApproval/Panel/Allow"); return done(); }, 3000), Page());
                // Runs extra frames before the session identity is compared with the assistant's
                // train id.
                Engine.Run(60);
                Assert.Equal(Train(), controller.SessionIdentity.TrainId);
            }

            Ask("OpenConversation", "{\"Workspace\":\"default\"}", () => Train() != first);
            Ask("FocusConversation", "{\"ConversationId\":\"" + first + "\"}", () => Train() == first);
        }

        /// <summary>
        /// Unmuting must speak a line. Microphone input must then be recognized, the recognized
        /// text must appear in the processed reply, and the energy level must drop below 100.
        /// </summary>
        [Fact]
        public void SpokenWordsBecomeATurnTheReplyIsSpokenAndTheEnergyMeterFollows()
        {
            var (controller, _) = Scene();
            var spoke = 0;
            controller.TextToSpeech.OnSpoke.AddListener(() => spoke++);
            controller.Unmute();
            Assert.True(Engine.RunUntil(() => spoke > 0, 3000), "the unmute line was not spoken");

            string heard = null;
            controller.SpeechToText.OnRecognized.AddListener(t => heard = t);
            string reply = null;
            controller.OnProcessedEvent.AddListener(t => reply = t);
            // A constant signal of 16000 samples at 0.95. The regex below expects it reported as
            // between 1.0 and 1.9 seconds of speech.
            Microphone.Hear(Enumerable.Repeat(0.95f, 16000).ToArray());
            Assert.True(Engine.RunUntil(() => reply != null, 3000), "nothing was heard");
            Assert.Matches(@"^\(1\.\d seconds of speech\)$", heard);
            Assert.Contains(heard, reply);
            Assert.True(Engine.RunUntil(() => controller.GetComponent<EnergyStateControl>().CurrentLevel < 100, 600));
        }

        /// <summary>
        /// Disabling the speech-to-text component must end recording.
        /// </summary>
        [Fact]
        public void DisablingSpeechInputEndsTheMicrophone()
        {
            var (controller, _) = Scene();
            controller.Unmute();
            Assert.True(Engine.RunUntil(() => Microphone.IsRecording(null), 3000), "the microphone did not start");
            controller.SpeechToText.enabled = false;
            // No frame runs between disabling and this check, so recording must stop within the
            // enabled change itself.
            Assert.False(Microphone.IsRecording(null));
        }

        /// <summary>
        /// For this subject, choosing a voice must change the synthesized audio. The voice control
        /// must read en-US-ava from the server and offer the Sonia option, and a written choice
        /// must be what the preferences API returns.
        /// </summary>
        [Fact]
        public void TheVoiceChoiceIsReadFromAndSavedToTheServerAndAChosenVoiceIsTheOneSynthesized()
        {
            var tts = Scene(StandIns.Bob).Controller.TextToSpeech;
            Assert.True(Engine.RunUntil(() => tts.IsReady, 600));
            // Result blocks on the task. The audio under the server's voice is kept to compare
            // with the audio after SetVoice.
            var preferred = tts.SynthesizeToAudioAsync("Hello there").Result;
            tts.SetVoice("en-GB-sonia");
            Assert.NotEqual(preferred, tts.SynthesizeToAudioAsync("Hello there").Result);
            var voice = Make<VoicePreferenceControl>();
            Assert.True(Engine.RunUntil(() => voice.Read() != null, 600));
            Assert.Equal("en-US-ava", voice.Read());
            Assert.Contains(voice.Options(), o => o.Label == "Sonia (en-GB)");
            Assert.True(voice.Write("en-GB-sonia"));
            // A separate client with its own five-minute api token reads the preference straight
            // from the server, independent of the voice control.
            var preferences = new PreferencesClient(new ApiClientConfiguration
            {
                BaseUrl = StandIns.Api.Address,
                AccessToken = StandIns.SignIn.MintAccessToken(StandIns.Bob, StandIns.Client, "api", TimeSpan.FromMinutes(5))
            }, new System.Net.Http.HttpClient());
            // Polled until the server returns the written voice.
            Assert.True(Engine.RunUntil(() => preferences.GetGlobalPreferencesAsync("preferred_voice").Result.Preferences["preferred_voice"].Value == "en-GB-sonia", 600));
        }

        /// <summary>
        /// Repeated opens must give one tab. After the panel is resized, moved and zoomed, closing
        /// must drop the tab and bridge, and reopening must restore position and size.
        /// </summary>
        [Fact]
        public void TheChatWindowOpensOnceClosesAndComesBackWhereItWasLeftAtItsZoom()
        {
            var (_, host) = Scene();
            host.OpenChatTab();
            host.OpenChatTab();
            Assert.True(Engine.RunUntil(() => host.Bridge != null, 600));
            host.OpenChatTab();
            // Three opens, both before and after the bridge exists, still leave a single tab.
            Assert.Single(host.WindowManager.Tabs);

            var panel = host.Tab.Tab.Panel;
            panel.ResizeTo(new Vector2(640f, 700f));
            panel.RectTransform.anchoredPosition = new Vector2(300f, 200f);
            Engine.Run(40);
            // The equals key changes the chat zoom, which is then expected in preferences as 1.45.
            ConsoleInput.Execute("key equals");
            Engine.Run(2);
            var preferences = UnityEngine.Object.FindFirstObjectByType<PreferencesManagerControl>().Value;
            Assert.Equal(1.45f, preferences.ChatScale, 3);
            Assert.Contains("Close", ConsoleInput.Execute("click ChatPanels/DynamicPanel/PanelHeader/Close"));
            Engine.Frame();
            Assert.Empty(host.WindowManager.Tabs);
            Assert.Null(host.Bridge);

            host.OpenChatTab();
            Assert.True(Engine.RunUntil(() => host.Bridge != null, 600));
            // Position and size are compared as one tuple, so a failure shows both.
            Assert.Equal((new Vector2(300f, 200f), new Vector2(640f, 700f)), (host.Tab.Tab.Panel.Position, host.Tab.Tab.Panel.Size));
        }

        /// <summary>
        /// The flag check must reject --tessa and accept only --tessa-check. With a one-check file
        /// in place, Run must announce one check, and a markdown report quoting the turn must
        /// appear.
        /// </summary>
        [Fact]
        public void TessaChecksRunOnlyBehindTheirFlagAndWriteAReport()
        {
            Assert.False(TessaCheckRunner.IsAvailable(false, false, new[] { "--tessa" }));
            Assert.True(TessaCheckRunner.IsAvailable(false, false, new[] { "--tessa-check" }));

            var (controller, _) = Scene();
            Application.dataPath = DataFolder;
            Directory.CreateDirectory(Path.GetDirectoryName(TessaCheckRunner.ChecksPath));
            // One check with id greet and a single turn, hello there, which the report below must
            // quote.
            File.WriteAllText(TessaCheckRunner.ChecksPath,
                "{\"version\":1,\"checks\":[{\"id\":\"greet\",\"category\":\"talk\",\"why\":\"plain talk\",\"turns\":[\"hello there\"],\"maxWords\":20}]}");
            var runner = new TessaCheckRunner(controller, () => UnityEngine.Object.FindFirstObjectByType<ContextApplicatorControl>(),
                UnityEngine.Object.FindFirstObjectByType<LoggerFactoryControl>().Factory);
            Assert.StartsWith("Running 1 Tessa checks", runner.Run(new[] { "x1" }));
            Assert.True(Engine.RunUntil(() => Directory.Exists(TessaCheckRunner.ReportFolder)
                                              && Directory.GetFiles(TessaCheckRunner.ReportFolder, "*.md").Any(), 3000));
            // Single fails if more than one report was written.
            var report = File.ReadAllText(Directory.GetFiles(TessaCheckRunner.ReportFolder, "*.md").Single());
            Assert.Contains("You said: hello there", report);
        }

        /// <summary>
        /// A prefilled /Mute must open the console and, once invoked, mute the assistant. Plain
        /// text must clear the input and leave the queue count at zero. Last, a PNG must encode to
        /// a base64 data URI.
        /// </summary>
        [Fact]
        public void ConsoleRunsCommandsAndSendsTalkToTheChat()
        {
            var (controller, _) = Scene();
            var console = UnityEngine.Object.FindFirstObjectByType<QFSW.QC.QuantumConsole>();
            var preprocessor = console.GetComponent<AssistantConsoleInputPreprocessorControl>();
            preprocessor.PrefillForUser("/Mute");
            Assert.True(console.IsActive);
            // Unmuted first, so IsMuted afterwards shows the command's effect.
            controller.Unmute();
            preprocessor.InvokeCommand();
            Assert.True(controller.IsMuted);
            console.OverrideConsoleInput("what is running here?");
            preprocessor.InvokeCommand();
            Assert.Equal("", console.Input);
            Assert.Equal(0, controller.QueueCount);

            Assert.StartsWith("data:image/png;base64,", ImageThumbnail.ToDataUri(new Texture2D(400, 200).EncodeToPNG()));
        }
    }
}
