/*
 * Runs the preferences system inside the engine host: the registry of declared settings, the
 * accessor that reads, validates and writes them, resets by tab, external sources bound from scene
 * behaviours, the encrypted preferences file and the preferences window. Most tests start a
 * PreferencesManagerControl, which loads or creates the file during its first frame, then change
 * values and call Save, which writes the file and applies values to the engine and scene. The
 * registry and accessor are plain objects built for each test instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IF.Unity.Environment.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UI.Preferences.Scripts;
using Program.Scenes.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    public class PreferencesTests : EngineTest
    {
        /// <summary>
        /// DeclareInto(null) builds the registry from the declared descriptors, and D looks keys up
        /// in it.
        /// </summary>
        private readonly PreferenceRegistry _registry = new PreferencesConfigurationDescriptors().DeclareInto(null);
        private readonly PreferenceValueAccessor _accessor = new PreferenceValueAccessor();

        /// <summary>
        /// Puts the engine's quality level, vSync count and screen mode in a known state, because a
        /// first run adopts these engine settings into the new preferences.
        /// </summary>
        public PreferencesTests()
        {
            QualitySettings.SetQualityLevel(0);
            QualitySettings.vSyncCount = 1;
            Screen.fullScreenMode = FullScreenMode.Windowed;
        }

        /// <summary>
        /// One engine frame lets the manager load or create its preferences before callers read
        /// Value.
        /// </summary>
        private static PreferencesManagerControl StartPreferences()
        {
            var manager = Make<PreferencesManagerControl>("Preferences");
            Engine.Run(1);
            return manager;
        }

        private PreferenceDescriptor D(string key) => _registry.TryGet(key, out var d) ? d : throw new KeyNotFoundException(key);

        [Fact]
        public void PreferencesSavedByOneRunAreReadByTheNext_FromAnEncryptedFile()
        {
            var first = StartPreferences();
            Assert.True(first.IsConfigured);
            first.Value.ChatScale = 2.5f;
            first.Value.ChatWindowPlacement = "10,20";
            first.Save();
            // The saved file is encrypted, so a member name never appears in its text.
            Assert.DoesNotContain("ChatScale", File.ReadAllText(Path.Combine(DataFolder, "preferences.json")));

            Object.DestroyImmediate(first.gameObject);
            var second = StartPreferences();
            Assert.Equal(2.5f, second.Value.ChatScale);
            Assert.Equal("10,20", second.Value.ChatWindowPlacement);

            // An altered file no longer decrypts: the next run starts from defaults rather than failing.
            Object.DestroyImmediate(second.gameObject);
            // Plain JSON in place of the encrypted file cannot be loaded, and the manager then
            // falls back to defaults, where ChatScale is 1.35.
            File.WriteAllText(Path.Combine(DataFolder, "preferences.json"), "{\"ChatScale\": 3}");
            Assert.ThrowsAny<Exception>(() => new EncryptedFileWriter(DataFolder).Load<PreferencesConfiguration>("preferences.json"));
            Assert.Equal(1.35f, StartPreferences().Value.ChatScale);
        }

        [Fact]
        public void CatalogueDeclaresEachSettingOnceAndLaysItOutInTabOrder()
        {
            // Each declared preference is expected in exactly one section, so the counts across
            // all tabs sum to the registry size.
            var tabs = new PreferencesLayout().Build(_registry);
            Assert.Equal(new[] { "Display", "Effects", "Assistant", "World", "Advanced" }, tabs.Select(t => t.Title));
            Assert.Equal(new[] { "Interface", "Rendering" }, tabs[0].Sections.Select(s => s.Title));
            Assert.Equal(new[] { "display.qualityLevel", "display.fullScreenMode", "display.vSyncCount", "display.renderResolution" },
                tabs[0].Sections[1].Preferences.Select(p => p.Key));
            Assert.Equal(_registry.Count, tabs.Sum(t => t.Sections.Sum(s => s.Preferences.Count)));

            // Keys are matched without regard to case, so a key differing only in case counts as a
            // duplicate and Add throws.
            Assert.True(_registry.TryGet("DISPLAY.CHATSCALE", out _));
            Assert.Throws<ArgumentException>(() => _registry.Add(new PreferenceDescriptor { Key = "Display.ChatScale" }));
            Assert.DoesNotContain(_registry.AgentWritable(), d => d.Category == PreferenceCategory.Advanced);

            // Every declared member exists on the configuration with the declared type.
            var fresh = new PreferencesConfiguration();
            // Descriptors with no member name have no field on the configuration to read, so they
            // are skipped.
            foreach (var d in _registry.All.Where(d => !string.IsNullOrEmpty(d.MemberName)))
                Assert.IsType(d.ValueType, _accessor.Read(d, fresh));
        }

        /// <summary>
        /// Rows: 5.0 is clamped to the chat scale maximum 3; the string 250 is parsed and raised to
        /// the threshold minimum 300; the string 1 reads as true; 2 is refused for a bool, so the
        /// default true remains; 7 is refused for vSync, leaving the default -1; 1024.4 is accepted
        /// and rounded to 1024 without counting as a clamp.
        /// </summary>
        [Theory]
        [InlineData("display.chatScale", 5.0, true, true, 3f)]
        [InlineData("advanced.stackLostThreshold", "250", true, true, 300)]
        [InlineData("world.traceBlocksVisible", "1", true, false, true)]
        [InlineData("world.traceBlocksVisible", 2, false, false, true)]
        [InlineData("display.vSyncCount", 7, false, false, -1)]
        [InlineData("display.renderResolution", 1024.4, true, false, 1024)]
        public void WritesAreValidated_ClampedToBounds_OrRefused(string key, object proposed, bool accepted, bool clamped, object stored)
        {
            var config = new PreferencesConfiguration();
            var result = _accessor.Write(D(key), config, proposed);
            Assert.Equal(accepted, result.Accepted);
            Assert.Equal(clamped, result.Clamped);
            Assert.Equal(stored, _accessor.Read(D(key), config));
        }

        [Fact]
        public void TheAssistantMayOnlyWriteWhatIsMarkedForIt()
        {
            var config = new PreferencesConfiguration();
            // Quality level is not marked for the assistant, so even a valid value is refused.
            Assert.False(_accessor.WriteAsAgent(D("display.qualityLevel"), config, 0).Accepted);
            Assert.False(_accessor.WriteAsAgent(D("effects.skybox"), config, 0).Accepted); // no skies bound: no choices
            Assert.True(_accessor.WriteAsAgent(D("world.stickyErrorBlocks"), config, true).Accepted);
            Assert.True(config.StickyErrorBlocks);
        }

        [Fact]
        public void ResetPutsOneTabOrEverythingBackToDefaults()
        {
            // Only MaxConsumablesPerIteration lies outside the Display tab.
            var config = new PreferencesConfiguration { ChatScale = 2f, MaxConsumablesPerIteration = 20, VSyncCount = 0 };
            var reset = new PreferenceReset();

            // Changed lists the Display keys whose values differed from their defaults; the
            // quality default is the highest engine level.
            var display = reset.Apply(_registry, config, _accessor, PreferenceCategory.Display);
            Assert.Equal(new[] { "display.chatScale", "display.qualityLevel", "display.fullScreenMode", "display.vSyncCount" }, display.Changed);
            Assert.Equal(1.35f, config.ChatScale);
            Assert.Equal(QualitySettings.names.Length - 1, config.QualityLevel);
            Assert.Equal(1, config.VSyncCount);
            Assert.Equal(20, config.MaxConsumablesPerIteration);

            // A reset without a category covers every tab, and by now only the advanced value is
            // off its default; a second full reset finds nothing left to change.
            Assert.Equal(new[] { "advanced.maxConsumablesPerIteration" }, reset.Apply(_registry, config, _accessor).Changed);
            Assert.True(reset.Apply(_registry, config, _accessor).IsEmpty);
        }

        /// <summary>
        /// An external source for assistant.voice: the accessor reads and writes this behaviour's
        /// Voice field instead of a configuration member, choosing between its two options.
        /// </summary>
        private sealed class VoiceSource : MonoBehaviour, IExternalPreferenceSource
        {
            public string Key { get; set; } = "assistant.voice";
            public string Voice = "Ava";
            public object Read() => Voice;
            public bool Write(object value) { Voice = (string)value; return true; }
            public IReadOnlyList<PreferenceOption> Options() => new[] { new PreferenceOption("Ava", "Ava"), new PreferenceOption("Ben", "Ben") };
        }

        [Fact]
        public void SkyAndVoiceComeFromTheBehavioursThatHoldThem()
        {
            // The skies are Dawn with a texture, an entry with no texture, and an unnamed entry
            // with the dusk texture.
            Cubemap dawn = new Cubemap { name = "Dawn" }, dusk = new Cubemap { name = "Dusk" };
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var sky = profile.Add<HDRISky>();
            var prefs = StartPreferences();
            SkyboxPreferenceControl skybox;
            using (Engine.Deferred())
            {
                var volume = Make<Volume>();
                volume.profile = profile;
                skybox = Make<SkyboxPreferenceControl>();
                skybox.TargetVolume = volume;
                skybox.Skies = new[]
                {
                    new SkyboxPreferenceControl.Sky { Name = "Dawn", Texture = dawn }, new SkyboxPreferenceControl.Sky(),
                    new SkyboxPreferenceControl.Sky { Texture = dusk },
                };
                Make<VoiceSource>();
                // A second source whose key the registry does not declare, which the binder counts
                // as unmatched.
                Make<VoiceSource>().Key = "assistant.unknown";
            }

            // The first sky is applied to the volume's HDRI sky when the control starts.
            Assert.Equal(dawn, sky.hdriSky.value);
            var bound = new PreferenceSourceBinder().Bind(_registry, false);
            // One value source (voice), one options source (skybox) and one unmatched source.
            Assert.Equal((1, 1, 1), (bound.Values, bound.Options, bound.Unmatched));

            var skies = D("effects.skybox").GetOptions();
            // The entry without a texture is left out but indices are kept, so the option values
            // are 0 and 2, and the unnamed entry takes its texture's name as its label.
            Assert.Equal(new object[] { 0, 2 }, skies.Select(o => o.Value));
            Assert.Equal("Dusk", skies[1].Label);
            // 1 is not among the offered option values and is refused; 2 is accepted, and Save
            // then applies the dusk texture with procedural distortion at a scroll speed of 300.
            Assert.False(_accessor.WriteAsAgent(D("effects.skybox"), prefs.Value, 1).Accepted);
            Assert.True(_accessor.WriteAsAgent(D("effects.skybox"), prefs.Value, 2).Accepted);
            prefs.Save();
            Assert.Equal(dusk, sky.hdriSky.value);
            Assert.Equal((HDRISky.DistortionMode.Procedural, 300f), (sky.distortionMode.value, sky.scrollSpeed.value.customValue));
            // A distortion speed of 0 turns distortion off on the next Save.
            prefs.Value.SkyDistortionSpeed = 0;
            prefs.Save();
            Assert.Equal(HDRISky.DistortionMode.None, sky.distortionMode.value);

            Assert.Equal("Ava", _accessor.Read(D("assistant.voice"), prefs.Value));
            // The lower-case ben matches the Ben option, and the option's value is what the source
            // receives.
            Assert.True(_accessor.Write(D("assistant.voice"), prefs.Value, "ben").Accepted);
            Assert.Equal("Ben", Object.FindObjectsByType<VoiceSource>(FindObjectsSortMode.None).First(v => v.Key == "assistant.voice").Voice);
        }

        [Fact]
        public void EngineDisplaySettingsAreAdoptedOnFirstRunThenApplied()
        {
            // Set before the first run so the new file adopts level 1 rather than the
            // constructor's 0.
            QualitySettings.SetQualityLevel(1);
            var prefs = StartPreferences();
            Assert.Equal((1, (int)FullScreenMode.Windowed, 1), (prefs.Value.QualityLevel, prefs.Value.FullScreenMode, prefs.Value.VSyncCount));
            Assert.Equal(1, new EncryptedFileWriter(DataFolder).Load<PreferencesConfiguration>("preferences.json").QualityLevel);

            // Fields set directly on Value bypass the accessor; Save applies the quality level and
            // screen mode, while the engine is expected to keep vSync 1 rather than take 5.
            prefs.Value.QualityLevel = 2;
            prefs.Value.FullScreenMode = (int)FullScreenMode.FullScreenWindow;
            prefs.Value.VSyncCount = 5;
            prefs.Save();
            Assert.Equal(2, QualitySettings.GetQualityLevel());
            Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
            Assert.Equal(1, QualitySettings.vSyncCount);
        }

        [Fact]
        public void PreferencesWindowDrawsATabPerCategory_SavesEachEdit_AndResets()
        {
            var prefs = StartPreferences();
            // An event system must exist for the window's buttons to receive clicks.
            new GameObject("EventSystem", typeof(EventSystem));
            var window = PreferencesWindowBuilder.Build(new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform);
            Engine.Run(1);
            window.Open();
            Engine.Run(1);
            Assert.Equal(new[] { "DisplayTab", "EffectsTab", "AssistantTab", "WorldTab", "AdvancedTab" }, window.TabButtons.Select(b => b.name));
            Assert.True(window.TabButtons[0].IsSelected());

            // Clicking a tab shows only its panel and moves the selection to its button.
            Assert.StartsWith("clicked", ConsoleInput.Execute("click WorldTab"));
            Assert.Equal(new[] { false, false, false, true, false }, window.TabPanels.Select(p => p.activeSelf));
            Assert.True(window.TabButtons[3].IsSelected() && !window.TabButtons[0].IsSelected());
            Assert.Equal(new[] { "Visibility", "Blocks", "Scene", "Navigation" },
                window.TabPanels[3].GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.name == "Section(Clone)").Select(t => t.text));
            Assert.False(ConsoleInput.Find("world.gridMapVariant/Control").GetComponent<Selectable>().interactable); // coming soon

            // Each edit is saved at once: the toggle flips TraceBlocksVisible from its default
            // true, and the file on disk already holds false.
            ConsoleInput.Execute("click world.traceBlocksVisible/Control");
            Assert.False(prefs.Value.TraceBlocksVisible);
            Assert.False(new EncryptedFileWriter(DataFolder).Load<PreferencesConfiguration>("preferences.json").TraceBlocksVisible);

            // Resetting the World tab restores true, and clicking the tab again rebuilds its
            // controls, so the toggle shows the restored value.
            window.GetComponentInChildren<PreferencesScreenControl>().ResetToDefaults(PreferenceCategory.World);
            Engine.Run(1);
            ConsoleInput.Execute("click WorldTab");
            Assert.True(prefs.Value.TraceBlocksVisible);
            Assert.True(ConsoleInput.Find("world.traceBlocksVisible/Control").GetComponent<Toggle>().isOn);

            // Closing the window clears its tab buttons and removes its objects from the scene.
            window.Close();
            Engine.Run(1);
            Assert.Empty(window.TabButtons);
            Assert.Null(ConsoleInput.Find("WorldTab"));
        }
    }
}
