using System;
using System.Collections.Generic;
using System.Reflection;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// The one place a parameter's live value is read or written: a
    /// window's controls, the assistant's tools and a reset all go
    /// through here, so none of them can come to mean something
    /// different by the same name.
    /// </summary>
    public class PreferenceValueAccessor
    {
        private readonly PreferenceValidator _validator;

        public PreferenceValueAccessor() : this(new PreferenceValidator()) { }

        public PreferenceValueAccessor(PreferenceValidator validator)
        {
            _validator = validator ?? new PreferenceValidator();
        }

        public object Read(PreferenceDescriptor descriptor, PreferencesConfiguration configuration)
        {
            if (descriptor == null) return null;
            // A Source answers before the configuration and even when configuration is null.
            if (descriptor.Source != null) return descriptor.Source.Read();
            if (configuration == null) return null;

            var field = Field(descriptor);
            // A public instance field of that name is preferred over a property of the same name.
            if (field != null) return field.GetValue(configuration);

            var property = Property(descriptor);
            if (property != null && property.CanRead) return property.GetValue(configuration);

            return null;
        }

        public PreferenceValidationResult Write(
            PreferenceDescriptor descriptor, PreferencesConfiguration configuration, object proposed)
        {
            // Validation runs first on every path, so a Source or member only ever receives a
            // coerced and bounded value.
            var checked_ = _validator.Validate(descriptor, proposed);
            if (!checked_.Accepted) return checked_;

            if (descriptor.Source != null)
            {
                // A Source that declines the value turns an accepted result into a rejection, and
                // nothing else is written.
                if (!descriptor.Source.Write(checked_.Value))
                    return PreferenceValidationResult.Rejected(
                        $"'{descriptor.Key}' could not be stored where it lives.");
                return checked_;
            }

            if (configuration == null)
                return PreferenceValidationResult.Rejected("No configuration loaded.");

            var field = Field(descriptor);
            if (field != null)
            {
                // The reflection set is not guarded; a member whose type differs from ValueType
                // throws here rather than returning a rejection.
                field.SetValue(configuration, checked_.Value);
                return checked_;
            }

            var property = Property(descriptor);
            if (property == null || !property.CanWrite)
                return PreferenceValidationResult.Rejected(
                    $"'{descriptor.Key}' names member '{descriptor.MemberName}', which cannot be written.");

            property.SetValue(configuration, checked_.Value);
            return checked_;
        }

        /// <summary>
        /// The path the assistant uses, and the reason it is separate
        /// from <see cref="Write"/> rather than a flag on it: a window
        /// edits everything descriptors declare, while the assistant is
        /// held to what is marked agent-writable.
        /// </summary>
        public PreferenceValidationResult WriteAsAgent(
            PreferenceDescriptor descriptor, PreferencesConfiguration configuration, object proposed)
        {
            if (descriptor == null) return PreferenceValidationResult.Rejected("No descriptor.");
            // The agent gate comes before any other check, so an unmarked key is refused without
            // revealing whether its value would validate.
            if (!descriptor.AgentWritable)
                return PreferenceValidationResult.Rejected(
                    $"'{descriptor.Key}' is not one the assistant may change.");

            // A dropdown with no choices available has nothing the
            // assistant could validly set it to, so the write is refused
            // rather than accepting free text.
            if (descriptor.ControlKind == PreferenceControlKind.Dropdown)
            {
                var choices = Choices(descriptor);
                if (choices == null || choices.Count == 0)
                    return PreferenceValidationResult.Rejected(
                        $"'{descriptor.Key}' has no choices available here, so there is nothing to set it to.");
            }

            // Validate repeats the choices lookup; a list that changes between the two calls is
            // judged by the second.
            return Write(descriptor, configuration, proposed);
        }

        // See PreferenceValidator.Choices: the same live list, and a call
        // that fails is read as giving none.
        private static IReadOnlyList<PreferenceOption> Choices(PreferenceDescriptor descriptor)
        {
            try
            {
                return descriptor.GetOptions();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null MemberName and a missing member both give null, which Read turns into a null value
        /// and Write into a rejection.
        /// </summary>
        private static FieldInfo Field(PreferenceDescriptor descriptor)
        {
            return string.IsNullOrEmpty(descriptor?.MemberName)
                ? null
                : typeof(PreferencesConfiguration).GetField(descriptor.MemberName,
                    BindingFlags.Public | BindingFlags.Instance);
        }

        private static PropertyInfo Property(PreferenceDescriptor descriptor)
        {
            return string.IsNullOrEmpty(descriptor?.MemberName)
                ? null
                : typeof(PreferencesConfiguration).GetProperty(descriptor.MemberName,
                    BindingFlags.Public | BindingFlags.Instance);
        }
    }
}
