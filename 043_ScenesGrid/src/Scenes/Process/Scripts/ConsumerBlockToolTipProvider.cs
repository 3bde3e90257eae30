/*
 * Builds the simple and detailed mouse tooltips for a consumer block from the span its
 * ConsumerBlockRichControl currently reports. Every attribute lookup falls back to an empty string
 * when the map or the key is missing. The detailed text adds instance, host, environment, a
 * colored stage, the partition key and the trace id. For errored spans it also adds the first
 * exception's stack trace, and all fields are handed to MessageTooltipText.
 */
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.UI.Tooltip.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ConsumerBlockToolTipProvider : MouseToolTipProviderControl
    {
        public ConsumerBlockRichControl Parent;

        public override bool HasSimpleToolTip => true;
        public override bool HasDetailedToolTip => true;

        public override string GetSimpleToolTip()
        {
            if (Parent.Message == null)
                return string.Empty;

            // Each read of Parent.Message sorts the recent spans again, and this method reads it
            // twice.
            var consumableType = Parent.Message.Attributes?.TryGetValue("immersive.tracked-consumable-type", out var ct) == true
                ? ct?.ToString()
                : string.Empty;
            return MessageTooltipText.Simple("Consumer", consumableType);
        }

        public override string GetDetailedToolTip()
        {
            if (Parent.Message == null)
                return string.Empty;

            // The span is read once into a local, so the later lookups all use the same span and
            // need only one sort.
            var message = Parent.Message;
            var consumableType = message.Attributes?.TryGetValue("immersive.tracked-consumable-type", out var ct) == true
                ? ct?.ToString()
                : string.Empty;
            var consumerType = message.Attributes?.TryGetValue("immersive.tracked-consumer-type", out var cot) == true
                ? cot?.ToString()
                : string.Empty;
            // Instance id and environment come from the resource attributes, not from the span's
            // own attributes.
            var instanceId = message.ResourceAttributes?.TryGetValue("service.instance.id", out var im) == true
                ? im?.ToString()
                : string.Empty;
            var environment = message.ResourceAttributes?.TryGetValue("deployment.environment", out var dep) == true
                ? dep?.ToString()
                : string.Empty;
            var stage = message.GetStage();
            // Four stages get a rich-text color tag; any other stage is shown as plain text.
            var severity = stage switch
            {
                IF.APM.Dto.Abstractions.OperationStage.Entry => $"<color=teal>{stage}</color>",
                IF.APM.Dto.Abstractions.OperationStage.Succeeded => $"<color=green>{stage}</color>",
                IF.APM.Dto.Abstractions.OperationStage.Failed => $"<color=red>{stage}</color>",
                IF.APM.Dto.Abstractions.OperationStage.Received => $"<color=orange>{stage}</color>",
                _ => stage.ToString()
            };

            var errored = message.HasError();
            string stackTrace = null;
            if (errored)
            {
                var ex = message.FirstExceptionEvent();
                // The stack trace stays null for spans without an error, and becomes empty when
                // the attribute exists with a null value.
                if (ex?.Attributes != null && ex.Attributes.TryGetValue("exception.stacktrace", out var trace))
                    stackTrace = trace?.ToString() ?? string.Empty;
            }

            return MessageTooltipText.Details(new MessageTooltipFields
            {
                ConsumableType = consumableType,
                ConsumerType = consumerType,
                InstanceId = instanceId,
                HostName = message.GetHostName(),
                Environment = environment,
                StageMarkup = severity,
                ShardKey = message.GetPartitionKey(),
                CorrelationId = message.TraceId,
                HasError = errored,
                StatusMessage = message.StatusMessage,
                StackTrace = stackTrace
            });
        }
    }
}
