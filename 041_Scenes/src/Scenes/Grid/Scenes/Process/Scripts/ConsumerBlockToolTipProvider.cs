/*
 * Builds the hover text for a consumer block from the span held by its Parent control: a one-line
 * summary and a multi-line rich-text detail view. Both methods read the same Attributes key for
 * the consumable type, so the short and long forms show the same value. The detail view also pulls
 * resource attributes, host name, stage, partition key and trace id. For failed spans it adds the
 * status message and an exception stack trace. Nothing is cached, and every call rebuilds the
 * string from the current Message.
 */
using System;
using System.Linq;
using System.Text;
using IF.Unity.APM.App;
using IF.Unity.UI.Tooltip.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ConsumerBlockToolTipProvider : MouseToolTipProviderControl
    {
        public ConsumerBlockRichControl Parent;

        #region Overrides of MouseToolTipProviderControl

        public override bool HasSimpleToolTip => true;
        public override bool HasDetailedToolTip => true;

        public override string GetSimpleToolTip()
        {
            // With no span assigned yet, the tooltip is an empty string.
            if (Parent.Message == null)
                return string.Empty;
            
            var msg = Parent.Message;

            // Falls back to an empty string when Attributes is null or the key is absent. A stored
            // null value gives null, which the interpolation prints as nothing, e.g. "Consumer of
            // ".
            var consumableType =  msg.Attributes is not null && msg.Attributes.TryGetValue("immersive.tracked-consumable-type", out var value) ? value?.ToString() : string.Empty;
            
            return $"Consumer of {consumableType}";
        }

        public override string GetDetailedToolTip()
        {
            if (Parent.Message == null)
                return string.Empty;
            
            var msg = Parent.Message;
            var sb = new StringBuilder();
            
            sb.Append("<b>DETAILS</b>");
            sb.Append(Environment.NewLine);
            
            // Uses the same lookup pattern as the simple tooltip for both span attributes: a
            // missing dictionary or key yields an empty field rather than an exception.
            var consumableType =  msg.Attributes is not null && msg.Attributes.TryGetValue("immersive.tracked-consumable-type", out var value) ? value?.ToString() : string.Empty;
            var consumerType =  msg.Attributes is not null && msg.Attributes.TryGetValue("immersive.tracked-consumer-type", out var value2) ? value2?.ToString() : string.Empty;

            // These come from ResourceAttributes, the process-level metadata, not the span's own
            // Attributes. The keys use OpenTelemetry semantic convention names.
            var serviceInstanceId =  msg.ResourceAttributes is not null && msg.ResourceAttributes.TryGetValue("service.instance.id", out var value3) ? value3?.ToString() : string.Empty;
            var environment =  msg.ResourceAttributes is not null && msg.ResourceAttributes.TryGetValue("deployment.environment", out var value4) ? value4?.ToString() : string.Empty;

            sb.Append("<b>Consumable Type</b>: " + consumableType + Environment.NewLine);
            sb.Append("<b>Consumer Type</b>: " + consumerType + Environment.NewLine);
            sb.Append("<b>Current Location</b>: " + serviceInstanceId + " " + msg.GetHostName() + " " + environment + Environment.NewLine);
   
            var stage = msg.GetStage();
            sb.Append("<b>Stage</b>: ");
            // Colours the stage with TextMeshPro rich-text tags. Any stage other than these four
            // is appended by its plain name without colour.
            switch (stage)
            {
                case IF.APM.Dto.Abstractions.OperationStage.Started:
                    sb.Append($"<color=teal>{stage}</color>");
                    break;
                case IF.APM.Dto.Abstractions.OperationStage.Success:
                    sb.Append($"<color=green>{stage}</color>");
                    break;
                case IF.APM.Dto.Abstractions.OperationStage.Error:
                    sb.Append($"<color=red>{stage}</color>");
                    break;
                case IF.APM.Dto.Abstractions.OperationStage.InProgress:
                    sb.Append($"<color=orange>{stage}</color>");
                    break;
                default:
                    sb.Append(stage);
                    break;
            }
            
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);

            sb.Append("<b>Shard Key</b>: " + msg.GetPartitionKey() + Environment.NewLine);
            sb.Append("<b>Correlation Id</b>: " + msg.TraceId + Environment.NewLine);
            
            sb.Append(Environment.NewLine);
            
            // Error details are added only when HasError reports a failure. The stack line also
            // needs an event named exactly "exception" that carries an exception.stacktrace
            // attribute; otherwise only the status message appears.
            if (msg.HasError())
            {
                sb.Append(Environment.NewLine);
                sb.Append("<b>Most Recent Error</b>: " + msg.StatusMessage + Environment.NewLine);
            
                if (msg.Events != null)
                {
                    // Only the first matching exception event is used, even if the span recorded
                    // several.
                    var errorEvent = msg.Events.FirstOrDefault(e => e.Name == "exception");
                    if (errorEvent?.Attributes is not null && errorEvent.Attributes.TryGetValue("exception.stacktrace", out var message))
                    {
                        sb.Append($"<b>Stack</b>: {message}" + Environment.NewLine);
                    }
                }
            }
            
            sb.AppendLine();
            sb.Append("<i>F6 to copy to clipboard</i>");
            
            return sb.ToString();
        }
        #endregion
    }
}
