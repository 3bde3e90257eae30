/*
 * Builds the hover text for a log block from its enrichment control: a one-line summary and a
 * detailed, rich-text breakdown. Both return an empty string until the block has a newest log. The
 * detailed view lists the block's count, highest severity, partition key and trace id. It then
 * lists every log sorted by timestamp, capped at 100 entries, each coloured by its severity range.
 */
using System;
using Scenes.Grid.Scripts;
using System.Diagnostics;
using System.Linq;
using System.Text;
using IF.APM.Dto.Adx.Data;
using IF.Unity.UI.Tooltip.Scripts;
using IF.APM.OpenTelemetry.Conventions;

namespace Scenes.Grid.Scenes.Log.Scripts
{
    /// <summary>
    /// Parent must be assigned before any tooltip is requested. Both getters dereference it without
    /// a null check.
    /// </summary>
    public class LogBlockToolTipProvider : MouseToolTipProviderControl
    {
        /// <summary>
        /// The parent control that manages this tooltip provider.
        /// </summary>
        public LogBlockEnrichmentControl Parent;
        /// <summary>
        /// Caps the number of entries listed. The same value is also used as the per-entry body
        /// length.
        /// </summary>
        private const int MaxLogEntriesToShow = 100;
        public override bool HasSimpleToolTip => true;
        public override bool HasDetailedToolTip => true;
        public override string GetSimpleToolTip()
        {
            if (Parent.Message == null) return string.Empty;

            var logCount = Parent.LogCount;

            // The count prefix appears only when there is more than one log, for example "(3 logs)
            // body". A single log shows just its body.
            return logCount > 1
                ? $"({logCount} logs) {Parent.Message.Body}"
                : Parent.Message.Body;
        }

        public override string GetDetailedToolTip()
        {
            if (Parent.Message == null) return string.Empty;

            var message = new StringBuilder();
            message.Append($"<b>DETAILS</b>");
            message.Append(Environment.NewLine);
            
            // Show log count if multiple logs consumed
            var logCount = Parent.LogCount;
            if (logCount > 1)
            {
                message.Append($"<b>Log Count</b>: {logCount}" + Environment.NewLine);
            }
            
            message.Append("<b>Highest Severity</b>: ");
            AppendSeverityColor(message, Parent.HighestSeverity);
            message.Append(Environment.NewLine);
            
            message.Append(Environment.NewLine);

            // Same lookup as the enrichment label: a missing attribute dictionary or key gives an
            // empty value.
            var partitionKey = Parent.Message.ResourceAttributes != null &&
                               Parent.Message.ResourceAttributes.TryGetValue("if.partition_key", out var pk)
                ? pk?.ToString()
                : string.Empty;
            message.Append("<b>Shard Key</b>: " + partitionKey + Environment.NewLine);
            message.Append("<b>Correlation Id</b>: " + Parent.Message.TraceId + Environment.NewLine);
            message.Append(Environment.NewLine);
            
            // Show all log entries with timestamps and severity colors
            var allLogs = Parent.AllLogs?.OrderBy(l => l.Timestamp).ToList();
            if (allLogs != null && allLogs.Any())
            {
                message.Append("<b>LOG ENTRIES:</b>" + Environment.NewLine);
                message.Append(Environment.NewLine);
                
                // Keeps the oldest 100 entries. The newest ones beyond that are summarised in the
                // trailing count instead.
                var logsToShow = allLogs.Take(MaxLogEntriesToShow).ToList();
                for (var i = 0; i < logsToShow.Count; i++)
                {
                    var log = logsToShow[i];
                    var timestamp = log.Timestamp.ToLocalTime().ToString("HH:mm:ss.ffffff");
                    
                    // Log number
                    message.Append($"[{i + 1}] [{timestamp}] ");
                    
                    // Color by severity
                    AppendSeverityColor(message, log.SeverityNumber);
                    
                    // Message
                    var content = TruncateContent(log.Body, MaxLogEntriesToShow);
                    // Each body is cut to 100 characters, with "..." appended when it was longer.
                    message.Append(": " + content + Environment.NewLine);
                }
                
                // For example, 130 logs list 100 entries and end with "... and 30 more".
                if (allLogs.Count > MaxLogEntriesToShow)
                {
                    message.Append($"... and {allLogs.Count - MaxLogEntriesToShow} more" + Environment.NewLine);
                }
            }

            // Adds a blank line between the entries and the clipboard hint.
            message.AppendLine();
            message.Append("<i>F6 to copy to clipboard</i>");

            return message.ToString();
        }

        private void AppendSeverityColor(StringBuilder sb, int severityNumber)
        {
            var label = OtelSeverity.ToLabel(severityNumber);
            // Uses the same thresholds as the block colours, written as upper bounds, with the
            // label text from OtelSeverity.
            if (severityNumber < 5) // Verbose, Trace = 1
            {
                sb.Append($"<color=#808080>{label}</color>");
            }
            else if (severityNumber < 9) // Debug = 5
            {
                sb.Append($"<color=#C0C0C0>{label}</color>");
            }
            else if (severityNumber < 13) // Information = 9
            {
                sb.Append($"<color=#5A8BD6>{label}</color>");
            }
            else if (severityNumber < 17) // Warning = 13
            {
                sb.Append($"<color=#E3A83B>{label}</color>");
            }
            else // Error = 17, Critical = 21
            {
                sb.Append($"<color=#FF0000>{label}</color>");
            }
        }

        private string TruncateContent(string content, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(content)) return string.Empty;
            if (content.Length > maxLength)
            {
                return content.Substring(0, maxLength) + "...";
            }
            return content;
        }
    }
}
