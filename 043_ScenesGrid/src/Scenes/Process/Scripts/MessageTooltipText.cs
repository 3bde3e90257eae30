/*
 * Builds the rich-text tooltip strings for a message: a one-line summary and a multi-line details
 * block with bold labels. Callers fill a MessageTooltipFields bag and pass it to Details. Each
 * text field goes through ServiceVersionHistory.SafeText with its own length limit. The stack
 * trace goes through StackLines, which bounds the raw input, each line and the number of lines.
 * Everything is static and keeps no state between calls.
 */
using System;
using System.Text;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public sealed class MessageTooltipFields
    {
        public string ConsumableType { get; set; }
        public string ConsumerType { get; set; }
        public string InstanceId { get; set; }
        public string HostName { get; set; }
        public string Environment { get; set; }
        public string StageMarkup { get; set; }
        public string ShardKey { get; set; }
        public string CorrelationId { get; set; }
        public bool HasError { get; set; }
        public string StatusMessage { get; set; }
        public string StackTrace { get; set; }
    }

    public static class MessageTooltipText
    {
        /// <summary>
        /// These limits are passed to SafeText. MaxShortLength covers the type names and each of
        /// the three location parts.
        /// </summary>
        public const int MaxShortLength = 64;
        public const int MaxShardKeyLength = 128;
        public const int MaxCorrelationIdLength = 64;
        public const int MaxStatusMessageLength = 256;
        public const int MaxStackLineLength = 160;
        public const int MaxStackLines = 12;

        public static string Simple(string role, string consumableType)
        {
            return role + " of " + ServiceVersionHistory.SafeText(consumableType, MaxShortLength);
        }

        /// <summary>
        /// Throws on a null bag. The error section is added only when HasError is set, and its
        /// Stack line only when StackTrace is non-null.
        /// </summary>
        public static string Details(MessageTooltipFields f)
        {
            if (f == null) throw new ArgumentNullException(nameof(f));

            var newLine = Environment.NewLine;
            var sb = new StringBuilder();

            sb.Append("<b>DETAILS</b>");
            sb.Append(newLine);
            sb.Append("<b>Consumable Type</b>: " + Short(f.ConsumableType) + newLine);
            sb.Append("<b>Consumer Type</b>: " + Short(f.ConsumerType) + newLine);
            sb.Append("<b>Current Location</b>: " + Short(f.InstanceId) + " " + Short(f.HostName) + " " + Short(f.Environment) + newLine);
            sb.Append("<b>Stage</b>: ");
            // StageMarkup is appended as given, without SafeText, so the caller's colour tags
            // reach the tooltip intact.
            sb.Append(f.StageMarkup);
            sb.Append(newLine);
            sb.Append(newLine);
            sb.Append("<b>Shard Key</b>: " + ServiceVersionHistory.SafeText(f.ShardKey, MaxShardKeyLength) + newLine);
            sb.Append("<b>Correlation Id</b>: " + ServiceVersionHistory.SafeText(f.CorrelationId, MaxCorrelationIdLength) + newLine);
            sb.Append(newLine);

            if (f.HasError)
            {
                sb.Append(newLine);
                sb.Append("<b>Most Recent Error</b>: " + ServiceVersionHistory.SafeText(f.StatusMessage, MaxStatusMessageLength) + newLine);

                // A null StackTrace omits the Stack line entirely, while an empty string still
                // writes a "Stack: " label followed by nothing, because StackLines returns empty.
                if (f.StackTrace != null)
                {
                    sb.Append("<b>Stack</b>: " + StackLines(f.StackTrace, newLine) + newLine);
                }
            }

            sb.AppendLine();
            sb.Append("<i>F6 to copy to clipboard</i>");

            return sb.ToString();
        }

        /// <summary>
        /// Splits on '\n', passes each piece through SafeText with a cap of 160, drops pieces that
        /// come back empty and joins the rest with newLine. For example, a 20-line trace with no
        /// blank lines yields its first 12 lines.
        /// </summary>
        public static string StackLines(string stackTrace, string newLine)
        {
            if (string.IsNullOrEmpty(stackTrace)) return string.Empty;

            // bound the raw input first so a pathological single-line exception cannot
            // balloon the StringBuilder before the per-line cap below is ever reached
            var boundedInput = MaxStackLines * MaxStackLineLength * 4;
            if (stackTrace.Length > boundedInput) stackTrace = stackTrace.Substring(0, boundedInput);

            var sb = new StringBuilder();
            var lines = 0;

            foreach (var raw in stackTrace.Split('\n'))
            {
                var line = ServiceVersionHistory.SafeText(raw, MaxStackLineLength);
                // Empty lines are skipped before the count check, so they never use up one of the
                // 12 slots.
                if (line.Length == 0) continue;

                // The check sits after the skip, so the loop stops on the 13th non-empty line
                // rather than the 13th raw one.
                if (lines == MaxStackLines) break;

                // The separator goes only between lines, so the result has no trailing newline.
                if (lines > 0) sb.Append(newLine);
                sb.Append(line);
                lines++;
            }

            return sb.ToString();
        }

        private static string Short(string value)
        {
            return ServiceVersionHistory.SafeText(value, MaxShortLength);
        }
    }
}
