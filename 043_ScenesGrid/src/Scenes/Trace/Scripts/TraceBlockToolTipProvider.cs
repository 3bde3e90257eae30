/*
 * Builds the hover tooltips for a trace block from the span its linked enrichment control exposes
 * as Message. The simple tooltip is only the span name. The detailed one is rich text with bold
 * labels and colour tags: name, location, stage, shard key, trace id, timings, attributes sorted
 * by key, and error details when the span has an error. Both return an empty string when no parent
 * or span is available.
 */
namespace Scenes.Grid.Scenes.Trace.Scripts
{
    using System.Linq;
    using System.Text;
    using IF.APM.Dto.Abstractions;
    using IF.Unity.Diagnostics.Scripts;
    using IF.Unity.UI.Tooltip.Scripts;

    public class TraceBlockToolTipProvider : MouseToolTipProviderControl
    {
        public TraceBlockEnrichmentControl Parent;

        /// <summary>
        /// Tooltips are offered whenever a parent is linked, even before it has a span; the getters
        /// then return an empty string.
        /// </summary>
        public override bool HasSimpleToolTip => Parent != null;
        public override bool HasDetailedToolTip => Parent != null;

        public override string GetSimpleToolTip()
        {
            if (Parent == null || Parent.Message == null)
                return string.Empty;

            return Parent.Message.SpanName ?? string.Empty;
        }

        public override string GetDetailedToolTip()
        {
            if (Parent == null || Parent.Message == null)
                return string.Empty;

            var span = Parent.Message;

            var sb = new StringBuilder();
            sb.Append("<b>DETAILS</b>");
            sb.Append(System.Environment.NewLine);
            sb.Append("<b>Type</b>: " + span.SpanName + System.Environment.NewLine);
            // A missing attribute dictionary or key yields an empty string, while a key holding
            // null yields null, which string concatenation also prints as nothing.
            var serviceName = span.ResourceAttributes != null && span.ResourceAttributes.TryGetValue("service.instance.id", out var serviceNameValue)
                ? serviceNameValue?.ToString()
                : string.Empty;
            var environment = span.ResourceAttributes != null && span.ResourceAttributes.TryGetValue("deployment.environment", out var environmentValue)
                ? environmentValue?.ToString()
                : string.Empty;
            // The three location parts are joined by single spaces, so absent parts leave extra
            // spaces rather than being dropped.
            sb.Append("<b>Current Location</b>: " + serviceName + " " + span.GetHostName() + " " + environment + System.Environment.NewLine);

            // Same value as the stage label; falls back to the span's own stage when no primary control is set.
            TraceBlockControl primaryControl = this.Parent.PrimaryControl;
            OperationStage stage = primaryControl != null
                                       ? primaryControl.EffectiveStage
                                       : span.GetStage();
            sb.Append("<b>Stage</b>: ");
            // NotSent and Draft share light blue, Received is green, Failed red and Lost amber;
            // any other stage is written as its plain enum name.
            switch (stage)
            {
                case OperationStage.NotSent:
                    sb.Append(string.Format("<color=lightblue>{0}</color>", stage));
                    break;
                case OperationStage.Draft:
                    sb.Append(string.Format("<color=lightblue>{0}</color>", stage));
                    break;
                case OperationStage.Received:
                    sb.Append(string.Format("<color=green>{0}</color>", stage));
                    break;
                case OperationStage.Failed:
                    sb.Append(string.Format("<color=red>{0}</color>", stage));
                    break;
                case OperationStage.Lost:
                    sb.Append(string.Format("<color=#E3A83B>{0}</color>", stage));
                    break;
                default:
                    sb.Append(stage);
                    break;
            }
            sb.Append(System.Environment.NewLine);
            sb.Append(System.Environment.NewLine);
            sb.Append("<b>Shard Key</b>: " + span.GetPartitionKey() + System.Environment.NewLine);
            sb.Append("<b>Correlation Id</b>: " + span.TraceId + System.Environment.NewLine);
            sb.Append(System.Environment.NewLine);

            // Duration is the primary control's process time and Lifetime its LifeTime, both
            // formatted with the default TimeSpan ToString.
            sb.Append(string.Format("<b>Duration</b>: {0}", Parent.PrimaryControl.ProcessTime) + System.Environment.NewLine);
            sb.Append(string.Format("<b>Lifetime</b>: {0}", Parent.PrimaryControl.LifeTime) + System.Environment.NewLine);
            sb.Append(System.Environment.NewLine);

            if (span.Attributes != null && span.Attributes.Count > 0)
            {
                sb.Append(System.Environment.NewLine);
                sb.Append("<b>Tags</b>:" + System.Environment.NewLine);
                // Sorting by key keeps the tag list in the same order on every hover, whatever
                // order the dictionary enumerates in.
                foreach (var item in span.Attributes.OrderBy(a => a.Key))
                    sb.Append(string.Format("{0}: {1}", item.Key, item.Value) + System.Environment.NewLine);
            }

            // The error block appears only when the span reports an error; it starts with the
            // span's status message.
            if (span.HasError())
            {
                sb.Append(System.Environment.NewLine);
                sb.Append("<b>Error</b>: " + span.StatusMessage + System.Environment.NewLine);

                // Only non-null events whose name counts as an exception event are used, and each
                // one adds its message and stack trace lines only when those attributes exist.
                if (span.Events != null)
                    foreach (var ev in span.Events.Where(e => e != null && e.Name.IsExceptionEvent()))
                    {
                        if (ev.Attributes == null)
                            continue;

                        if (ev.Attributes.TryGetValue("exception.message", out var msg))
                            sb.Append(string.Format("<b>Exception</b>: {0}", msg) + System.Environment.NewLine);

                        if (ev.Attributes.TryGetValue("exception.stacktrace", out var st))
                            sb.Append(string.Format("<b>Stack</b>: {0}", st) + System.Environment.NewLine);
                    }
            }

            // The closing hint line is appended last, after a blank line.
            sb.AppendLine();
            sb.Append("<i>F6 to copy to clipboard</i>");

            return sb.ToString();
        }
    }
}
