/*
 * Builds the hover tooltips for a trace block from the root span of its enrichment control. The
 * simple tooltip is just the span name. The detailed tooltip is a rich-text string with <b>,
 * <color> and <i> tags and several sections: type, location, stage, shard key and correlation id,
 * durations, sorted tags, and error details when the span reports an error. The stage comes from
 * the block's effective stage when a primary control exists, and from the span itself otherwise.
 */
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;
using IF.Unity.UI.Tooltip.Scripts;
using System.Linq;
using System.Text;

namespace Scenes.Grid.Scenes.Trace.Scripts
{
    public class TraceBlockToolTipProvider : MouseToolTipProviderControl
    {
        /// <summary>
        /// Must be assigned; both tooltip methods dereference it without a null check.
        /// </summary>
        public TraceBlockEnrichmentControl Parent;

        public override bool HasSimpleToolTip => true;

        public override bool HasDetailedToolTip => true;

        public override string GetSimpleToolTip()
        {
            // Gives an empty string when there is no root span or when its name is null.
            return Parent.Message == null
                ? string.Empty
                : Parent.Message.SpanName ?? string.Empty;
        }

        public override string GetDetailedToolTip()
        {
            if (Parent.Message == null)
                return string.Empty;

            var message = Parent.Message;
            var tooltip = new StringBuilder();
            tooltip.Append("<b>DETAILS</b>");
            tooltip.Append(System.Environment.NewLine);

            tooltip.Append("<b>Type</b>: " + message.SpanName + System.Environment.NewLine);
            // The service.instance.id and deployment.environment resource attributes become empty
            // strings when they are missing, so the location line can contain doubled spaces.
            var serviceInstanceId = message.ResourceAttributes != null && message.ResourceAttributes.TryGetValue("service.instance.id", out var serviceInstanceIdValue)
                ? serviceInstanceIdValue?.ToString()
                : string.Empty;
            var environment = message.ResourceAttributes != null && message.ResourceAttributes.TryGetValue("deployment.environment", out var environmentValue)
                ? environmentValue?.ToString()
                : string.Empty;
            tooltip.Append("<b>Current Location</b>: " + serviceInstanceId + " " + message.GetHostName() + " " + environment + System.Environment.NewLine);

            var primaryControl = Parent.PrimaryControl;
            // The block's effective stage takes precedence over the stage stored on the root span.
            var stage = primaryControl != null ? primaryControl.EffectiveStage : message.GetStage();
            tooltip.Append("<b>Stage</b>: ");
            // Each known stage is wrapped in its own colour tag; any other value is appended
            // without colour.
            switch (stage)
            {
                case OperationStage.Published:
                    tooltip.Append($"<color=lightblue>{stage}</color>");
                    break;
                case OperationStage.Received:
                    tooltip.Append($"<color=teal>{stage}</color>");
                    break;
                case OperationStage.Processed:
                    tooltip.Append($"<color=green>{stage}</color>");
                    break;
                case OperationStage.Failed:
                    tooltip.Append($"<color=red>{stage}</color>");
                    break;
                case OperationStage.Lost:
                    tooltip.Append($"<color=orange>{stage}</color>");
                    break;
                default:
                    tooltip.Append(stage);
                    break;
            }
            tooltip.Append(System.Environment.NewLine);
            tooltip.Append(System.Environment.NewLine);

            tooltip.Append("<b>Shard Key</b>: " + message.GetPartitionKey() + System.Environment.NewLine);
            tooltip.Append("<b>Correlation Id</b>: " + message.TraceId + System.Environment.NewLine);
            tooltip.Append(System.Environment.NewLine);

            // Uses default TimeSpan formatting, e.g. 65.5 seconds renders as "00:01:05.5000000".
            tooltip.Append($"<b>Duration</b>: {Parent.PrimaryControl.ProcessTime}" + System.Environment.NewLine);
            tooltip.Append($"<b>Lifetime</b>: {Parent.PrimaryControl.LifeTime}" + System.Environment.NewLine);
            tooltip.Append(System.Environment.NewLine);

            // Tags are sorted by key so the tooltip stays stable across refreshes; with no
            // attributes, the whole section is left out.
            if (message.Attributes != null && message.Attributes.Count > 0)
            {
                tooltip.Append(System.Environment.NewLine);
                tooltip.Append("<b>Tags</b>:" + System.Environment.NewLine);
                foreach (var tagKeyValue in message.Attributes.OrderBy(a => a.Key))
                {
                    tooltip.Append($"{tagKeyValue.Key}: {tagKeyValue.Value}" + System.Environment.NewLine);
                }
            }

            // Lists the status message, then for each event named "exception" its
            // exception.message and exception.stacktrace attributes, following OpenTelemetry
            // semantic conventions; an event missing either key simply skips that line.
            if (message.HasError())
            {
                tooltip.Append(System.Environment.NewLine);
                tooltip.Append("<b>Error</b>: " + message.StatusMessage + System.Environment.NewLine);

                if (message.Events != null)
                {
                    foreach (var errorEvent in message.Events.Where(e => e.Name == "exception"))
                    {
                        if (errorEvent.Attributes != null)
                        {
                            if (errorEvent.Attributes.TryGetValue("exception.message", out var exceptionMsg))
                                tooltip.Append($"<b>Exception</b>: {exceptionMsg}" + System.Environment.NewLine);
                            if (errorEvent.Attributes.TryGetValue("exception.stacktrace", out var stackTrace))
                                tooltip.Append($"<b>Stack</b>: {stackTrace}" + System.Environment.NewLine);
                        }
                    }
                }
            }

            tooltip.AppendLine();
            // Trailing italic hint line shown under the details.
            tooltip.Append("<i>F6 to copy to clipboard</i>");

            return tooltip.ToString();
        }
    }
}
