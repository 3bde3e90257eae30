/*
 * Supplies the simple and detailed tooltips for a publisher block. It reads the newest span from
 * PublisherBlockRichControl.Message, pulls attribute and resource-attribute values out of it, and
 * hands them to MessageTooltipText for formatting. Parent must be assigned, and both methods
 * return an empty string while there is no span.
 */
using IF.APM.Dto.Abstractions;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.UI.Tooltip.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class PublisherFacilityToolTipProvider : MouseToolTipProviderControl
    {
        public PublisherBlockRichControl Parent;
        
        /// <summary>
        /// Both kinds are always offered. An absent span is handled by returning empty text
        /// instead.
        /// </summary>
        public override bool HasSimpleToolTip => true;
        public override bool HasDetailedToolTip => true;
        
        public override string GetSimpleToolTip()
        {
            if (Parent.Message == null) return string.Empty;

            // A missing attribute map or key gives an empty string, while a key with a null value
            // gives null, which is passed on to SafeText.
            var consumableType = Parent.Message.Attributes != null
                && Parent.Message.Attributes.TryGetValue("immersive.tracked-consumable-type", out var type)
                ? type?.ToString()
                : string.Empty;

            return MessageTooltipText.Simple("Publisher", consumableType);
        }
        
        public override string GetDetailedToolTip()
        {
            if (Parent.Message == null) return string.Empty;

            // Message re-sorts the queue on every access, so it is read once and every field comes
            // from the same span.
            var message = Parent.Message;

            var consumableType = message.Attributes != null
                && message.Attributes.TryGetValue("immersive.tracked-consumable-type", out var type)
                ? type?.ToString()
                : string.Empty;

            var consumerType = message.Attributes != null
                && message.Attributes.TryGetValue("immersive.tracked-consumer-type", out var consumer)
                ? consumer?.ToString()
                : string.Empty;

            // Instance id and environment come from ResourceAttributes, not from the span's own
            // Attributes.
            var instanceId = message.ResourceAttributes != null
                && message.ResourceAttributes.TryGetValue("service.instance.id", out var instance)
                ? instance?.ToString()
                : string.Empty;

            var environment = message.ResourceAttributes != null
                && message.ResourceAttributes.TryGetValue("deployment.environment", out var env)
                ? env?.ToString()
                : string.Empty;

            var stage = message.GetStage();
            // Known stages get a colour tag. Any other stage is shown as plain text, and Details
            // appends the result without clipping.
            var stageMarkup = stage switch
            {
                OperationStage.Sent => $"<color=teal>{stage}</color>",
                OperationStage.Complete => $"<color=green>{stage}</color>",
                OperationStage.Error => $"<color=red>{stage}</color>",
                OperationStage.Received => $"<color=orange>{stage}</color>",
                _ => stage.ToString()
            };

            var hasError = message.HasError();
            // Stays null when there is no error or no stacktrace attribute, which makes Details
            // omit the Stack line. A present but null value becomes an empty string instead.
            string stackTrace = null;
            if (hasError)
            {
                var errorEvent = message.FirstExceptionEvent();
                if (errorEvent?.Attributes != null
                    && errorEvent.Attributes.TryGetValue("exception.stacktrace", out var stack))
                {
                    stackTrace = stack?.ToString() ?? string.Empty;
                }
            }

            // The shard key comes from GetPartitionKey and the correlation id from TraceId.
            return MessageTooltipText.Details(new MessageTooltipFields
            {
                ConsumableType = consumableType,
                ConsumerType = consumerType,
                InstanceId = instanceId,
                HostName = message.GetHostName(),
                Environment = environment,
                StageMarkup = stageMarkup,
                ShardKey = message.GetPartitionKey(),
                CorrelationId = message.TraceId,
                HasError = hasError,
                StatusMessage = message.StatusMessage,
                StackTrace = stackTrace
            });
        }
    }
}
