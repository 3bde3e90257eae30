/*
 * Builds the preferences window under a parent and returns it. Build lays out the panel, tab
 * strip, page area, preferences screen and its Reset and Close buttons. Then, inside an assets
 * scope, it makes the unparented templates that the window and screen copy from: a tab button, a
 * scrollable page, a section header and one row per control kind. Row gives each row a label, a
 * description, a coming-soon badge and the control its kind needs.
 */
using System;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.UI.Preferences.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Program.Scenes.Shared
{
    /// <summary>
    /// The preferences window: a tabbed dialog whose tabs and rows <see cref="PreferencesScreenControl"/> builds from
    /// the preference catalogue each time it opens, with a row prefab per control kind. The scene opens it (a menu
    /// button wired to <see cref="ModalDialogControl.Open"/>).
    /// </summary>
    public static class PreferencesWindowBuilder
    {
        /// <summary>
        /// The manager lookup includes inactive objects, so one already in the scene, even a
        /// disabled one, is reused. A new manager is kept across scene loads.
        /// </summary>
        public static TabbedModalDialogControl Build(Transform parent)
        {
            using var wiring = Engine.Deferred();
            // The window draws the stored preferences, so they load with the scene rather than on first opening.
            if (Object.FindFirstObjectByType<PreferencesManagerControl>(FindObjectsInactive.Include) == null)
                Object.DontDestroyOnLoad(new GameObject("Preferences", typeof(PreferencesManagerControl)));

            var window = DialogParts.Child(parent, "PreferencesWindow", typeof(TabbedModalDialogControl)).GetComponent<TabbedModalDialogControl>();
            var panel = DialogParts.Panel(window.transform, out var title);
            window.DefaultTitle = "Preferences";
            window.Title = title;
            window.DialogPanel = panel;
            window.TabStrip = (RectTransform)DialogParts.Child(panel.transform, "Tabs", typeof(HorizontalLayoutGroup)).transform;
            window.PanelParent = (RectTransform)DialogParts.Child(panel.transform, "Pages").transform;

            // Made before the buttons, because the Reset button calls this screen's
            // ResetToDefaults.
            var screen = DialogParts.Child(panel.transform, "Screen", typeof(PreferencesScreenControl)).GetComponent<PreferencesScreenControl>();
            DialogParts.Button(panel.transform, "Reset", "Reset to defaults", screen.ResetToDefaults);
            DialogParts.Button(panel.transform, "Close", "Close", window.Close);

            // Everything made in this scope has a null parent and goes only into the prefab fields
            // of the window and screen.
            using (Engine.Assets())
            {
                window.TabButtonPrefab = DialogParts.Button(null, "Tab", "");
                var page = DialogParts.Child(null, "Page");
                DialogParts.Scroll(page.transform, out _);
                window.TabPanelPrefab = (RectTransform)page.transform;
                screen.SectionHeaderPrefab = DialogParts.Label(null, "Section");
                // Every value of the enum gets a row, so a new kind is picked up here. It only
                // gets a working control if Row's switch has a case for it; otherwise its Control
                // child stays empty.
                foreach (PreferenceControlKind kind in Enum.GetValues(typeof(PreferenceControlKind)))
                    screen.ControlPrefabs.Rows.Add(Row(kind));
            }

            return window;
        }

        private static PreferenceControlBinding Row(PreferenceControlKind kind)
        {
            var row = DialogParts.Child(null, kind + "Row", typeof(HorizontalLayoutGroup), typeof(PreferenceControlBinding)).GetComponent<PreferenceControlBinding>();
            row.Kind = kind;
            row.Label = DialogParts.Label(row.transform, "Label");
            row.Description = DialogParts.Label(row.transform, "Description");
            row.ComingSoonBadge = DialogParts.Label(row.transform, "ComingSoon", "Coming soon").gameObject;
            var control = DialogParts.Child(row.transform, "Control");
            switch (kind)
            {
                case PreferenceControlKind.Toggle:
                    row.Toggle = control.AddComponent<Toggle>();
                    break;
                // Slider and Stepper share one layout: a Slider with a Value label beside it.
                case PreferenceControlKind.Slider:
                case PreferenceControlKind.Stepper:
                    row.Slider = control.AddComponent<Slider>();
                    row.ValueLabel = DialogParts.Label(row.transform, "Value");
                    break;
                case PreferenceControlKind.Dropdown:
                    row.Dropdown = control.AddComponent<TMP_Dropdown>();
                    // The caption and text labels are children of the Control object, wired into
                    // the TMP fields that show the chosen option and the typed text.
                    row.Dropdown.captionText = DialogParts.Label(control.transform, "Caption");
                    break;
                case PreferenceControlKind.Text:
                    row.InputField = control.AddComponent<TMP_InputField>();
                    row.InputField.textComponent = DialogParts.Label(control.transform, "Text");
                    break;
            }

            return row;
        }
    }
}
