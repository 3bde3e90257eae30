/*
 * Builds the hover tooltip text for a span block from the span held by Parent: a short form that
 * is just the span name, and a detailed form written in rich-text bold and color tags. The
 * detailed text is appended in a fixed order: type, location, a color-coded stage, shard key and
 * correlation id, duration and lifetime, sorted tags, a GenAI summary, error and exception
 * details, and a closing copy hint. Stage, duration and lifetime come from Parent's primary
 * control when one is set. Both methods return an empty string while Parent has no message.
 */
using IF.Unity.APM.App;
using IF.Unity.UI.Tooltip.Scripts;
using System;
using System.Linq;
using System.Text;

namespace Scenes.Grid.Scenes.Trace.Scripts;

public class SpanBlockToolTipProvider : MouseToolTipProviderControl
{
    /// <summary>
    /// Must be assigned before either tooltip method runs, since both dereference it without a null
    /// check.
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

        return Parent.Message.SpanName ?? string.Empty;
    }

    public override string GetDetailedToolTip()
    {
        if (Parent.Message == null)
        {
            return string.Empty;
        }

        var model = Parent.Message;
        var sb = new StringBuilder();

        sb.Append("<b>DETAILS</b>");
        sb.Append(Environment.NewLine);
        sb.Append($"<b>Type</b>: {model.SpanName}" + Environment.NewLine);
        // The "== true" turns the null-propagated bool? into false, so a missing dictionary and a
        // missing key both give an empty string; a key stored with a null value gives null, which
        // interpolates as nothing.
        var instance = model.ResourceAttributes?.TryGetValue("service.instance.id", out var instanceValue) == true
            ? instanceValue?.ToString()
            : string.Empty;
        var env = model.ResourceAttributes?.TryGetValue("deployment.environment", out var envValue) == true
            ? envValue?.ToString()
            : string.Empty;
        // Missing parts still leave their separating spaces, so with no instance and no
        // environment the line reads ": host " around the host name.
        sb.Append($"<b>Current Location</b>: {instance} {model.GetHostName()} {env}" + Environment.NewLine);
        var primaryControl = Parent.PrimaryControl;
        // Without a primary control this falls back to the span's own stage, which has no
        // staleness check.
        var tooltipStage = primaryControl != null ? primaryControl.EffectiveStage : model.GetStage();
        sb.Append("<b>Stage</b>: ");
        // Stage values not listed below are appended without a color tag.
        switch (tooltipStage)
        {
            case IF.APM.Dto.Abstractions.OperationStage.Published:
                sb.Append($"<color=lightblue>{tooltipStage}</color>");
                break;
            case IF.APM.Dto.Abstractions.OperationStage.Received:
                sb.Append($"<color=teal>{tooltipStage}</color>");
                break;
            case IF.APM.Dto.Abstractions.OperationStage.Processed:
                sb.Append($"<color=green>{tooltipStage}</color>");
                break;
            case IF.APM.Dto.Abstractions.OperationStage.Failed:
                sb.Append($"<color=red>{tooltipStage}</color>");
                break;
            case IF.APM.Dto.Abstractions.OperationStage.Lost:
                sb.Append($"<color=orange>{tooltipStage}</color>");
                break;
            default:
                sb.Append(tooltipStage);
                break;
        }

        sb.Append(Environment.NewLine);
        sb.Append(Environment.NewLine);
        sb.Append("<b>Shard Key</b>: " + model.GetPartitionKey() + Environment.NewLine);
        sb.Append("<b>Correlation Id</b>: " + model.TraceId + Environment.NewLine);
        sb.Append(Environment.NewLine);
        // Like the stage line, these read from the primary block only when one is set.
        sb.Append($"<b>Duration</b>: {primaryControl?.ProcessTime}" + Environment.NewLine);
        sb.Append($"<b>Lifetime</b>: {primaryControl?.LifeTime}" + Environment.NewLine);

        sb.Append(Environment.NewLine);

        // All tags (sorted)
        if (model.Attributes is { Count: > 0 })
        {
            sb.Append(Environment.NewLine);
            sb.Append("<b>Tags</b>:" + Environment.NewLine);
            // Sorting by key keeps the tag list in the same order on every hover, whatever order
            // the dictionary enumerates in.
            foreach (var kv in System.Linq.Enumerable.OrderBy(model.Attributes, a => a.Key))
            {
                sb.Append($"{kv.Key}: {kv.Value}" + Environment.NewLine);
            }
        }

        // GenAI summary (if detected)
        var genai = new Process.Scripts.GenAi.GenAiCostCalculator(new Process.Scripts.GenAi.GenAiPricing()).Evaluate(model);
        if (genai.IsGenAi)
        {
            sb.Append(Environment.NewLine);
            sb.Append("<b><color=#FFD700>GenAI</color></b>" + Environment.NewLine);
            if (!string.IsNullOrEmpty(genai.Model))
            {
                sb.Append($"  Model: {genai.Model}" + Environment.NewLine);
            }

            if (!string.IsNullOrEmpty(genai.System))
            {
                sb.Append($"  Provider: {genai.System}" + Environment.NewLine);
            }

            // The line appears if either count is positive, so "0 in / 120 out" is still shown.
            if (genai.InputTokens > 0 || genai.OutputTokens > 0)
            {
                sb.Append($"  Tokens: {genai.InputTokens} in / {genai.OutputTokens} out" + Environment.NewLine);
            }

            if (genai.CostKnown)
            {
                // The "$" before the brace is literal text, and F6 gives six decimals, so 0.0004
                // prints as "Cost: $0.000400".
                sb.Append($"  <color=#FFD700>Cost: ${genai.CostUsd:F6}</color>" + Environment.NewLine);
            }
        }

        if (model.HasError())
        {
            sb.Append(Environment.NewLine);

            sb.Append("<b>Error</b>: " + model.StatusMessage + Environment.NewLine);

            // Extract exception details from events if available
            if (model.Events != null)
            {
                // Only events named exactly "exception" are used, and each one appends its own
                // message and stack lines, so several exceptions stack up in event order.
                foreach (var ev in model.Events.Where(e => e.Name == "exception"))
                {
                    if (ev.Attributes != null)
                    {
                        if (ev.Attributes.TryGetValue("exception.message", out var msg))
                        {
                            sb.Append($"<b>Exception</b>: {msg}" + Environment.NewLine);
                        }

                        if (ev.Attributes.TryGetValue("exception.stacktrace", out var st))
                        {
                            sb.Append($"<b>Stack</b>: {st}" + Environment.NewLine);
                        }
                    }
                }
            }
        }


        sb.AppendLine();
        sb.Append("<i>F6 to copy to clipboard</i>");


        return sb.ToString();
    }
}
