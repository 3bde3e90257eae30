using System;
using System.Collections.Generic;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// A section of group-box rows on one tab, in the order of their settings.
    /// </summary>
    public sealed class PreferenceSectionLayout
    {
        public PreferenceSectionLayout(string title, IReadOnlyList<PreferenceDescriptor> preferences)
        {
            Title = title;
            Preferences = preferences;
        }

        public string Title { get; }

        public IReadOnlyList<PreferenceDescriptor> Preferences { get; }
    }

    /// <summary>
    /// One tab: its category and its sections in order, with the settings already sorted into each.
    /// </summary>
    public sealed class PreferenceTabLayout
    {
        public PreferenceTabLayout(PreferenceCategory category, IReadOnlyList<PreferenceSectionLayout> sections)
        {
            Category = category;
            Sections = sections;
        }

        public PreferenceCategory Category { get; }

        /// <summary>
        /// The tab's name, taken from its category.
        /// </summary>
        public string Title => Category.ToString();

        public IReadOnlyList<PreferenceSectionLayout> Sections { get; }
    }

    /// <summary>
    /// The declarations, grouped for the window: tabs in category order, each with its group boxes in
    /// the order of their settings.
    ///
    /// Every declaration carries its category and its section within that category, so the tabs and
    /// their group boxes follow from the declarations present, and a new category or a new section
    /// shows up without a change to this class.
    ///
    /// It stays a plain reading of the registry. Nothing here draws.
    /// </summary>
    public class PreferencesLayout
    {
        /// <summary>
        /// The tabs the window builds, for the registry it was told about.
        ///
        /// A tab follows from its category having a setting, not from this class knowing the name.
        /// A section is presented only if it holds a setting.
        /// </summary>
        public IReadOnlyList<PreferenceTabLayout> Build(PreferenceRegistry registry)
        {
            // A null registry gives an empty list of tabs rather than a failure.
            var tabs = new List<PreferenceTabLayout>();
            if (registry == null)
            {
                return tabs;
            }

            // The declarations are walked once per category.
            IReadOnlyList<PreferenceDescriptor> visible = registry.All;
            // Tabs follow the order of the enum values, and a category with no settings gets no
            // tab.
            foreach (PreferenceCategory category in Enum.GetValues(typeof(PreferenceCategory)))
            {
                var sections = BuildSections(visible, category);
                if (sections.Count > 0)
                {
                    tabs.Add(new PreferenceTabLayout(category, sections));
                }
            }

            return tabs;
        }

        private static List<PreferenceSectionLayout> BuildSections(
            IReadOnlyList<PreferenceDescriptor> visible,
            PreferenceCategory category)
        {
            // Only this category's declarations are kept, and they are then sorted by Order.
            var inCategory = new List<PreferenceDescriptor>();
            for (int i = 0; i < visible.Count; i++)
            {
                if (visible[i].Category == category)
                {
                    inCategory.Add(visible[i]);
                }
            }

            // List.Sort is not stable, so two settings with the same Order may come out in either
            // order.
            inCategory.Sort((a, b) => a.Order.CompareTo(b.Order));

            // Sections in the order of their first setting, so a category's sections follow its
            // settings instead of the order in which they were declared.
            var sections = new List<PreferenceSectionLayout>();
            var names = new List<string>();
            var buckets = new Dictionary<string, List<PreferenceDescriptor>>();
            for (int i = 0; i < inCategory.Count; i++)
            {
                // A null Section is treated as the empty name, so all such settings share one
                // untitled section.
                string section = inCategory[i].Section ?? string.Empty;
                if (!buckets.TryGetValue(section, out var bucket))
                {
                    bucket = new List<PreferenceDescriptor>();
                    buckets[section] = bucket;
                    // names remembers the order in which each section first turns up in the sorted
                    // list, and the dictionary on its own would not keep that order.
                    names.Add(section);
                }

                bucket.Add(inCategory[i]);
            }

            for (int i = 0; i < names.Count; i++)
            {
                sections.Add(new PreferenceSectionLayout(names[i], buckets[names[i]]));
            }

            return sections;
        }
    }
}
