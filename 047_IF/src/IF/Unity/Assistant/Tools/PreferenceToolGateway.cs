using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IF.Unity.Preferences.Scripts;

namespace IF.Unity.Assistant.Tools
{
    /// <summary>
    /// The boundary the model's preference tools cross.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Both tools read and write through the same <see cref="PreferenceRegistry"/> and the
    /// same <see cref="PreferenceValueAccessor"/>.
    /// </para>
    /// <para>
    /// The model only ever passes a key and a value across this boundary, as text. It never
    /// names a type, a node or a field, and it cannot reach a setting that is not in the
    /// registry at all.
    /// </para>
    /// </remarks>
    public sealed class PreferenceToolGateway
    {
        private readonly PreferenceRegistry _registry;
        private readonly PreferenceValueAccessor _accessor;

        /// <summary>The registry both tools use.</summary>
        public PreferenceRegistry Registry => _registry;

        public PreferenceToolGateway(
            PreferenceRegistry registry = null,
            PreferenceValueAccessor accessor = null)
        {
            // With no registry given, one is built from the standard descriptors. Two gateways
            // created this way hold separate registries.
            _registry = registry ?? new PreferencesConfigurationDescriptors().DeclareInto(new PreferenceRegistry());
            _accessor = accessor ?? new PreferenceValueAccessor();
        }

        /// <summary>
        /// Reports what the model is allowed to know about each setting: its name, what it
        /// is currently set to, the choices where it has them, and whether it may change it.
        /// </summary>
        public IReadOnlyList<View> Read(PreferencesConfiguration configuration)
        {
            var views = new List<View>();
            // An unloaded configuration yields an empty list rather than an error.
            if (configuration == null) return views;

            foreach (var descriptor in _registry.All)
            {
                // Options are gathered once per descriptor and reused for the displayed value, the
                // option labels and the Unavailable reason.
                var options = Options(descriptor);

                views.Add(new View
                {
                    Key        = descriptor.Key,
                    Name       = descriptor.Label,
                    Description = descriptor.Description,
                    Category   = descriptor.Category.ToString(),
                    Kind       = descriptor.ControlKind.ToString(),
                    Value      = Display(descriptor, configuration, options),
                    Options    = options is { Count: > 0 }
                        ? options.Select(o => o.Label).ToArray()
                        : null,
                    Minimum    = descriptor.Minimum,
                    Maximum    = descriptor.Maximum,
                    Writable   = descriptor.AgentWritable && !descriptor.ComingSoon,
                    Unavailable = Unavailable(descriptor, options)
                });
            }

            // Sorting by key with ordinal comparison gives the model the same order whatever order
            // the registry enumerates in.
            return views.OrderBy(v => v.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Writes a setting the model asked for — after checking it is allowed to.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The model may only change a setting marked <see cref="PreferenceDescriptor.AgentWritable"/>
        /// that is not still coming soon.
        /// </para>
        /// <para>
        /// <c>proposed</c> comes in as text. Where the setting has options, it is matched against
        /// the options' labels and the value behind the matching label is written instead.
        /// </para>
        /// </remarks>
        public WriteOutcome Write(PreferencesConfiguration configuration, string key, string proposed)
        {
            if (configuration == null)
            {
                return new WriteOutcome(false, "Preferences are not loaded yet.");
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                return new WriteOutcome(false, "No preference named. " + WritableKeys());
            }

            // Trimming lets " display.chatScale " find the same descriptor as "display.chatScale".
            key = key.Trim();

            if (!_registry.TryGet(key, out var descriptor))
            {
                return new WriteOutcome(false, $"There is no preference called '{key}'. {WritableKeys()}");
            }

            // ComingSoon is checked before AgentWritable, so an unfinished setting always gets the
            // not-finished message even if it is also not writable.
            if (descriptor.ComingSoon)
            {
                return new WriteOutcome(false,
                    $"'{descriptor.Label}' is not finished yet, so it cannot be changed - it is disabled in the settings screen too.");
            }

            if (!descriptor.AgentWritable)
            {
                return new WriteOutcome(false,
                    $"'{descriptor.Label}' is not one I can change. The user can set it in Settings under {descriptor.Category}. {WritableKeys()}");
            }

            // Where the setting has options, the model answers with an option's label; that label
            // is turned into the value behind it.
            var asked = AsOptionValue(descriptor, proposed) ?? proposed;

            // When no option label matched, the raw text goes to the accessor, which parses it and
            // may reject it or clamp it.
            var validation = _accessor.WriteAsAgent(descriptor, configuration, asked);
            if (!validation.Accepted)
            {
                return new WriteOutcome(false, validation.Reason + Choices(descriptor));
            }

            // The reply is built from validation.Value, the value actually stored. When the value
            // is clamped, asking for 5 on a setting with a maximum of 2 reports 2.
            var shown = Label(descriptor, validation.Value);
            return new WriteOutcome(true, validation.Clamped
                ? $"{descriptor.Label} is now {shown}, which is as far as it goes - {validation.Reason}"
                : $"{descriptor.Label} is now {shown}.");
        }

        /// <summary>
        /// The choices a setting can take, in the words the model should be given them in — or nothing
        /// for a setting that has none.
        /// </summary>
        private static string Choices(PreferenceDescriptor descriptor)
        {
            if (descriptor.ControlKind != PreferenceControlKind.Dropdown) return string.Empty;

            var options = Options(descriptor);
            if (options == null || options.Count == 0) return string.Empty;

            var labels = new List<string>();
            foreach (var option in options) labels.Add(option.Label);

            return " The choices are: " + string.Join(", ", labels) + ".";
        }

        private string WritableKeys()
        {
            // The list excludes coming-soon settings, which keeps it in step with what Write
            // actually accepts.
            var keys = _registry.AgentWritable()
                .Where(d => !d.ComingSoon)
                .Select(d => d.Key)
                .ToList();

            return keys.Count == 0
                ? "There are no preferences I can change."
                : "The ones I can change are: " + string.Join(", ", keys) + ".";
        }

        private static IReadOnlyList<PreferenceOption> Options(PreferenceDescriptor descriptor)
        {
            try
            {
                // A throwing GetOptions is turned into null, so one broken setting does not fail
                // the whole listing or the write.
                return descriptor.GetOptions();
            }
            catch (Exception)
            {
                // A setting whose choices cannot be gathered is still listed; it just
                // says why it cannot be changed.
                return null;
            }
        }

        private static string Unavailable(PreferenceDescriptor descriptor, IReadOnlyList<PreferenceOption> options)
        {
            if (descriptor.ComingSoon) return "Not finished yet.";

            if (descriptor.ControlKind == PreferenceControlKind.Dropdown)
            {
                // A Choice setting with no options is flagged, since neither a label nor a value
                // can be checked against it.
                if (options == null || options.Count == 0) return "The choices for this are not available in the current scene.";
            }

            return null;
        }

        private string Display(PreferenceDescriptor descriptor, PreferencesConfiguration configuration, IReadOnlyList<PreferenceOption> options)
        {
            // A bound Source takes precedence over the value stored in the configuration.
            var value = descriptor.Source != null
                ? descriptor.Source.Read()
                : _accessor.Read(descriptor, configuration);

            return value == null ? "(not set)" : Label(descriptor, value, options);
        }

        private static string Label(PreferenceDescriptor descriptor, object value, IReadOnlyList<PreferenceOption> options = null)
        {
            options = options ?? Options(descriptor);

            if (options != null)
            {
                foreach (var option in options)
                {
                    // Object.Equals compares boxed values, so an int 1 does not match a long 1. In
                    // that case the label is not used and the raw value is shown.
                    if (Equals(option.Value, value)) return option.Label;
                }
            }

            // The invariant culture keeps 1.5 printed as "1.5" on any machine locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value behind a label the model is allowed to give, or nothing if that is not what it gave.
        /// The label must match apart from case and surrounding spaces; a label that stands for two
        /// different values matches nothing.
        /// </summary>
        private static object AsOptionValue(PreferenceDescriptor descriptor, string proposed)
        {
            if (string.IsNullOrWhiteSpace(proposed)) return null;

            var options = Options(descriptor);
            if (options == null) return null;

            var asked = proposed.Trim();
            object matched = null;

            foreach (var option in options)
            {
                if (!string.Equals(option.Label, asked, StringComparison.OrdinalIgnoreCase)) continue;

                // Duplicate labels carrying the same value still match. Labels that map to
                // different values give null, and the raw text then reaches the accessor.
                if (matched != null && !Equals(matched, option.Value)) return null;
                matched = option.Value;
            }

            return matched;
        }

        /// <summary>What the model is shown of a setting — never a control, node, object name or type.</summary>
        public sealed class View
        {
            public string Key { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Category { get; set; }
            public string Kind { get; set; }
            public string Value { get; set; }
            public string[] Options { get; set; }
            public double? Minimum { get; set; }
            public double? Maximum { get; set; }
            public bool Writable { get; set; }
            public string Unavailable { get; set; }
        }

        public sealed class WriteOutcome
        {
            internal WriteOutcome(bool accepted, string message)
            {
                Accepted = accepted;
                Message  = message;
            }

            public bool Accepted { get; }
            public string Message { get; }
        }
    }
}
