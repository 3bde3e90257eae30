/*
 * Walks the registry in declaration order, optionally limited to one category, and for each
 * descriptor naming a configuration member compares the live value with its original. Only values
 * that differ are written back, and the write goes through the accessor, so the original is
 * validated like any other proposed value. Each key written lands in Changed or Refused; an
 * unchanged key appears in neither.
 */
using System.Collections.Generic;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// Puts parameters back to their original value: the descriptor's
    /// own <see cref="PreferenceDescriptor.ResetValue"/> where it gives
    /// one, otherwise a fresh configuration's value. Descriptors without
    /// a configuration member are skipped.
    /// </summary>
    public sealed class PreferenceReset
    {
        public Result Apply(
            PreferenceRegistry registry,
            PreferencesConfiguration configuration,
            PreferenceValueAccessor accessor = null,
            PreferenceCategory? category = null)
        {
            var changed = new List<string>();
            var refused = new List<string>();

            // Missing input gives an empty result rather than an exception, so IsEmpty is true.
            if (registry == null || configuration == null) return new Result(changed, refused);

            accessor = accessor ?? new PreferenceValueAccessor();

            // Built once per call and only read, as the fallback source of originals.
            var pristine = new PreferencesConfiguration();

            foreach (var descriptor in registry.All)
            {
                if (category.HasValue && descriptor.Category != category.Value) continue;
                if (string.IsNullOrEmpty(descriptor.MemberName)) continue;

                object current = accessor.Read(descriptor, configuration);
                object original = Original(descriptor, accessor, pristine);
                // Static object.Equals compares boxed values by value, so a boxed 3 read live
                // equals a boxed 3 from the original and the key is skipped.
                if (Equals(current, original)) continue;

                // An original outside the declared bounds is clamped by the validator but still
                // Accepted, so it counts as changed.
                if (accessor.Write(descriptor, configuration, original).Accepted)
                    changed.Add(descriptor.Key);
                else
                    refused.Add(descriptor.Key);
            }

            return new Result(changed, refused);
        }

        private static object Original(
            PreferenceDescriptor descriptor, PreferenceValueAccessor accessor, PreferencesConfiguration pristine)
        {
            if (descriptor.ResetValue == null) return accessor.Read(descriptor, pristine);
            try
            {
                return descriptor.ResetValue();
            }
            catch (System.Exception)
            {
                // A throwing ResetValue falls back here rather than aborting the whole reset.
                return accessor.Read(descriptor, pristine);
            }
        }

        public sealed class Result
        {
            public IReadOnlyList<string> Changed { get; }
            public IReadOnlyList<string> Refused { get; }

            internal Result(IReadOnlyList<string> changed, IReadOnlyList<string> refused)
            {
                Changed = changed;
                Refused = refused;
            }

            /// <summary>
            /// True when nothing needed resetting, or when the registry or configuration was
            /// missing.
            /// </summary>
            public bool IsEmpty => Changed.Count == 0 && Refused.Count == 0;
        }
    }
}
