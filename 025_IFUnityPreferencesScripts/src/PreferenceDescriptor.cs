using System;
using System.Collections.Generic;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// One value somebody can be asked about: what it is called, what it
    /// does, which control represents it, its legal bounds, and the
    /// closed set a dropdown presents.
    ///
    /// Deliberately free of Unity types, so that the shape can be
    /// exercised without a scene.
    /// </summary>
    public sealed class PreferenceDescriptor
    {
        /// <summary>
        /// Stable identity: what a tool call names and what the registry
        /// looks the descriptor up by. <see cref="PreferenceRegistry"/>
        /// refuses a duplicate outright.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Name of the PreferencesConfiguration member that stores this
        /// value. Empty when <see cref="Source"/> holds the value; a reset
        /// skips such descriptors.
        /// </summary>
        public string MemberName { get; set; }

        public string Label { get; set; }
        public string Description { get; set; }
        public PreferenceCategory Category { get; set; }

        /// <summary>
        /// Groups a category's parameters under a heading. Free text
        /// rather than an enum; null counts as empty.
        /// </summary>
        public string Section { get; set; }

        /// <summary>
        /// Order within its category, counting up.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// True when the assistant may change this through
        /// <see cref="PreferenceValueAccessor.WriteAsAgent"/>.
        /// </summary>
        public bool AgentWritable { get; set; }

        public PreferenceControlKind ControlKind { get; set; }

        /// <summary>
        /// The type a proposed value is coerced to.
        /// </summary>
        public Type ValueType { get; set; }

        public double? Minimum { get; set; }
        public double? Maximum { get; set; }

        /// <summary>
        /// Supplies the choices a dropdown presents when no
        /// <see cref="Source"/> answers them.
        /// </summary>
        public Func<IReadOnlyList<PreferenceOption>> OptionsProvider { get; set; }

        /// <summary>
        /// True once <see cref="PreferenceSourceBinder"/> supplied
        /// <see cref="OptionsProvider"/>, so a later bind knows to clear it.
        /// </summary>
        public bool OptionsBound { get; set; }

        public bool AppliesExpensively { get; set; }

        public bool ComingSoon { get; set; }

        /// <summary>
        /// What a reset puts back. When null, or when it throws, a fresh
        /// <see cref="PreferencesConfiguration"/>'s value is used.
        /// </summary>
        public Func<object> ResetValue { get; set; }

        public string ValueFormat { get; set; }

        /// <summary>
        /// When set, the value is read and written here instead of on a
        /// <see cref="PreferencesConfiguration"/> member, through
        /// <see cref="PreferenceValueAccessor"/>.
        /// </summary>
        public IExternalPreferenceSource Source { get; set; }

        /// <summary>
        /// The choices a dropdown currently presents: from
        /// <see cref="Source"/> when one is bound, otherwise from
        /// <see cref="OptionsProvider"/>. Never null.
        /// </summary>
        public IReadOnlyList<PreferenceOption> GetOptions()
        {
            // A bound Source answers the options, even with none, and OptionsProvider is then
            // never consulted.
            if (Source != null) return Source.Options() ?? Array.Empty<PreferenceOption>();
            return OptionsProvider?.Invoke() ?? Array.Empty<PreferenceOption>();
        }

        public override string ToString()
        {
            // Section prints empty when null.
            return $"{Key} ({ValueType?.Name ?? "?"}, {Category}/{Section}" + (AgentWritable ? ", agent-writable)" : ")");
        }
    }
}
