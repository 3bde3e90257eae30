using System;
using System.Collections.Generic;
using System.Globalization;

namespace IF.APM.Identity;

/// <summary>Small text rules shared by the identity types.</summary>
internal static class Text
{
    public static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>The value itself; a blank value is refused.</summary>
    public static string Require(string? value, string paramName)
        => IsBlank(value) ? throw new ArgumentException("A non-blank value is required.", paramName) : value!;

    /// <summary>An attribute as invariant text, or null when it is absent or blank.</summary>
    public static string? Get(IDictionary<string, object>? attributes, string key)
    {
        if (attributes == null || !attributes.TryGetValue(key, out var value) || value == null) return null;
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        return IsBlank(text) ? null : text;
    }
}
