using System;
using System.Linq;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Chat.VuplexBridge.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.XR.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    /// <summary>Dialogs and UI parts as the scenes hold them: the chat's link prompt, the quality prompt, the pro tip, the
    /// sky and the headset watch, and the screen stand-in's dropdowns and sliders.</summary>
    public class DialogsAndUiTests : SceneTest
    {
        private static readonly Guid Checkout = new("9c3e1f20-2222-4d6a-b7c8-000000000001");
        /// <summary>
        /// FrameDelta as it was when the test began, restored in Dispose.
        /// </summary>
        private readonly float _frameDelta = Engine.FrameDelta;

        public DialogsAndUiTests()
        {
            // Every test starts at quality level 0 with no URLs opened, so the later checks start
            // from known values.
            QualitySettings.SetQualityLevel(0);
            Application.OpenedUrls.Clear();
        }

        public override void Dispose()
        {
            Engine.FrameDelta = _frameDelta;
            base.Dispose();
        }

        /// <summary>Signed in with Checkout picked, Scenes/Grid loaded (the program's own data folder).</summary>
        private static PreferencesManagerControl Grid()
        {
            // The data path is set before the session opens, so the scene reads the program's own
            // Data folder under the test's output directory.
            Application.dataPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Data");
            var preferences = GridSession.Open(Checkout);
            Engine.Run(2);
            return preferences;
        }

        /// <summary>
        /// Chat page text, or empty if there is none; used only in failure messages.
        /// </summary>
        private static string Page() => Find("ChatPage")?.GetComponent<Text>()?.text ?? "";

        [Fact]
        public void ALinkInAnAssistantReplyOpensInTheBrowserOnlyOnceThePromptIsConfirmed()
        {
            Grid();
            var controller = Object.FindFirstObjectByType<AssistantController>();
            Assert.True(Engine.RunUntil(() => controller.Shell != null, 3000), "the assistant did not start");
            Assert.StartsWith("clicked", Click("Canvas/Chat"));
            Assert.True(Engine.RunUntil(() => Object.FindFirstObjectByType<ChatWindowHost>().Bridge != null, 600));

            // The link command is retried each frame until the reply is finished. The sentence's
            // trailing full stop is not part of the clicked address.
            ConsoleInput.Execute("chat The runbook is at https://example.org/runbook?step=2.");
            // The page's links are its finished replies' addresses.
            var clicked = "";
            Assert.True(Engine.RunUntil(() => (clicked = ConsoleInput.Execute("link runbook")).StartsWith("clicked"), 3000), clicked + "\n" + Page());
            Assert.Equal("clicked https://example.org/runbook?step=2", clicked);
            // Clicking the link only raises the confirmation prompt; nothing may be opened before
            // Open is clicked.
            Assert.True(Engine.RunUntil(() => Find("OpenUrl/Panel") != null, 60), "no prompt");
            Assert.Contains("example.org/runbook", Find("OpenUrl/Panel/Url").GetComponent<TMP_Text>().text);
            Assert.Empty(Application.OpenedUrls);

            Assert.StartsWith("clicked", Click("OpenUrl/Panel/Open"));
            // After confirming, exactly one URL has been opened and the prompt has closed.
            Assert.StartsWith("https://example.org/runbook?step=2", Application.OpenedUrls.Single());
            Assert.Null(Find("OpenUrl/Panel"));
        }

        [Fact]
        public void ASustainedFrameRateDropInTheGridRaisesTheQualityPromptWhichLowersTheQuality()
        {
            var preferences = Grid();
            Engine.FrameDelta = 0.1f; // 10 fps
            // At 10 fps, 2000 frames are 200 s of simulated time for the drop to count as
            // sustained.
            Assert.True(Engine.RunUntil(() => Find("QualityPrompt/Panel") != null, 2000), "no prompt");
            Assert.Equal(Object.FindFirstObjectByType<QualityDegradedModalControl>().DegradedMessage, Find("QualityPrompt/Panel/Message").GetComponent<TMP_Text>().text);

            // Lowering moves quality from 0 to 1, both in the saved preferences and in
            // QualitySettings, and closes the prompt.
            Assert.StartsWith("clicked", Click("QualityPrompt/Panel/LowerQuality"));
            Assert.Equal(1, preferences.Value.QualityLevel);
            Assert.Equal(1, QualitySettings.GetQualityLevel());
            Assert.Null(Find("QualityPrompt/Panel"));
        }

        [Fact]
        public void TheGridsProTipShowsUntilDismissedAndStaysDismissedOnTheNextRun()
        {
            Grid();
            // The panel's scale stands for visibility: above 0.95 counts as shown, below 0.01 as
            // gone.
            static Transform Panel() => Find("GridTip").transform.Find("Panel");
            Assert.True(Engine.RunUntil(() => Panel().localScale.x > 0.95f, 600), "the tip did not show: " + Panel().localScale);
            Assert.Contains("\"Pro tip\"", ConsoleInput.Show());

            Assert.StartsWith("clicked", Click("GridTip/Panel/Dismiss"));
            Assert.True(Engine.RunUntil(() => Panel().localScale.x < 0.01f, 600), "the tip did not go: " + Panel().localScale);
            Assert.DoesNotContain("\"Pro tip\"", ConsoleInput.Show());

            // Resetting the engine and opening the grid again checks that the dismissal persisted;
            // after 120 frames the tip has still not appeared.
            Engine.Reset();
            Grid();
            Engine.Run(120);
            Assert.DoesNotContain("\"Pro tip\"", ConsoleInput.Show());
        }

        [Fact]
        public void ThePreferencesWindowListsTheSkies_TypeChoosesAnOptionOrSetsASlider_AndTheHeadsetWatchFindsNone()
        {
            StartAtLogin();
            var xr = Object.FindFirstObjectByType<XrToggleControl>();
            Assert.NotNull(xr);
            bool? headset = null;
            // The watch reports no headset as soon as it is subscribed, with no frame run.
            xr.HmdUpdated.Subscribe(on => headset = on);
            Assert.False(headset);

            Assert.StartsWith("clicked", Click("LoginMenu/Preferences"));
            Engine.Run(1);
            Assert.StartsWith("clicked", Click("EffectsTab"));
            Assert.Equal(new[] { "Night", "Dusk", "Day" }, Find("effects.skybox/Control").GetComponent<TMP_Dropdown>().options.Select(o => o.text));
            // Option names match regardless of case ("day" picks Day), and an unknown name is
            // reported, not chosen.
            Assert.StartsWith("chose Day in", ConsoleInput.Execute("type effects.skybox day"));
            Assert.StartsWith("no option Noon", ConsoleInput.Execute("type effects.skybox Noon"));
            Assert.True(Object.FindFirstObjectByType<Volume>().profile.TryGet(out HDRISky sky));
            Assert.Equal("Skybox Day", sky.hdriSky.value.name);
            // A distortion speed of 0 turns sky distortion off.
            Assert.StartsWith("set ", ConsoleInput.Execute("type effects.skyDistortionSpeed 0"));
            Assert.Equal(HDRISky.DistortionMode.None, sky.distortionMode.value);

            Assert.StartsWith("clicked", Click("DisplayTab"));
            Assert.StartsWith("chose Low in", ConsoleInput.Execute("type display.qualityLevel Low"));
            Assert.Equal(2, QualitySettings.GetQualityLevel());
            // The preferences saved to disk hold the choices: Day at index 2, speed 0, and Low as
            // quality level 2.
            var saved = new EncryptedFileWriter(DataFolder).Load<PreferencesConfiguration>("preferences.json");
            Assert.Equal((2, 0, 2), (saved.SkyBox, saved.SkyDistortionSpeed, saved.QualityLevel));
        }

    }
}
