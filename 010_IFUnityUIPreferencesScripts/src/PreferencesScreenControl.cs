/*
 * Builds the preferences dialog's tabs from a registry of declared preferences, one row per
 * preference, and puts values back to their defaults on request. On enable it finds the
 * preferences manager and the enclosing tabbed dialog, creates a fresh registry, binds external
 * sources into it, then rebuilds; on disable it clears the generated tabs. Rebuild lays the
 * registry out into tabs and sections and instantiates one prefab per preference, binding each
 * with the shared accessor and Save as its callback. Reset works through the same registry and
 * accessor, then saves once and rebuilds so the rows show the new values.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.Engine.Scripts;

namespace IF.Unity.UI.Preferences.Scripts
{
    public class PreferencesScreenControl : StrictMonoBehaviour
    {
        [Header("Prefabs (authored once)")]
        public PreferenceControlPrefabs ControlPrefabs = new PreferenceControlPrefabs();

        [Tooltip("Optional heading above each group of settings within a tab. Tabs with only one group get no heading, because the tab button already named it.")]
        public TMP_Text SectionHeaderPrefab;

        [Header("Layout")]
        [Tooltip("Vertical gap between rows.")]
        public float RowSpacing = 8f;

        [Tooltip("Panel padding, in order: X = left, Y = right, Z = top, W = bottom.")]
        public Vector4 PanelPadding = new Vector4(12, 12, 12, 12);

        private readonly PreferencesLayout _layout = new PreferencesLayout();
        private readonly PreferenceReset _reset = new PreferenceReset();
        private readonly PreferenceValueAccessor _accessor = new PreferenceValueAccessor();
        private readonly PreferenceSourceBinder _sourceBinder = new PreferenceSourceBinder();

        private PreferencesManagerControl _preferences;
        private PreferenceRegistry _registry;
        private TabbedModalDialogControl _tabs;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Passing true includes inactive children, but only scroll areas already beneath this
            // object at enable time are styled; areas created later by AddTab are not visited
            // here.
            foreach (var area in GetComponentsInChildren<ScrollRect>(true)) DcScrollbarStyle.Apply(area);
            _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);
            // Searches this object and then its parents; a null result is reported by Rebuild
            // rather than here.
            _tabs = GetComponentInParent<TabbedModalDialogControl>();
            // A new registry is declared on every enable, so the declarations are read again each
            // time the screen opens.
            _registry = new PreferencesConfigurationDescriptors().DeclareInto(new PreferenceRegistry());
            // Runs before Rebuild, so the registry has its sources bound by the time it is laid
            // out.
            AttachExternalSources();
            Rebuild();
        }

        private void AttachExternalSources() => _sourceBinder.Bind(_registry, true);

        protected override void OnDisable()
        {
            base.OnDisable();
            Clear();
        }

        /// <summary>
        /// Clears whatever tabs this last made and fills them again from the registry.
        /// </summary>
        public void Rebuild()
        {
            // Clearing first makes a rebuild replace the tabs from the last build instead of
            // adding to them.
            Clear();

            var configuration = _preferences != null ? _preferences.Value : null;
            if (configuration == null)
            {
                // Not an error: Preferences can be opened before the file has been
                // read, and the dialog rebuilds when it is actually shown.
                Debug.Log("[PreferencesScreenControl] Preferences are not loaded yet; the screen will build when it is next opened.");
                return;
            }

            // Say once, up front, which controls cannot be drawn. Otherwise the only
            // symptom is a tab missing a row, which is hard to trace to its cause.
            var unassigned = ControlPrefabs.Missing();
            if (unassigned.Count > 0)
            {
                Debug.LogWarning("[PreferencesScreenControl] No prefab assigned for "
                    + string.Join(", ", unassigned) + "; preferences of those kinds will not be drawn.");
            }
            var claimed = ControlPrefabs.Ambiguous();
            if (claimed.Count > 0)
            {
                Debug.LogWarning("[PreferencesScreenControl] More than one prefab claims "
                    + string.Join(", ", claimed) + "; list order is deciding which one draws.");
            }

            var tabs = _layout.Build(_registry);
            if (_tabs == null)
            {
                Debug.LogWarning("[PreferencesScreenControl] Found no TabbedModalDialogControl on this object or above it, so there is nothing to create tabs in.");
                return;
            }

            for (int i = 0; i < tabs.Count; i++) BuildTab(tabs[i], configuration);
            // Called once, after every tab has been added, and also when the layout produced no
            // tabs.
            _tabs.BindTabs();
        }

        private void BuildTab(PreferenceTabLayout tab, PreferencesConfiguration configuration)
        {
            var content = _tabs != null ? _tabs.AddTab(tab.Title) : null;
            if (content == null) return;

            ConfigurePanelLayout(content);

            // For example, with a header prefab assigned, a tab with two sections gets two headers
            // (if their titles are not blank), and a tab with one section gets none.
            bool showHeaders = SectionHeaderPrefab != null && tab.Sections.Count > 1;
            foreach (var section in tab.Sections)
            {
                if (showHeaders && !string.IsNullOrWhiteSpace(section.Title))
                {
                    var header = Instantiate(SectionHeaderPrefab, content);
                    header.text = section.Title;
                }
                foreach (var descriptor in section.Preferences) BuildControl(descriptor, content, configuration);
            }
        }

        private void ConfigurePanelLayout(Transform content)
        {
            if (content == null) return;

            var vertical = content.GetComponent<VerticalLayoutGroup>();
            // Reuses an existing group, so rebuilding never stacks a second layout group on the
            // same panel.
            if (vertical == null) vertical = content.gameObject.AddComponent<VerticalLayoutGroup>();
            vertical.childControlWidth = true;
            vertical.childForceExpandWidth = true;
            vertical.childControlHeight = true;
            vertical.childForceExpandHeight = false;
            vertical.childAlignment = TextAnchor.UpperLeft;
            vertical.spacing = RowSpacing;
            // RectOffset takes left, right, top, bottom, matching the tooltip's X, Y, Z, W; the
            // cast truncates, so 12.7 becomes 12.
            vertical.padding = new RectOffset((int)PanelPadding.x, (int)PanelPadding.y, (int)PanelPadding.z, (int)PanelPadding.w);

            var scroll = content.GetComponentInParent<ScrollRect>();
            // The fitter is added only when this panel is the ScrollRect's own content, so that
            // its height follows its rows and scrolling can reach all of them.
            if (scroll == null || scroll.content != content) return;

            var fitter = content.GetComponent<ContentSizeFitter>();
            if (fitter == null) fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Width stays with the layout above; only the height is fitted.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        private void BuildControl(PreferenceDescriptor descriptor, Transform parent, PreferencesConfiguration configuration)
        {
            PreferenceControlBinding prefab = ControlPrefabs.For(descriptor.ControlKind);
            if (prefab == null) return;  // Already explained once by Rebuild, not repeated per preference

            var row = Instantiate(prefab, parent);
            // Naming the row by key makes each preference findable in the hierarchy.
            row.name = descriptor.Key;
            // Save is handed to the row as its callback, so a change made in the row can be
            // persisted through the manager.
            row.Bind(descriptor, configuration, _accessor, Save);
        }

        /// <summary>Puts every preference back to its declared default.</summary>
        public void ResetToDefaults() => Reset(null);

        /// <summary>Puts one tab's preferences back to their declared defaults.</summary>
        public void ResetToDefaults(PreferenceCategory category) => Reset(category);

        /// <summary>
        /// A null category means every preference, which is how the parameterless ResetToDefaults
        /// reaches here.
        /// </summary>
        private void Reset(PreferenceCategory? category)
        {
            var configuration = _preferences != null ? _preferences.Value : null;
            if (_registry == null || configuration == null)
            {
                Debug.LogWarning("[PreferencesScreenControl] Nothing to reset; preferences are not loaded.");
                return;
            }

            var result = _reset.Apply(_registry, configuration, _accessor, category);
            // The message uses the category's string form, or "all preferences" when the category
            // is null.
            string scope = category == null ? "all preferences" : "the " + category + " tab";
            // An empty result skips both the save and the rebuild.
            if (result.IsEmpty)
            {
                Debug.Log("[PreferencesScreenControl] Reset " + scope + ": already at defaults.");
                return;
            }

            Debug.Log("[PreferencesScreenControl] Reset " + scope + ": "
                + result.Changed.Count + " changed"
                + (result.Refused.Count > 0 ? ", " + result.Refused.Count + " refused" : "") + ".");
            // Written once, not per preference, so one call is one disk write.
            Save();
            // Rebuilding makes the rows show the reset values; refused preferences are counted in
            // the log but are otherwise handled like the changed ones.
            Rebuild();
        }

        private void Save()
        {
            // Without a manager there is nothing to write to, so changes are silently not saved.
            if (_preferences != null) _preferences.Save();
        }

        private void Clear()
        {
            if (_tabs != null) _tabs.ClearGeneratedTabs();
        }
    }
}
