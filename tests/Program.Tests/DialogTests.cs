/*
 * Tests the modal dialogs through the engine loop: the licence gate's accept and decline,
 * acceptance records per version, generic open, toggle and exclusive behaviour, tabs, confirmed
 * link opening and the low-frame-rate quality prompt. The constructor resets the quality level and
 * the opened-URL list and adds an EventSystem for clicks and selection. Dispose restores any frame
 * delta a test changed. Dialog builds the minimal object tree a dialog control needs, and Gate
 * builds the licence gate and counts its acceptances.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UX.Scripts;
using Program.Scenes.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    public class DialogTests : EngineTest
    {
        /// <summary>
        /// Captured at construction, so a test that sets Engine.FrameDelta, like the quality test,
        /// leaves the next test with the original value.
        /// </summary>
        private readonly float _frameDelta = Engine.FrameDelta;

        public DialogTests()
        {
            // Puts back state an earlier test may have changed, such as the quality level raised
            // by the quality test.
            QualitySettings.SetQualityLevel(0);
            Application.OpenedUrls.Clear();
            // Clicks, IsSelected and EventSystem.current in these tests rely on this object.
            new GameObject("EventSystem", typeof(EventSystem));
        }

        public override void Dispose()
        {
            Engine.FrameDelta = _frameDelta;
            base.Dispose();
        }

        /// <summary>A dialog as a prefab holds it: the control, its panel (closed) and title.</summary>
        private static T Dialog<T>(string name = null) where T : ModalDialogControl
        {
            // The panel starts inactive, as a closed dialog, and the title sits inside it, so only
            // opening shows the title.
            var dialog = new GameObject(name ?? typeof(T).Name).AddComponent<T>();
            dialog.DialogPanel = new GameObject("Panel");
            dialog.DialogPanel.transform.SetParent(dialog.transform, false);
            dialog.DialogPanel.SetActive(false);
            dialog.Title = new GameObject("Title").AddComponent<Text>();
            dialog.Title.transform.SetParent(dialog.DialogPanel.transform, false);
            return dialog;
        }

        private static (EulaAcceptanceModalControl gate, Func<int> accepted) Gate(TextAsset agreement)
        {
            // Built with no parent. One frame runs before the caller looks at the gate.
            var gate = EulaGateBuilder.Build(null, agreement);
            var count = 0;
            gate.OnAccepted.AddListener(() => count++);
            Engine.Run(1);
            // Returned as a function so later reads see acceptances made after Gate returns.
            return (gate, () => count);
        }

        /// <summary>
        /// The shipped agreement must open the gate with its versioned title, and Close must not
        /// dismiss it; only Accept does. A second gate built after the first is destroyed must find
        /// the record, raise OnAccepted once by itself and stay closed.
        /// </summary>
        [Fact]
        public void ShippedAgreementAcceptedThroughTheDialogLetsTheAppGoOnAndIsNotAskedAgain()
        {
            var agreement = Resources.Load<TextAsset>(EulaGateBuilder.AgreementResource);
            var (gate, accepted) = Gate(agreement);
            Assert.True(gate.IsOpen);
            Assert.Equal("Licence agreement, version 0.1-placeholder", gate.Title.text);
            Assert.Contains("placeholder agreement", gate.BodyTemplate.GetParsedText());
            gate.Close();
            // Close is refused while acceptance is outstanding.
            Assert.True(gate.IsOpen);
            Assert.Equal(0, accepted());

            ConsoleInput.Execute("click EulaDialog/Panel/Accept");
            Assert.Equal(1, accepted());
            Assert.False(gate.IsOpen);

            Object.DestroyImmediate(gate.gameObject);
            var (again, acceptedAgain) = Gate(agreement);
            Assert.Equal(1, acceptedAgain());
            Assert.False(again.IsOpen);
        }

        /// <summary>
        /// Declining must request quit and leave no acceptance file in the data folder.
        /// </summary>
        [Fact]
        public void DecliningTheAgreementQuits()
        {
            var (_, accepted) = Gate(Resources.Load<TextAsset>(EulaGateBuilder.AgreementResource));
            ConsoleInput.Execute("click Decline");
            Assert.True(Engine.QuitRequested);
            Assert.Equal(0, accepted());
            Assert.False(File.Exists(Path.Combine(DataFolder, EulaAcceptanceFileStore.FileName)));
        }

        /// <summary>
        /// The second case lacks the bold markers around the version label that the parsable texts
        /// further down carry. Both cases must leave the gate open, with accept disabled and with
        /// Accept and Close having no effect.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("# Licence\n\nTemplate Version: 1.0\n")]
        public void MissingOrUnversionedAgreementLeavesTheAppStuckOnTheMessage(string text)
        {
            var (gate, accepted) = Gate(text == null ? null : new TextAsset(text));
            Assert.True(gate.IsOpen);
            Assert.StartsWith("The licence agreement could not be loaded", gate.BodyTemplate.text);
            Assert.False(gate.AcceptButton.interactable);
            gate.Accept();
            gate.Close();
            Assert.True(gate.IsOpen);
            Assert.Equal(0, accepted());
        }

        [Fact]
        public void AcceptanceCountsOnlyForTheExactVersionAndAnUnreadableRecordIsSetAside()
        {
            // Two agreements that differ only in version number.
            EulaDocument.TryParse("doc", "**Template Version:** 1.0\nText", out var v1);
            EulaDocument.TryParse("doc", "**Template Version:** 1.1\nText", out var v11);
            // The fixed clock makes the set-aside file name below predictable: it carries the
            // clock's UTC time in compact form, with milliseconds and a trailing Z.
            var store = new EulaAcceptanceFileStore(DataFolder, () => new DateTime(2024, 3, 5, 14, 7, 9, 123, DateTimeKind.Utc));
            var gate = new EulaAcceptanceGate(store);
            // A fresh gate over a new store on the same folder sees 1.0 as accepted, so the record
            // is read from disk. Version 1.1 still needs acceptance, and the user is stored as
            // domain, backslash, name.
            Assert.True(gate.Accept(v1, EulaUser.Resolve(null, "alice", "CORP", "PC1")).IsFullyRecorded);
            Assert.False(new EulaAcceptanceGate(new EulaAcceptanceFileStore(DataFolder)).RequiresAcceptance(v1));
            Assert.True(gate.RequiresAcceptance(v11));
            Assert.Equal("CORP\\alice", store.Load().Single().User);

            // Plain text in place of the record makes it unreadable: Load returns nothing, and the
            // next Accept moves the old file aside under the timestamped name before recording
            // 1.1.
            File.WriteAllText(store.FullPath, "not encrypted");
            Assert.Empty(store.Load());
            gate.Accept(v11, EulaUser.Resolve("bob@example.org", null, null, null));
            Assert.True(File.Exists(Path.Combine(DataFolder, "eula-acceptance.unreadable-20240305T140709123Z.json")));
            Assert.False(gate.RequiresAcceptance(v11));
        }

        /// <summary>
        /// F1 must toggle the first dialog. Opening the exclusive dialog must close the others and
        /// make it CurrentDialog, and the default-open notice must open once. F1 must still work
        /// after disable and enable, and the spinner must stay on for a while after loading ends.
        /// </summary>
        [Fact]
        public void ModalDialogOpensTogglesAndClosesFromInputAndAnExclusiveOneClosesTheOthers()
        {
            ModalDialogControl first, exclusive, notice;
            int toggled = 0, opened = 0, closed = 0, noticeOpened = 0;
            using (Engine.Deferred())
            {
                notice = Dialog<ModalDialogControl>("Notice");
                notice.DefaultOpen = true;
                notice.OnDialogOpened.AddListener(() => noticeOpened++);
                first = Dialog<ModalDialogControl>("First");
                first.ToggleActions.Add(InputActionReference.Create(new InputActionMap("UI").AddAction("Toggle", binding: "<Keyboard>/f1")));
                first.LoadingIndicator = new GameObject("Spinner");
                exclusive = Dialog<ModalDialogControl>("Exclusive");
                exclusive.Exclusive = true;
            }
            first.OnDialogToggled.AddListener(() => toggled++);
            first.OnDialogOpened.AddListener(() => opened++);
            first.OnDialogClosed.AddListener(() => closed++);
            Engine.Run(1);

            ConsoleInput.Execute("key f1");
            Assert.True(first.IsOpen && first.DialogPanel.activeSelf);
            ConsoleInput.Execute("key f1");
            Assert.False(first.DialogPanel.activeSelf);
            // Two key presses mean two toggles, one open and one close.
            Assert.Equal((2, 1, 1), (toggled, opened, closed));

            first.Open();
            exclusive.Open();
            Engine.Run(1);
            Assert.False(first.IsOpen);
            Assert.Same(exclusive, ModalDialogControl.CurrentDialog);
            Assert.Equal(1, noticeOpened);

            first.enabled = false;
            first.enabled = true;
            ConsoleInput.Execute("key f1");
            Assert.True(first.IsOpen);
            // Trace from (2,1,1): Open adds an open, the exclusive dialog adds a close, and F1
            // adds a toggle and an open, giving (3,3,2). Open itself does not count as a toggle.
            Assert.Equal((3, 3, 2), (toggled, opened, closed));

            first.IsLoading = true;
            first.IsLoading = false;
            Assert.True(first.LoadingIndicator.activeSelf);
            // Thread.Sleep passes real time, which the two frames that follow would not.
            Thread.Sleep(1200);
            Engine.Run(2);
            Assert.False(first.LoadingIndicator.activeSelf);
        }

        /// <summary>
        /// Opening must show the first tab's panel and select its button. Clicking BTab must swap
        /// the panels and move selection, including the EventSystem's selected object.
        /// </summary>
        [Fact]
        public void TabbedDialogShowsOnePanelForTheSelectedTab()
        {
            TabbedModalDialogControl tabs;
            using (Engine.Deferred())
            {
                tabs = Dialog<TabbedModalDialogControl>();
                tabs.TabButtons = new[] { "A", "B" }.Select(n => new GameObject(n + "Tab", typeof(Image), typeof(Button)).GetComponent<Button>()).ToArray();
                tabs.TabPanels = new[] { new GameObject("PageA"), new GameObject("PageB"), new GameObject("PageC") };
                foreach (var t in tabs.TabButtons.Select(b => b.transform).Concat(tabs.TabPanels.Select(p => p.transform)))
                    t.SetParent(tabs.DialogPanel.transform, false);
            }
            Engine.Run(1);
            tabs.Open();
            Assert.Equal(new[] { true, false, true }, tabs.TabPanels.Select(p => p.activeSelf)); // the unpaired page is left alone
            Assert.True(tabs.TabButtons[0].IsSelected());

            ConsoleInput.Execute("click BTab");
            Assert.Equal(new[] { false, true }, tabs.TabPanels.Take(2).Select(p => p.activeSelf));
            Assert.True(tabs.TabButtons[1].IsSelected() && !tabs.TabButtons[0].IsSelected());
            Assert.Same(tabs.TabButtons[1].gameObject, EventSystem.current.currentSelectedGameObject);
        }

        /// <summary>
        /// A javascript: address must not open the prompt, but a web address must. The label has
        /// rich text off, so the tag in the query shows as text. The address opens only on confirm,
        /// and not again after Close.
        /// </summary>
        [Fact]
        public void LinksOpenOnlyAfterTheUserConfirmsAWebAddress()
        {
            OpenUrlModalControl prompt;
            using (Engine.Deferred())
            {
                prompt = Dialog<OpenUrlModalControl>();
                prompt.UrlValueLabel = new GameObject("Url").AddComponent<TextMeshProUGUI>();
            }
            Engine.Run(1);

            prompt.UrlPrompt("javascript:alert(1)");
            Assert.False(prompt.IsOpen);
            prompt.UrlPrompt("https://example.org/docs?q=<b>");
            Assert.True(prompt.IsOpen);
            Assert.False(prompt.UrlValueLabel.richText);
            Assert.Contains("example.org/docs", prompt.UrlValueLabel.text);

            prompt.OpenPromptedUrl();
            Assert.StartsWith("https://example.org/docs", Application.OpenedUrls.Single());
            prompt.Close();
            prompt.OpenPromptedUrl();
            Assert.Single(Application.OpenedUrls);
        }

        /// <summary>
        /// At ten frames a second, the prompt must open, and lowering quality must move the level
        /// from 1 to 2 in both preferences and settings. At level 2 it must reopen with the
        /// lowest-quality message and no lower button, and after never-ask it must stay closed with
        /// the flag saved as false.
        /// </summary>
        [Fact]
        public void SustainedLowFrameRateOffersCheaperQualityUntilToldNeverToAsk()
        {
            var prefs = Make<PreferencesManagerControl>("Preferences");
            var fps = Make<FpsMonitorControl>();
            QualityDegradedModalControl prompt;
            using (Engine.Deferred())
            {
                prompt = Dialog<QualityDegradedModalControl>();
                prompt.FpsMonitor = fps;
                prompt.WarmupSeconds = 0.5f;
                prompt.SustainedSeconds = 1f;
                prompt.RepromptSeconds = 1f;
                prompt.MessageLabel = new GameObject("Message").AddComponent<TextMeshProUGUI>();
                prompt.LowerQualityButton = new GameObject("Lower");
            }
            QualitySettings.SetQualityLevel(1);
            Engine.FrameDelta = 0.1f; // 10 fps
            // At 0.1 s a frame, 40 frames give 4 s of engine time, more than the 0.5 s warmup and
            // 1 s sustained window together.
            Assert.True(Engine.RunUntil(() => prompt.IsOpen, 40));
            Assert.Equal(prompt.DegradedMessage, prompt.MessageLabel.text);
            Assert.True(prompt.LowerQualityButton.activeSelf);

            prompt.OnLowerQuality();
            prompt.Close();
            Assert.Equal(2, prefs.Value.QualityLevel);
            Assert.Equal(2, QualitySettings.GetQualityLevel());

            // A RepromptSeconds of 1 lets the prompt return within another 40 frames.
            Assert.True(Engine.RunUntil(() => prompt.IsOpen, 40));
            Assert.Equal(prompt.AtLowestQualityMessage, prompt.MessageLabel.text);
            Assert.False(prompt.LowerQualityButton.activeSelf);

            prompt.OnNeverAskAgain();
            prompt.Close();
            Assert.False(Engine.RunUntil(() => prompt.IsOpen, 40));
            // Read back from the preferences file through an EncryptedFileWriter, so the choice
            // must be saved, not only held in memory.
            Assert.False(new IF.Unity.IO.Scripts.EncryptedFileWriter(DataFolder).Load<PreferencesConfiguration>("preferences.json").CheckForQualityDegradation);
        }
    }
}
