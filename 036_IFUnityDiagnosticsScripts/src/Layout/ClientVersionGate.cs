/*
 * Checks a client version against a minimum by parsing both as three numeric parts and comparing
 * major, then minor, then patch. Any input that does not parse is refused.
 */
#nullable enable

using System.Globalization;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// Compares plain "major.minor.patch" versions. Anything that does not parse
    /// as three non-negative decimal parts is refused.
    /// </summary>
    public static class ClientVersionGate
    {
        public static bool Allows(string? clientVersion, string? minClientVersion)
        {
            // If either side fails to parse, the result is false, so a null or malformed minimum
            // blocks every client.
            if (!TryParse(clientVersion, out var client) || !TryParse(minClientVersion, out var minimum))
                return false;

            // Example: 2.0.0 against 1.9.9 returns true here, while 1.4.2 against 1.4.3 falls
            // through to patch, where 2 >= 3 is false.
            if (client.Major != minimum.Major) return client.Major > minimum.Major;
            if (client.Minor != minimum.Minor) return client.Minor > minimum.Minor;
            return client.Patch >= minimum.Patch;
        }

        public static bool TryParse(string? value, out (int Major, int Minor, int Patch) version)
        {
            version = default;
            if (string.IsNullOrEmpty(value)) return false;

            var parts = value.Split('.');
            if (parts.Length != 3) return false;

            if (!Part(parts[0], out var major) || !Part(parts[1], out var minor) || !Part(parts[2], out var patch))
                return false;

            version = (major, minor, patch);
            return true;
        }

        private static bool Part(string text, out int value)
        {
            value = 0;
            if (text.Length == 0) return false;

            foreach (var c in text)
            {
                // Only ASCII digits pass, so "1.-2.3", "1. 2.3" and "1.2.3a" all fail; a
                // digit-only part too large for int still fails in TryParse.
                if (c < '0' || c > '9') return false;
            }

            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }
}
