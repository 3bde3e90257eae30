/*
 * Builds the simple and detailed tooltip text for a publisher block from the newest span held by
 * its Parent PublisherBlockRichControl. The simple tooltip names the consumable type; the detailed
 * one assembles Unity rich text with the consumable and consumer types, the source location from
 * resource attributes, a color-coded stage, the shard key, the trace id and, for failed spans, the
 * error message and stack. Both return an empty string when Parent has no span yet. Parent must be
 * assigned before any tooltip is requested, since both methods dereference it without a check.
 */
using Scenes.Grid.Scripts;
using IF.APM.Dto.Adx.Data;
using IF.APM.Dto.Abstractions;
using IF.Unity.APM.App;
using IF.Unity.UI.Tooltip.Scripts;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class PublisherFacilityToolTipProvider : MouseToolTipProviderControl
    {
        public PublisherBlockRichControl Parent;

        /// <summary>
        /// Both flags are constant, so both tooltip kinds are offered even while their text would
        /// be empty.
        /// </summary>
        public override bool HasSimpleToolTip { get { return true; } }
        public override bool HasDetailedToolTip { get { return true; } }

        public override string GetSimpleToolTip()
        {
            if (Parent.Message == null)
            {
                return string.Empty;
            }

            // A missing attribute map, key or value all leave the type blank, giving the text
            // "Publisher of " with nothing after it.
            var consumableType = Parent.Message.Attributes != null && Parent.Message.Attributes.TryGetValue("immersive.tracked-consumable-type", out var ct) ? ct?.ToString() : string.Empty;
            return $"Publisher of {consumableType}";
        }

        public override string GetDetailedToolTip()
        {
            if (Parent.Message == null)
            {
                return string.Empty;
            }

            // Read once because every access to Message re-sorts the queue, and a concurrent
            // AddMessage could otherwise make later reads return a different span.
            var span = Parent.Message;
            var sb = new StringBuilder();
            sb.Append("<b>DETAILS</b>");
            sb.Append(System.Environment.NewLine);

            var targetConsumableType = span.Attributes != null && span.Attributes.TryGetValue("immersive.tracked-consumable-type", out var typeObj) ? typeObj?.ToString() : string.Empty;
            var targetConsumerType = span.Attributes != null && span.Attributes.TryGetValue("immersive.tracked-consumer-type", out var consumerObj) ? consumerObj?.ToString() : string.Empty;

            sb.Append($"<b>Consumable Type</b>: {targetConsumableType}{System.Environment.NewLine}");
            sb.Append($"<b>Consumer Type</b>: {targetConsumerType}{System.Environment.NewLine}");

            // Missing resource attributes become empty strings, which leaves extra spaces in the
            // location line instead of removing it.
            var src_instanceId = span.ResourceAttributes != null && span.ResourceAttributes.TryGetValue("service.instance.id", out var instanceObj) ? instanceObj?.ToString() : string.Empty;
            var src_env = span.ResourceAttributes != null && span.ResourceAttributes.TryGetValue("deployment.environment", out var envObj) ? envObj?.ToString() : string.Empty;

            sb.Append($"<b>Current Location</b>: {src_instanceId} {span.GetHostName()} {src_env}{System.Environment.NewLine}");

            var stage = span.GetStage();
            sb.Append("<b>Stage</b>: ");
            // Each known stage is wrapped in a rich-text color tag; any other value is appended as
            // plain text.
            switch (stage)
            {
                case OperationStage.Edge:
                    sb.Append($"<color=teal>{stage}</color>");
                    break;
                case OperationStage.Service:
                    sb.Append($"<color=green>{stage}</color>");
                    break;
                case OperationStage.Compute:
                    sb.Append($"<color=red>{stage}</color>");
                    break;
                case OperationStage.Storage:
                    sb.Append($"<color=orange>{stage}</color>");
                    break;
                default:
                    sb.Append(stage);
                    break;
            }

            sb.Append(System.Environment.NewLine);
            sb.Append(System.Environment.NewLine);

            sb.Append($"<b>Shard Key</b>: {span.GetPartitionKey()}{System.Environment.NewLine}");
            sb.Append($"<b>Correlation Id</b>: {span.TraceId}{System.Environment.NewLine}");
            sb.Append(System.Environment.NewLine);

            // The error block starts with an extra blank line, on top of the one already written
            // after the correlation id.
            if (span.HasError())
            {
                sb.Append(System.Environment.NewLine);
                sb.Append($"<b>Most Recent Error</b>: {span.StatusMessage}{System.Environment.NewLine}");

                // Get the first exception event and append its stack if it exists
                if (span.Events != null)
                {
                    var exceptionEvent = span.Events.FirstOrDefault(e => e.Name == "exception");
                    // Only the first event named exception is checked; a stack trace on a later
                    // exception event is not shown.
                    if (exceptionEvent?.Attributes != null && exceptionEvent.Attributes.TryGetValue("exception.stacktrace", out var stackObj))
                    {
                        sb.Append($"<b>Stack</b>: {stackObj}{System.Environment.NewLine}");
                    }
                }
            }

            sb.AppendLine();
            sb.Append("<i>F6 to copy to clipboard</i>");

            return sb.ToString();
        }
    }
}
