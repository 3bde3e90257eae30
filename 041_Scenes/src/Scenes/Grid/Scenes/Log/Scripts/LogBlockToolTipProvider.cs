using System;
using System.Linq;
using System.Text;
using IF.Unity.UI.Tooltip.Scripts;

namespace Scenes.Grid.Scenes.Log.Scripts
{
    /// <summary>
    /// Provides tooltips for log blocks showing log message details
    /// </summary>
    public class LogBlockToolTipProvider : MouseToolTipProviderControl
    {
        /// <summary>
        /// Reference to parent LogBlockEnrichmentControl (which holds the matched parent's LogMessage)
        /// </summary>
        public LogBlockEnrichmentControl Parent;

        /// <summary>
        /// Maximum number of log entries to show in detailed tooltip (to prevent unreadable walls of text)
        /// </summary>
        private const int MaxLogEntriesToShow = 100;

        public override bool HasSimpleToolTip => true;
        public override bool HasDetailedToolTip => true;

        /// <summary>
        /// Returns empty when no message has been matched yet, so no tooltip text shows for a block
        /// without content.
        /// </summary>
        public override string GetSimpleToolTip()
        {
            if (Parent.Message == null)
                return string.Empty;

            // With more than one log grouped on the block, the count is prefixed, e.g. "(3 logs)
            // body of the matched message".
            var logCount = Parent.LogCount;

            // If showing aggregated logs, indicate the count
            if (logCount > 1)
                return $"({logCount} logs) {Parent.Message.Body}";

            // Otherwise return the log message content
            return Parent.Message.Body;
        }

        /// <summary>
        /// Builds rich-text markup with bold, italic and colour tags, so the tooltip renderer has
        /// to interpret those tags.
        /// </summary>
        public override string GetDetailedToolTip()
        {
            if (Parent.Message == null)
                return string.Empty;

            var sb = new StringBuilder();

            // Header
            sb.Append("<b>DETAILS</b>");
            sb.Append(Environment.NewLine);

            // Log count if aggregated
            var logCount = Parent.LogCount;
            if (logCount > 1)
            {
                sb.Append($"<b>Log Count</b>: {logCount}" + Environment.NewLine);
            }

            // Severity info with color coding
            sb.Append("<b>Highest Severity</b>: ");
            // The header severity is the block's highest severity, not the severity of the message
            // whose body is shown.
            AppendSeverityColor(sb, Parent.HighestSeverity);
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine); // Double spacing before metadata

            // Metadata
            var shardKey = Parent.Message.ResourceAttributes != null &&
                           Parent.Message.ResourceAttributes.TryGetValue("if.partition_key", out var keyObj)
                ? keyObj?.ToString()
                : string.Empty;
            sb.Append($"<b>Shard Key</b>: {shardKey}" + Environment.NewLine);
            sb.Append($"<b>Correlation Id</b>: {Parent.Message.TraceId}" + Environment.NewLine);
            sb.Append(Environment.NewLine); // Double spacing before log entries

            // Log messages list
            var allLogs = Parent.AllLogs?.OrderBy(l => l.Timestamp).ToList();
            if (allLogs != null && allLogs.Any())
            {
                sb.Append($"<b>LOG ENTRIES:</b>" + Environment.NewLine);
                sb.Append(Environment.NewLine);

                // Apply max entries limit
                var logsToShow = allLogs.Take(MaxLogEntriesToShow).ToList();

                for (var i = 0; i < logsToShow.Count; i++)
                {
                    var log = logsToShow[i];
                    // Timestamps are converted to local time and shown to microseconds, for
                    // example 12:34:56.789012.
                    var timestampStr = log.Timestamp.ToLocalTime().ToString("HH:mm:ss.ffffff");

                    // Format: [1] [12:34:56.789012] INFO: Log content here
                    sb.Append($"[{i + 1}] [{timestampStr}] ");

                    // Severity with color coding
                    AppendSeverityColor(sb, log.SeverityNumber);

                    // Log content
                    sb.Append($": {TruncateContent(log.Body, MaxLogEntriesToShow)}" + Environment.NewLine);
                }

                // Show truncation notice if limited
                if (allLogs.Count > MaxLogEntriesToShow)
                {
                    // Reports how many entries were left out, e.g. 130 logs gives "... and 30
                    // more".
                    sb.Append($"... and {allLogs.Count - MaxLogEntriesToShow} more" + Environment.NewLine);
                }
            }

            // Footer with clipboard instruction
            sb.AppendLine();
            sb.Append("<i>F6 to copy to clipboard</i>");

            return sb.ToString();
        }

        /// <summary>
        /// Appends a color-coded OTEL severity label to the StringBuilder
        /// </summary>
        private void AppendSeverityColor(StringBuilder sb, int severityNumber)
        {
            // Thresholds follow OpenTelemetry severity bands of four: 1-4 trace, 5-8 debug, 9-12
            // info, 13-16 warn, 17 and up error or fatal.
            var label = global::IF.APM.OpenTelemetry.Conventions.OtelSeverity.ToLabel(severityNumber);

            // Gray: Trace(1-4)
            if (severityNumber < 5)
            {
                sb.Append($"<color=#808080>{label}</color>");
                return;
            }

            // Silver: Debug(5-8)
            if (severityNumber < 9)
            {
                sb.Append($"<color=#C0C0C0>{label}</color>");
                return;
            }

            // Uncolored: Info(9-12)
            if (severityNumber < 13)
            {
                sb.Append(label);
                return;
            }

            // Orange: Warn(13-16)
            if (severityNumber < 17)
            {
                sb.Append($"<color=#FFA500>{label}</color>");
                return;
            }

            // Red: Error and Fatal(17+)
            sb.Append($"<color=#FF0000>{label}</color>");
        }

        /// <summary>
        /// Truncates log content if it exceeds the maximum length to prevent unreadable tooltips
        /// </summary>
        private string TruncateContent(string content, int maxLength)
        {
            // Null, empty and whitespace-only bodies all render as an empty string.
            if (string.IsNullOrWhiteSpace(content))
                return string.Empty;

            // Longer content is cut to maxLength characters plus "...", e.g. 150 characters with a
            // limit of 100 become 103.
            if (content.Length > maxLength)
                return content.Substring(0, maxLength) + "...";

            return content;
        }
    }
}
