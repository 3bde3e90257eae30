/*
 * Turns snapshot values into text fields and back. Each writer (Escape, Instant, Optional, Name,
 * Count) has a matching reader that inverts it. Line joins a record's type and fields with tabs,
 * and Fields checks how many fields a split record has before its readers run. Escaping keeps tabs
 * and newlines out of the fields, so each record stays on one line and splits cleanly on tabs.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IF.APM.Inference
{
    /// <summary>
    /// The field forms of the text snapshots: tab-separated records ending in a newline; text escaped
    /// with backslashes; instants in UTC to the tick; "-" for an absent value. Every form reads back to
    /// exactly what wrote it, and reading refuses anything else with an ArgumentException.
    /// </summary>
    internal static class TextRecords
    {
        private const string Absent = "-";
        private const string InstantFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

        /// <summary>
        /// Fields are appended as given, so callers must escape text first; a raw tab or newline
        /// would shift every later field or split the record.
        /// </summary>
        public static void Line(StringBuilder sb, string type, params string[] fields)
        {
            sb.Append(type);
            foreach (var field in fields) sb.Append('\t').Append(field);
            sb.Append('\n');
        }

        /// <summary>
        /// The backslash is doubled so that text holding a backslash then 't' writes as three
        /// characters and reads back as itself rather than as a tab. Empty text gives empty text.
        /// </summary>
        public static string Escape(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public static string Unescape(string field)
        {
            var sb = new StringBuilder(field.Length);
            for (var i = 0; i < field.Length; i++)
            {
                var c = field[i];
                if (c != '\\') { sb.Append(c); continue; }
                // A lone trailing backslash cannot come from Escape, so it is refused rather than
                // kept as text.
                if (++i == field.Length) throw new ArgumentException("A dangling escape.", nameof(field));
                sb.Append(field[i] switch
                {
                    '\\' => '\\',
                    't' => '\t',
                    'n' => '\n',
                    'r' => '\r',
                    _ => throw new ArgumentException($"An unknown escape '\\{field[i]}'.", nameof(field)),
                });
            }
            return sb.ToString();
        }

        /// <summary>
        /// The value is converted to UTC first, so 10:00 at +02:00 writes as 08:00:00.0000000Z. The
        /// offset is dropped, but the instant is kept to the tick.
        /// </summary>
        public static string Instant(DateTimeOffset? at)
            => at == null ? Absent : at.Value.UtcDateTime.ToString(InstantFormat, CultureInfo.InvariantCulture);

        public static DateTimeOffset? ReadInstant(string field) => field == Absent ? null : ReadRequiredInstant(field);

        public static DateTimeOffset ReadRequiredInstant(string field)
        {
            // AssumeUniversal with AdjustToUniversal keeps the parsed value in UTC instead of
            // shifting it by the local offset. The literal Z in the format means text with any
            // other offset fails to parse.
            if (!DateTime.TryParseExact(field, InstantFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
                throw new ArgumentException($"'{field}' is not an instant.", nameof(field));
            return new DateTimeOffset(utc, TimeSpan.Zero);
        }

        /// <summary>Absent as "-", present text after a "=" so that "-" itself stays text.</summary>
        public static string Optional(string? text) => text == null ? Absent : "=" + Escape(text);

        public static string? ReadOptional(string field)
        {
            if (field == Absent) return null;
            // Without the "=" prefix, text that is literally "-" could not be told from absent.
            // Optional writes it as "=-" and absent as "-".
            if (!field.StartsWith("=", StringComparison.Ordinal)) throw new ArgumentException($"'{field}' is not an optional text.", nameof(field));
            return Unescape(field.Substring(1));
        }

        /// <summary>
        /// For a value with no declared name, ToString gives digits, which ReadName then refuses.
        /// </summary>
        public static string Name<TEnum>(TEnum? value) where TEnum : struct, Enum => value == null ? Absent : value.Value.ToString();

        /// <summary>
        /// The name list enforces an exact, case-sensitive declared name, and TryParse then maps
        /// that name to its value. TryParse alone would also accept digits such as "3".
        /// </summary>
        public static TEnum ReadName<TEnum>(string field) where TEnum : struct, Enum
        {
            // Only a declared name reads; a number or a case variant does not.
            if (Array.IndexOf(Enum.GetNames(typeof(TEnum)), field) < 0 || !Enum.TryParse<TEnum>(field, false, out var value))
                throw new ArgumentException($"'{field}' is not a {typeof(TEnum).Name}.", nameof(field));
            return value;
        }

        public static TEnum? ReadOptionalName<TEnum>(string field) where TEnum : struct, Enum
            => field == Absent ? null : ReadName<TEnum>(field);

        /// <summary>
        /// Negative counts are refused here to match ReadCount, which accepts no sign.
        /// </summary>
        public static string Count(int count)
            => count < 0 ? throw new ArgumentOutOfRangeException(nameof(count)) : count.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// "0" and "42" read, but "07", "+7", " 7" and "" are refused. Text past int.MaxValue fails
        /// TryParse and is refused too.
        /// </summary>
        public static int ReadCount(string field)
        {
            // Digits only, without a sign or a leading zero, so a count has one spelling.
            if (string.IsNullOrEmpty(field) || field.Length > 1 && field[0] == '0' || !int.TryParse(field, NumberStyles.None, CultureInfo.InvariantCulture, out var count))
                throw new ArgumentException($"'{field}' is not a count.", nameof(field));
            return count;
        }

        /// <summary>
        /// fields[0] is the record type, as Line writes it, so expected includes the type: a Line
        /// call with two fields gives three.
        /// </summary>
        public static void Fields(string[] fields, int expected)
        {
            if (fields.Length != expected)
                throw new ArgumentException($"A '{fields[0]}' record has {expected} fields, not {fields.Length}.", nameof(fields));
        }

        /// <summary>The lowercase SHA-256 of the first <paramref name="length"/> bytes.</summary>
        public static string Sha256Hex(byte[] bytes, int length)
            => Convert.ToHexString(SHA256.HashData(bytes.AsSpan(0, length))).ToLowerInvariant();
    }
}
