/*
 * Builds the hover text for a span block from the Span held in Parent.Message. The simple tooltip
 * is just the span name. The detailed tooltip is a rich-text string with bold and colour tags that
 * lists, in order: type, location, stage, shard key, correlation id, duration and lifetime, the
 * sorted tags, any GenAI model and cost data, and any error or exception details. Stage, duration
 * and lifetime come from Parent.PrimaryControl when one exists. Parent must be assigned before
 * either tooltip is requested, because both methods dereference it.
 */
using System;
using System.Linq;
using System.Text;
using IF.Unity.UI.Tooltip.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.GenAi;
using IF.Unity.Diagnostics.Scripts;
using IF.APM.Dto;
using IF.APM.Dto.Adx.Data;
using IF.APM.Dto.Abstractions;

namespace Scenes.Grid.Scenes.Trace.Scripts;

public class SpanBlockToolTipProvider : MouseToolTipProviderControl
{
    /// <summary>
    /// Supplies both the Span being described and the primary block whose stage, process time and
    /// lifetime appear in the detailed text.
    /// </summary>
    public SpanBlockEnrichmentControl Parent;

    public override bool HasSimpleToolTip => true;

    public override bool HasDetailedToolTip => true;

    public override string GetSimpleToolTip()
    {
        if (Parent.Message == null)
        {
            return string.Empty;
        }

        // A span with no name yields an empty tooltip rather than null.
        return Parent.Message.SpanName ?? string.Empty;
    }

    public override string GetDetailedToolTip()
    {
        if (Parent.Message == null)
        {
            return string.Empty;
        }

        Span span = Parent.Message;
        StringBuilder text = new StringBuilder();
        text.Append("<b>DETAILS</b>");
        text.Append(Environment.NewLine);
        text.Append("<b>Type</b>: " + span.SpanName + Environment.NewLine);

        // If ResourceAttributes is null or lacks the key, the comparison with true fails and an
        // empty string is used; if the key exists with a null value, host becomes null and
        // interpolates as nothing.
        string host = span.ResourceAttributes?.TryGetValue("service.instance.id", out var h) == true ? h?.ToString() : String.Empty;
        string venue = span.ResourceAttributes?.TryGetValue("deployment.environment", out var v) == true ? v?.ToString() : String.Empty;

        // The three location parts are joined with single spaces, so a missing part leaves extra
        // spaces rather than a label.
        text.Append($"<b>Current Location</b>: {host} {span.GetHostName()} {venue}" + Environment.NewLine);
        SpanBlockControl block = Parent.PrimaryControl;
        // A block's EffectiveStage can report Lost for a stale, unfinished trace, while
        // span.GetStage reflects only this span's own data.
        OperationStage stage = block != null ? block.EffectiveStage : span.GetStage();
        text.Append("<b>Stage</b>: ");
        // Published and Processing share light blue, Lost uses a hex colour, and any stage not
        // listed is appended as its plain enum name with no colour tag.
        switch (stage)
        {
            case OperationStage.Published:
            case OperationStage.Processing:
                text.Append($"<color=lightblue>{stage}</color>");
                break;

            case OperationStage.Processed:
                text.Append($"<color=green>{stage}</color>");
                break;

            case OperationStage.Failed:
                text.Append($"<color=red>{stage}</color>");
                break;

            case OperationStage.Lost:
                text.Append($"<color=#E3A83B>{stage}</color>");
                break;

            default:
                text.Append(stage);
                break;
        }

        text.Append(Environment.NewLine);
        text.Append(Environment.NewLine);
        text.Append("<b>Shard Key</b>: " + span.GetPartitionKey() + Environment.NewLine);
        text.Append("<b>Correlation Id</b>: " + span.TraceId + Environment.NewLine);
        text.Append(Environment.NewLine);
        // Like the stage lookup above, these read from the primary block only when one exists.
        text.Append($"<b>Duration</b>: {block?.ProcessTime}" + Environment.NewLine);
        text.Append($"<b>Lifetime</b>: {block?.LifeTime}" + Environment.NewLine);
        text.Append(Environment.NewLine);

        // Tags with sorting
        if (span.Attributes != null && span.Attributes.Count > 0)
        {
            text.Append(Environment.NewLine);
            text.Append("<b>Tags</b>:" + Environment.NewLine);
            // Sort and display
            foreach (var tag in span.Attributes.OrderBy(a => a.Key))
            {
                text.Append($"{tag.Key}: {tag.Value}" + Environment.NewLine);
            }
        }

        // GenAI fields, if present
        var genAi = new GenAiCostCalculator(new GenAiPricing()).Evaluate(span);
        if (genAi.IsGenAi)
        {
            text.Append(Environment.NewLine);
            text.Append("<b><color=#FFD700>GenAI</color></b>" + Environment.NewLine);
            if (!string.IsNullOrEmpty(genAi.Model))
                text.Append("  Model: " + genAi.Model + Environment.NewLine);
            if (!string.IsNullOrEmpty(genAi.System))
                text.Append("  Provider: " + genAi.System + Environment.NewLine);
            // The token line appears if either count is positive; for example, 120 in and 0 out
            // prints "120 in / 0 out".
            if (genAi.InputTokens > 0 || genAi.OutputTokens > 0)
                text.Append($"  Tokens: {genAi.InputTokens} in / {genAi.OutputTokens} out" + Environment.NewLine);
            // F6 formatting keeps six decimals, so a cost of 0.0012 prints as "$0.001200".
            if (genAi.CostKnown)
                text.Append($"  <color=#FFD700>Cost: ${genAi.CostUsd:F6}</color>" + Environment.NewLine);
        }

        // Error info
        if (span.HasError())
        {
            text.Append(Environment.NewLine);
            text.Append("<b>Error</b>: " + span.StatusMessage + Environment.NewLine);
            if (span.Events != null)
            {
                // Only non-null events whose name passes IsExceptionEvent are used, and each one
                // can add its own Exception and Stack lines, so several exceptions produce several
                // pairs.
                foreach (var ev in span.Events.Where(e => e != null && e.Name.IsExceptionEvent()))
                {
                    if (ev.Attributes != null)
                    {
                        if (ev.Attributes.TryGetValue("exception.message", out var msg))
                            text.Append($"<b>Exception</b>: {msg}" + Environment.NewLine);
                        if (ev.Attributes.TryGetValue("exception.stacktrace", out var stack))
                            text.Append($"<b>Stack</b>: {stack}" + Environment.NewLine);
                    }
                }
            }
        }

        text.AppendLine();
        // The footer hint is always appended, even when no tags, GenAI or error sections were
        // written.
        text.Append("<i>F6 to copy to clipboard</i>");
        return text.ToString();
    }
}
