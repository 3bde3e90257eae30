/*
 * Fills a PreferenceRegistry with one PreferenceDescriptor per configurable setting, which
 * PreferencesLayout then groups into tabs and sections. DeclareInto runs four grouping methods in
 * turn, each chaining Add calls, and most declarations name their PreferencesConfiguration field
 * through nameof, so a field removed or renamed without its declaration breaks the build instead
 * of leaving a stale string. As the file stands, every PreferencesConfiguration field is either
 * bound by a declaration here or listed in NotUserFacing; a field added there belongs in one or
 * the other to keep that so. Two factories, Visibility and Threshold, stamp out the repeated
 * toggle and slider shapes. The option providers and the quality reset are handed over as
 * delegates, not called here, so they read Unity's QualitySettings only when something invokes
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// What the preferences are for, and how each one is shown.
    ///
    /// This is the client's reading of the model: which category, which control, which range. It
    /// is declarative, so the agent, the manual and the window cannot disagree about what a setting
    /// does.
    /// </summary>
    public class PreferencesConfigurationDescriptors
    {
        /// <summary>
        /// The fields nobody configures.
        /// </summary>
        public static IReadOnlyCollection<string> NotUserFacing { get; } = new HashSet<string>
        {
            // Test wiring behind the simulated data toggle.
            "SimulateData",
            "SimulatedFacilityCount",
            "SimulationTraceDelayMilliseconds",

            // Not yet a feature: the chat window docks with the hand it is held in, whatever is
            // stored here.
            "ChatWindowPlacement",

            "AuthenticationScheme",
        };

        /// <summary>
        /// Every declaration, registered into <paramref name="registry"/>, or into a new registry
        /// when none is given.
        /// </summary>
        public PreferenceRegistry DeclareInto(PreferenceRegistry registry)
        {
            // With null, a fresh registry is made and returned, so a caller can pass nothing and
            // keep the result.
            if (registry == null)
            {
                registry = new PreferenceRegistry();
            }

            // These calls only decide the order in which Add sees the declarations.
            // PreferencesLayout sorts each category by Order and builds tabs in PreferenceCategory
            // order, so the window shows Display, Effects, Assistant, World, Advanced whatever
            // sequence these run in. Graphics, Audio and Comfort get no tab from these
            // declarations because none of them falls in those categories.
            DeclareWorld(registry);
            DeclareAssistant(registry);
            DeclareDisplayAndEffects(registry);
            DeclareAdvanced(registry);

            // The same instance comes back, whether it was passed in or made above, so the return
            // value can be ignored when a registry was supplied.
            return registry;
        }

        /// <summary>
        /// Orders step by hundreds per section: Visibility 10 to 50, Blocks 110 to 130, Scene 210
        /// to 220, Navigation 310. After the per-category sort, each section's settings stay
        /// together and the sections come out in that sequence. A new setting joins its section by
        /// taking a number inside that section's hundred; a number in another hundred would place
        /// it between other sections' settings.
        /// </summary>
        private static void DeclareWorld(PreferenceRegistry registry)
        {
            // Each Add's result takes the next Add, so the whole World block is one expression.
            // The five Visibility calls share one toggle shape and differ only in key, field, text
            // and order.
            registry.Add(Visibility("world.traceBlocksVisible", nameof(PreferencesConfiguration.TraceBlocksVisible), "Trace blocks", "Show blocks for traces on the grid.", 10))
                    .Add(Visibility("world.logBlocksVisible", nameof(PreferencesConfiguration.LogBlocksVisible), "Log blocks", "Show blocks for logs on the grid.", 20))
                    .Add(Visibility("world.facilitiesVisible", nameof(PreferencesConfiguration.FacilitiesVisible), "Facilities", "Show process facilities.", 30))
                    .Add(Visibility("world.publishersVisible", nameof(PreferencesConfiguration.PublishersVisible), "Publishers", "Show publisher blocks.", 40))
                    .Add(Visibility("world.consumersVisible", nameof(PreferencesConfiguration.ConsumersVisible), "Consumers", "Show consumer blocks.", 50))
                    .Add(new PreferenceDescriptor
                    {
                        Key = "world.stickyErrorBlocks",
                        MemberName = nameof(PreferencesConfiguration.StickyErrorBlocks),
                        Label = "Keep errored blocks",
                        Description = "Errored blocks stay on the grid instead of ageing out.",
                        Category = PreferenceCategory.World,
                        Section = "Blocks",
                        Order = 110,
                        AgentWritable = true,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "world.stickyLostBlocks",
                        MemberName = nameof(PreferencesConfiguration.StickyLostBlocks),
                        Label = "Keep lost blocks",
                        Description = "Lost blocks stay on the grid instead of ageing out.",
                        Category = PreferenceCategory.World,
                        Section = "Blocks",
                        Order = 120,
                        AgentWritable = true,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "world.phantomDetection",
                        MemberName = nameof(PreferencesConfiguration.PhantomDetectionEnabled),
                        Label = "Detect phantom nodes",
                        Description = "Show services that are called but never seen. Assumes the "
                            + "pipeline is instrumented completely; on a sampled pipeline this "
                            + "produces false phantoms.",
                        Category = PreferenceCategory.World,
                        Section = "Blocks",
                        Order = 130,
                        AgentWritable = true,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "world.gridMapVariant",
                        MemberName = nameof(PreferencesConfiguration.GridMapVariantIndex),
                        Label = "Grid map",
                        Description = "Which grid map variant to load.",
                        Category = PreferenceCategory.World,
                        Section = "Scene",
                        Order = 210,

                        // Saved today, but nothing switches on it yet.
                        ControlKind = PreferenceControlKind.Dropdown,
                        ValueType = typeof(int),
                        ComingSoon = true,
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "world.avatarVariant",
                        MemberName = nameof(PreferencesConfiguration.ArmatureVariantIndex),
                        Label = "Avatar",
                        Description = "Which avatar to wear.",
                        Category = PreferenceCategory.World,
                        Section = "Scene",
                        Order = 220,

                        // Saved today, but nothing switches on it yet.
                        ControlKind = PreferenceControlKind.Dropdown,
                        ValueType = typeof(int),
                        ComingSoon = true,
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "world.reloadSceneOnGridSelect",
                        MemberName = nameof(PreferencesConfiguration.ReloadSceneOnGridSelect),
                        Label = "Reload on grid change",
                        Description = "Reload the scene when a different grid is selected.",
                        Category = PreferenceCategory.World,
                        Section = "Navigation",
                        Order = 310,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    });
        }

        /// <summary>
        /// Order 5 on the voice setting puts the Chat section ahead of Prompts, whose settings
        /// start at 10.
        /// </summary>
        private static void DeclareAssistant(PreferenceRegistry registry)
        {
            // This is the only declaration in the file with no MemberName, and its ValueType is
            // string, unlike every field-bound setting declared here. It also has no
            // OptionsProvider, so neither its value nor its choices come from this class.
            registry.Add(new PreferenceDescriptor
                    {
                        Key = "assistant.voice",
                        Label = "Tessa's voice",
                        Description = "Which voice the assistant speaks with. Saved to your account.",
                        Category = PreferenceCategory.Assistant,
                        Section = "Chat",
                        Order = 5,

                        // Saved to the account rather than on this client, so it names no member.
                        ControlKind = PreferenceControlKind.Dropdown,
                        ValueType = typeof(string),
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "assistant.checkForUpdates",
                        MemberName = nameof(PreferencesConfiguration.CheckForUpdates),
                        Label = "Tell me about new versions",
                        Description = "Check for a newer release on start-up.",
                        Category = PreferenceCategory.Assistant,
                        Section = "Prompts",
                        Order = 10,
                        AgentWritable = true,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "assistant.checkForQualityDegradation",
                        MemberName = nameof(PreferencesConfiguration.CheckForQualityDegradation),
                        Label = "Tell me when the frame rate drops",
                        Description = "Offer to lower rendering quality when the frame rate stays low.",
                        Category = PreferenceCategory.Assistant,
                        Section = "Prompts",
                        Order = 20,
                        AgentWritable = true,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    });
        }

        /// <summary>
        /// The four Rendering fields default to -1, or 0 for resolution, in
        /// PreferencesConfiguration, and none of the option lists below holds -1. ResetValue gives
        /// three of them a concrete pick: the last quality level, FullScreenWindow cast to int, so
        /// the boxed value is an int matching ValueType rather than a boxed enum, and a vSync count
        /// of 1. Render resolution has no ResetValue; its field default 0 is already the Match
        /// quality level option. display.chatScale and effects.skybox both use Order 10 without
        /// clashing, because sorting happens within each category.
        /// </summary>
        private static void DeclareDisplayAndEffects(PreferenceRegistry registry)
        {
            // Minimum and Maximum take double literals here even for the float ChatScale. Read as
            // a .NET custom numeric format, "0%" multiplies by 100 and rounds to a whole number,
            // so the default 1.35 shows as 135% and the bounds as 75% and 300%. The sky movement
            // bounds of 0 to 1000 repeat the [Range] on SkyDistortionSpeed; nothing links the two,
            // so a change to one needs the other.
            registry.Add(new PreferenceDescriptor
                    {
                        Key = "display.chatScale",
                        MemberName = nameof(PreferencesConfiguration.ChatScale),
                        Label = "Chat size",
                        Description = "How large the chat window is drawn.",
                        Category = PreferenceCategory.Display,
                        Section = "Interface",
                        Order = 10,
                        AgentWritable = true,
                        ControlKind = PreferenceControlKind.Slider,
                        ValueType = typeof(float),
                        Minimum = 0.75,
                        Maximum = 3.0,
                        ValueFormat = "0%",
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "effects.skybox",
                        MemberName = nameof(PreferencesConfiguration.SkyBox),
                        Label = "Skybox",
                        Description = "Which sky is drawn overhead.",
                        Category = PreferenceCategory.Effects,
                        Section = "Scene",
                        Order = 10,
                        AgentWritable = true,
                        ControlKind = PreferenceControlKind.Dropdown,
                        ValueType = typeof(int),
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "effects.skyDistortionSpeed",
                        MemberName = nameof(PreferencesConfiguration.SkyDistortionSpeed),
                        Label = "Sky movement",
                        Description = "How fast the clouds drift overhead. Zero holds the sky still.",
                        Category = PreferenceCategory.Effects,
                        Section = "Scene",
                        Order = 20,
                        AgentWritable = true,
                        ControlKind = PreferenceControlKind.Slider,
                        ValueType = typeof(int),
                        Minimum = 0,
                        Maximum = 1000,
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "display.qualityLevel",
                        MemberName = nameof(PreferencesConfiguration.QualityLevel),
                        Label = "Rendering quality",
                        Description = "How much the renderer is asked to do. Lower it if the frame "
                            + "rate drops.",
                        Category = PreferenceCategory.Display,
                        Section = "Rendering",
                        Order = 20,
                        ControlKind = PreferenceControlKind.Dropdown,
                        ValueType = typeof(int),

                        // The names are the project's own, matched by index rather than guessed,
                        // because the index is what gets applied.
                        OptionsProvider = QualityLevels,
                        AppliesExpensively = true,
                        ResetValue = RecommendedQualityLevel,
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "display.fullScreenMode",
                        MemberName = nameof(PreferencesConfiguration.FullScreenMode),
                        Label = "Window mode",
                        Description = "Whether the app runs full screen, borderless or in a window.",
                        Category = PreferenceCategory.Display,
                        Section = "Rendering",
                        Order = 30,
                        ControlKind = PreferenceControlKind.Dropdown,
                        ValueType = typeof(int),
                        OptionsProvider = FullScreenModes,
                        AppliesExpensively = true,
                        ResetValue = () => (object)(int)FullScreenMode.FullScreenWindow,
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "display.vSyncCount",
                        MemberName = nameof(PreferencesConfiguration.VSyncCount),
                        Label = "Vertical sync",
                        Description = "Waits for the display before drawing. Off removes the frame-rate "
                            + "ceiling the refresh rate imposes, at the cost of tearing.",
                        Category = PreferenceCategory.Display,
                        Section = "Rendering",
                        Order = 40,
                        ControlKind = PreferenceControlKind.Dropdown,
                        ValueType = typeof(int),
                        OptionsProvider = VSyncCounts,
                        AppliesExpensively = true,
                        ResetValue = () => (object)1,
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "display.renderResolution",
                        MemberName = nameof(PreferencesConfiguration.RenderResolution),
                        Label = "Render resolution",
                        Description = "Edge length the screen cameras draw at. Matching the quality "
                            + "level is the cheapest option; a fixed size keeps them sharp however "
                            + "low quality goes.",
                        Category = PreferenceCategory.Display,
                        Section = "Rendering",
                        Order = 50,
                        ControlKind = PreferenceControlKind.Dropdown,
                        ValueType = typeof(int),
                        OptionsProvider = RenderResolutions,
                        AppliesExpensively = true,
                    });
        }

        /// <summary>
        /// Threshold-made sliders fill Thresholds at 10 to 60, then come Budget 110, Privacy 210,
        /// Auth 320, Diagnostics 400 and Demo 500, which is the section order the tab shows.
        /// Threshold sets no AgentWritable, so those six keep PreferenceDescriptor's own default,
        /// while the rest of this tab sets it false outright.
        /// </summary>
        private static void DeclareAdvanced(PreferenceRegistry registry)
        {
            // Each minimum and maximum copies the [Range] on its PreferencesConfiguration field,
            // and the 10 to 1000 for MaxConsumablesPerIteration below does the same; nothing ties
            // them together, so change both. The ranges also keep two relations. Linger tops out
            // at 300 and lost starts at 300, so no pair of slider values puts linger above lost.
            // Idle removal starts at 360, past the 300-second Idle point its description names.
            registry.Add(Threshold("advanced.minimumStackDuration", nameof(PreferencesConfiguration.MinimumStackDurationSeconds), "Minimum block lifetime", "Seconds a block stays on the grid at minimum.", 10, 0, 300))
                    .Add(Threshold("advanced.stackPossiblyLostThreshold", nameof(PreferencesConfiguration.StackPossiblyLostThresholdSeconds), "Possibly-lost after", "Seconds before a stack is warned as possibly lost.", 20, 30, 300))
                    .Add(Threshold("advanced.stackLostThreshold", nameof(PreferencesConfiguration.StackLostThresholdSeconds), "Lost after", "Seconds before a stack is treated as lost.", 30, 300, 1200))
                    .Add(Threshold("advanced.phantomNodeThreshold", nameof(PreferencesConfiguration.PhantomNodeThresholdSeconds), "Phantom after", "Seconds of silence before an expected service reads as absent.", 40, 30, 600))
                    .Add(Threshold("advanced.edgeLinger", nameof(PreferencesConfiguration.EdgeLingerSeconds), "Keep connections for", "Seconds a connection stays on the graph after its last call.", 50, 60, 300))
                    .Add(Threshold("advanced.idleServiceRemoval", nameof(PreferencesConfiguration.IdleServiceRemovalSeconds), "Remove after no calls for", "A service leaves the grid when it has had no calls for this long. It shows as Idle after 5 minutes without calls.", 60, 360, 900))
                    .Add(new PreferenceDescriptor
                    {
                        Key = "advanced.maxConsumablesPerIteration",
                        MemberName = nameof(PreferencesConfiguration.MaxConsumablesPerIteration),
                        Label = "Blocks per frame",
                        Description = "How many blocks may be created or updated in a single frame.",
                        Category = PreferenceCategory.Advanced,
                        Section = "Budget",
                        Order = 110,
                        AgentWritable = false,
                        ControlKind = PreferenceControlKind.Slider,
                        ValueType = typeof(int),
                        Minimum = 10,
                        Maximum = 1000,
                        AppliesExpensively = true,
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "advanced.demoMode",
                        MemberName = nameof(PreferencesConfiguration.DemoMode),
                        Label = "Demo mode",
                        Description = "Redact hosts, URLs and database names from everything shown.",
                        Category = PreferenceCategory.Advanced,
                        Section = "Privacy",
                        Order = 210,
                        AgentWritable = false,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "advanced.useEmbeddedBrowserForSignIn",
                        MemberName = nameof(PreferencesConfiguration.UseEmbeddedBrowserForSignIn),
                        Label = "Sign in inside the app",
                        Description = "Use the in-app browser for sign-in instead of the OS browser.",
                        Category = PreferenceCategory.Advanced,
                        Section = "Auth",
                        Order = 320,
                        AgentWritable = false,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "advanced.arrivalDiagnostics",
                        MemberName = nameof(PreferencesConfiguration.ArrivalDiagnostics),
                        Label = "Record teleport and fall diagnostics",
                        Description = "If you fall through the ground after a teleport, turn this "
                            + "on, do it again, and send the log. Records how each arrival lands "
                            + "and why a fall happened. Off by default: it checks the ground "
                            + "every frame.",
                        Category = PreferenceCategory.Advanced,
                        Section = "Diagnostics",
                        Order = 400,
                        AgentWritable = false,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    })
                    .Add(new PreferenceDescriptor
                    {
                        Key = "advanced.demoScreens",
                        MemberName = nameof(PreferencesConfiguration.DemoScreens),
                        Label = "Show demo screens on platforms",
                        Description = "Shows the demo screens on platforms, filled from demo-screen-1.csv "
                            + "to demo-screen-3.csv in the Demo folder of the app's data directory. "
                            + "The data is made up. Turn it off and on again to reload the files.",
                        Category = PreferenceCategory.Advanced,
                        Section = "Demo",
                        Order = 500,
                        AgentWritable = false,
                        ControlKind = PreferenceControlKind.Toggle,
                        ValueType = typeof(bool),
                    });
        }

        /// <summary>
        /// Gives each Unity quality level its position as the option value, so the names Low,
        /// Medium, High become (0, Low), (1, Medium), (2, High). Because it is passed as a
        /// delegate, it reads QualitySettings.names each time it is called rather than once at
        /// declaration.
        /// </summary>
        private static IReadOnlyList<PreferenceOption> QualityLevels()
        {
            // QualitySettings.names lists the project's levels in index order. When it is empty,
            // the loop never runs and the list comes back empty.
            string[] names = QualitySettings.names;
            // Sized up front to the exact count, since every name becomes exactly one option.
            var options = new List<PreferenceOption>(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                // The value is the loop index, not anything parsed from the name, so two levels
                // with the same name still get distinct values.
                options.Add(new PreferenceOption(i, names[i]));
            }

            // A new list on each call, so a result a caller already holds does not change under
            // it.
            return options;
        }

        /// <summary>
        /// Offers three of Unity's FullScreenMode values, each cast to int so the option value fits
        /// the int ValueType declared for the setting.
        /// </summary>
        private static IReadOnlyList<PreferenceOption> FullScreenModes()
        {
            var options = new List<PreferenceOption>();
            options.Add(new PreferenceOption((int)FullScreenMode.ExclusiveFullScreen, "Full screen"));
            // The middle entry, FullScreenWindow, is also the reset value declared for window
            // mode.
            options.Add(new PreferenceOption((int)FullScreenMode.FullScreenWindow, "Borderless"));
            options.Add(new PreferenceOption((int)FullScreenMode.Windowed, "Windowed"));
            return options;
        }

        /// <summary>
        /// Zero follows the quality level rather than a pixel count.
        /// </summary>
        private static IReadOnlyList<PreferenceOption> RenderResolutions()
        {
            // The option values are the edge lengths themselves, so each label is just its value
            // printed, apart from 0.
            var options = new List<PreferenceOption>();
            // Listed first, and matches the RenderResolution field's default of 0.
            options.Add(new PreferenceOption(0, "Match quality level"));
            options.Add(new PreferenceOption(512, "512"));
            options.Add(new PreferenceOption(1024, "1024"));
            options.Add(new PreferenceOption(2048, "2048"));
            options.Add(new PreferenceOption(4096, "4096"));
            return options;
        }

        /// <summary>
        /// The level the project recommends, by the same index the setting is applied by: the last
        /// name in QualitySettings.
        /// </summary>
        private static object RecommendedQualityLevel()
        {
            // last holds the count of names, not an index: with three names it is 3 and the method
            // returns 2, the final index.
            int last = QualitySettings.names.Length;
            // With no quality levels the count is 0, and 0 is returned rather than -1, so this
            // reset never produces the field's none value.
            return last > 0 ? last - 1 : 0;
        }

        /// <summary>
        /// The values follow Unity's QualitySettings.vSyncCount scale: 0 does not wait, 1 waits for
        /// each vertical blank and 2 for every second one. 1 is also the reset value declared for
        /// this setting.
        /// </summary>
        private static IReadOnlyList<PreferenceOption> VSyncCounts()
        {
            var options = new List<PreferenceOption>();
            options.Add(new PreferenceOption(0, "Off"));
            options.Add(new PreferenceOption(1, "Every frame"));
            options.Add(new PreferenceOption(2, "Every second frame"));
            return options;
        }

        /// <summary>
        /// The shape shared by the five World visibility toggles: a bool toggle in the Visibility
        /// section. Callers supply only the identifying text and the order.
        /// </summary>
        private static PreferenceDescriptor Visibility(
            string key,
            string member,
            string label,
            string description,
            int order)
        {
            // AgentWritable is true for all five visibility toggles, unlike the Advanced toggles,
            // which set it false.
            return new PreferenceDescriptor
            {
                Key = key,
                MemberName = member,
                Label = label,
                Description = description,
                Category = PreferenceCategory.World,
                Section = "Visibility",
                Order = order,
                AgentWritable = true,
                ControlKind = PreferenceControlKind.Toggle,
                ValueType = typeof(bool),
            };
        }

        /// <summary>
        /// The shape shared by the six Advanced threshold sliders: an int slider with bounds given
        /// by the caller. The bounds are doubles, so the int literals callers pass widen
        /// implicitly. Neither AgentWritable nor AppliesExpensively is set.
        /// </summary>
        private static PreferenceDescriptor Threshold(
            string key,
            string member,
            string label,
            string description,
            int order,
            double minimum,
            double maximum)
        {
            // Section is always Thresholds, so all six sliders land in one group box, ordered by
            // the 10 to 60 values their callers pass.
            return new PreferenceDescriptor
            {
                Key = key,
                MemberName = member,
                Label = label,
                Description = description,
                Category = PreferenceCategory.Advanced,
                Section = "Thresholds",
                Order = order,
                ControlKind = PreferenceControlKind.Slider,
                ValueType = typeof(int),
                Minimum = minimum,
                Maximum = maximum,
            };
        }
    }
}
