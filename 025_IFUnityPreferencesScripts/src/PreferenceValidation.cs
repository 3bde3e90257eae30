using System;
using System.Globalization;

namespace IF.Unity.Preferences.Scripts
{
    public sealed class PreferenceValidationResult
    {
        private PreferenceValidationResult(bool accepted, object value, bool clamped, string reason)
        {
            Accepted = accepted;
            Value = value;
            Clamped = clamped;
            Reason = reason;
        }

        public bool Accepted { get; }
        public object Value { get; }
        public bool Clamped { get; }
        public string Reason { get; }

        public static PreferenceValidationResult Ok(object value) =>
            new PreferenceValidationResult(true, value, false, string.Empty);

        public static PreferenceValidationResult ClampedTo(object value, string reason) =>
            new PreferenceValidationResult(true, value, true, reason);

        public static PreferenceValidationResult Rejected(string reason) =>
            new PreferenceValidationResult(false, null, false, reason);
    }

    /// <summary>
    /// A tool is called by a model, which is not guaranteed to pass the
    /// type a control reports, or to stay inside the bounds declared for
    /// one. Refusing cleanly and saying what was accepted is what lets
    /// the assistant try again, where an exception or a silent clamp
    /// would leave it believing a change happened that did not.
    /// </summary>
    public class PreferenceValidator
    {
        public PreferenceValidationResult Validate(PreferenceDescriptor descriptor, object proposed)
        {
            if (descriptor == null) return PreferenceValidationResult.Rejected("No descriptor.");
            if (descriptor.ValueType == null)
                return PreferenceValidationResult.Rejected($"'{descriptor.Key}' declares no value type, so nothing can be coerced.");

            Type type = descriptor.ValueType;

            // The type match is exact: a descriptor typed long or decimal falls through to the
            // unsupported rejection.
            if (type == typeof(bool)) return CoerceBool(descriptor, proposed);
            if (type == typeof(int)) return CoerceInt(descriptor, proposed);
            if (type == typeof(float) || type == typeof(double)) return CoerceReal(descriptor, proposed, type);
            if (type == typeof(string)) return CoerceString(descriptor, proposed);

            return PreferenceValidationResult.Rejected($"'{descriptor.Key}' has unsupported type {type.Name}.");
        }

        // A value outside the declared range is not rejected: it is held
        // at the nearest bound and reported as clamped, just as a slider
        // clamps to its two ends.

        private static PreferenceValidationResult CoerceBool(PreferenceDescriptor descriptor, object proposed)
        {
            switch (proposed)
            {
                case bool b: return PreferenceValidationResult.Ok(b);
                case string s when bool.TryParse(s, out bool b): return PreferenceValidationResult.Ok(b);
                // Only "1" and "0"; other numeric strings and ints besides 0 and 1 are refused
                // rather than read as truthy.
                case string s when s == "1" || s == "0": return PreferenceValidationResult.Ok(s == "1");
                case int i when i == 0 || i == 1: return PreferenceValidationResult.Ok(i == 1);
            }
            return PreferenceValidationResult.Rejected($"'{descriptor.Key}' is a toggle; '{Describe(proposed)}' is not true or false.");
        }

        private static PreferenceValidationResult CoerceInt(PreferenceDescriptor descriptor, object proposed)
        {
            if (!TryAsDouble(proposed, out double raw))
                return PreferenceValidationResult.Rejected($"'{descriptor.Key}' is a whole number; '{Describe(proposed)}' is not.");

            // Away from zero: 2.5 becomes 3 and -2.5 becomes -3, not the banker's 2 and -2.
            double rounded = Math.Round(raw, MidpointRounding.AwayFromZero);
            // Rounding comes before the bounds, so with Maximum 4.6 a proposed 4.6 rounds to 5 and
            // is held at 4.6, which the cast then truncates to 4.
            double bounded = Bound(descriptor, rounded, out bool clamped);
            // Anything past the int range, or not a number at all, would
            // make the cast below meaningless, so it is refused; the
            // declared range is applied first.
            if (double.IsNaN(bounded) || bounded > int.MaxValue || bounded < int.MinValue)
                return PreferenceValidationResult.Rejected($"'{descriptor.Key}' cannot hold {bounded}.");
            // Only a declared range or a huge input reaches the int-range test; a NaN string like
            // "NaN" is refused there.
            int value = (int)bounded;

            // A dropdown's legal set is its choices, so a value outside
            // them is refused.
            if (descriptor.ControlKind == PreferenceControlKind.Dropdown)
            {
                // A dropdown with a list ignores clamping: a clamped value must still be one of
                // the choices, and is reported Ok, not clamped.
                var choices = Choices(descriptor);
                if (choices == null || choices.Count == 0)
                {
                    // No choices named, so range alone is the test.
                    return Bounded(descriptor, raw, value, clamped);
                }

                for (int c = 0; c < choices.Count; c++)
                {
                    // Only boxed int choices match; a choice whose Value is a long or a string
                    // never equals an int value.
                    if (choices[c].Value is int cv && cv == value)
                        return PreferenceValidationResult.Ok(value);
                }

                return PreferenceValidationResult.Rejected(
                    $"{value} is not one of the {choices.Count} choices for '{descriptor.Key}'.");
            }

            return Bounded(descriptor, raw, value, clamped);
        }

        /// <summary>
        /// A value outside the bounds is stored at the bound, with the
        /// fact that it was held there reported back, so the assistant
        /// can say so instead of claiming the value asked for was set.
        /// </summary>
        private static PreferenceValidationResult Bounded(
            PreferenceDescriptor descriptor, double raw, int value, bool clamped)
        {
            if (!clamped) return PreferenceValidationResult.Ok(value);
            return PreferenceValidationResult.ClampedTo(value, RangeReason(descriptor, raw, value));
        }

        // The live choices, not just a fixed list. A failed call is
        // treated as not known rather than as an empty set.
        private static System.Collections.Generic.IReadOnlyList<PreferenceOption> Choices(PreferenceDescriptor descriptor)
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

        private static PreferenceValidationResult CoerceReal(
            PreferenceDescriptor descriptor, object proposed, Type type)
        {
            if (!TryAsDouble(proposed, out double raw))
                return PreferenceValidationResult.Rejected($"'{descriptor.Key}' is a number; '{Describe(proposed)}' is not.");

            if (double.IsNaN(raw) || double.IsInfinity(raw))
                return PreferenceValidationResult.Rejected($"'{descriptor.Key}' is a number; '{Describe(proposed)}' is not a usable one.");

            double bounded = Bound(descriptor, raw, out bool clamped);
            // The float cast can lose precision or round a double beyond float range to infinity.
            object cast = type == typeof(float) ? (object)(float)bounded : bounded;

            if (!clamped) return PreferenceValidationResult.Ok(cast);
            return PreferenceValidationResult.ClampedTo(cast, RangeReason(descriptor, raw, cast));
        }

        private static PreferenceValidationResult CoerceString(PreferenceDescriptor descriptor, object proposed)
        {
            // Any object is accepted through ToString, so a number proposed for a string
            // preference becomes its text.
            string text = proposed as string ?? proposed?.ToString();
            if (text == null) return PreferenceValidationResult.Rejected($"'{descriptor.Key}' was given nothing.");

            // A closed set is honoured as one; the matching choice's own
            // spelling is what gets stored. Where no choices are named
            // there is nothing to test against, and the text is accepted
            // as presented.
            var choices = Choices(descriptor);
            if (choices == null || choices.Count == 0)
                return PreferenceValidationResult.Ok(text);

            for (int c = 0; c < choices.Count; c++)
            {
                string candidate = choices[c].Value as string ?? choices[c].Value?.ToString();
                // Matching ignores case, but the choice's own spelling is what is stored: "HIGH"
                // matched against "High" stores "High".
                if (string.Equals(candidate, text, StringComparison.OrdinalIgnoreCase))
                    return PreferenceValidationResult.Ok(candidate);
            }

            return PreferenceValidationResult.Rejected(
                $"'{text}' is not one of the {choices.Count} choices for '{descriptor.Key}'.");
        }

        private static double Bound(PreferenceDescriptor descriptor, double value, out bool clamped)
        {
            clamped = false;
            // Minimum is tested first, so with Minimum above Maximum a low value gets Minimum.
            if (descriptor.Minimum.HasValue && value < descriptor.Minimum.Value)
            {
                clamped = true;
                return descriptor.Minimum.Value;
            }
            if (descriptor.Maximum.HasValue && value > descriptor.Maximum.Value)
            {
                clamped = true;
                return descriptor.Maximum.Value;
            }
            return value;
        }

        private static bool TryAsDouble(object proposed, out double value)
        {
            switch (proposed)
            {
                case int i: value = i; return true;
                case long l: value = l; return true;
                case float f: value = f; return true;
                case double d: value = d; return true;
                // Invariant culture: "0.5" parses and "0,5" does not, whatever the machine's
                // locale; exponents like "1e3" are accepted.
                case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
            value = 0;
            return false;
        }

        private static string RangeReason(PreferenceDescriptor descriptor, double asked, object given)
        {
            string min = descriptor.Minimum?.ToString(CultureInfo.InvariantCulture) ?? "any";
            string max = descriptor.Maximum?.ToString(CultureInfo.InvariantCulture) ?? "any";
            // Example: Minimum 0, Maximum 10, asked 12 gives "'k' accepts 0 to 10; 12 was held at
            // 10."
            return $"'{descriptor.Key}' accepts {min} to {max}; {asked.ToString(CultureInfo.InvariantCulture)} was held at {given}.";
        }

        private static string Describe(object proposed) => proposed?.ToString() ?? "nothing";
    }
}
