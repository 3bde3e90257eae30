/*
 * Produces the hover text for a facility from its GenericFacilityControl: a one-line summary of
 * the last 60 seconds and a longer rich-text report. Both use Tags[0] as the display name, falling
 * back to "Unknown", and read a 60-second statistics snapshot. The report branches on
 * IsInstrumented to decide whether to show an instance id, an edge count and recent error spans.
 * All figures are read live from Parent on each call.
 */
using System.Linq;
using System.Text;
using IF.Unity.UI.Tooltip.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scripts.Table;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class FacilityToolTipProvider : MouseToolTipProviderControl
    {
        public GenericFacilityControl Parent;

        #region Overrides of MouseToolTipProviderControl

        public override bool HasSimpleToolTip => true;
        public override bool HasDetailedToolTip => true;

        public override string GetSimpleToolTip()
        {
            if (Parent == null)
                return string.Empty;

            var name = Parent.Tags.FirstOrDefault() ?? "Unknown";
            var snapshot = Parent.Statistics.GetSnapshot(windowSeconds: 60);

            // With no spans in the window, the summary reports only idle and skips throughput and
            // latency figures that would have nothing behind them.
            if (snapshot.TotalSpans == 0)
                return $"{name} (idle)";

            // P0 rounds the error rate to a whole percent. The suffix is left out entirely when
            // there were no errors.
            var errorSuffix = snapshot.TotalErrors > 0
                ? $"  |  <color=#FF4444>{snapshot.ErrorRate:P0} errors</color>"
                : "";

            return $"{name}  |  {snapshot.SpansPerSecond:F1} ops/s  |  p95 {FacilityFormat.FormatDurationMs(snapshot.P95)}{errorSuffix}";
        }

        public override string GetDetailedToolTip()
        {
            if (Parent == null)
                return string.Empty;

            var sb = new StringBuilder();
            var name = Parent.Tags.FirstOrDefault() ?? "Unknown";
            var snapshot = Parent.Statistics.GetSnapshot(windowSeconds: 60);

            sb.AppendLine($"<b>{name}</b>");

            if (Parent.IsInstrumented)
            {
                // Tags[1] is the instance ID for instrumented facilities
                var instanceName = Parent.Tags.Length > 1 ? Parent.Tags[1] : "—";
                sb.AppendLine($"Instance: {instanceName}");
            }
            else if (Parent.Tags.Length > 1)
            {
                // Uninstrumented peers list every tag after the name, one per line, and skip empty
                // entries.
                for (var i = 1; i < Parent.Tags.Length; i++)
                {
                    if (!string.IsNullOrEmpty(Parent.Tags[i]))
                        sb.AppendLine($"  {Parent.Tags[i]}");
                }
            }

            sb.AppendLine();
            sb.AppendLine("<b>Status</b>");
            sb.AppendLine($"  Operations: {FacilityFormat.FormatOperationCount(Parent.OperationCount)}");
            sb.AppendLine($"  Last Activity: {FacilityFormat.FormatIdleSeconds(Parent.IdleSeconds)}");

            if (Parent.IsInstrumented)
            {
                // The edge count comes from a DirectedGraphEdgeManagerControl on the same
                // GameObject. It shows 0 when that component is absent.
                var edgeManager = Parent.GetComponent<DirectedGraphEdgeManagerControl>();
                var activeEdgeCount = edgeManager != null ? edgeManager.EdgeCount : 0;
                sb.AppendLine($"  Connections: {activeEdgeCount}");
            }

            sb.AppendLine();
            // Latency and error lines appear only when the window holds spans; otherwise a single
            // no-spans line stands in.
            if (snapshot.TotalSpans > 0)
            {
                sb.AppendLine("<b>Performance</b> (last 60s)");
                sb.AppendLine($"  Throughput: {snapshot.SpansPerSecond:F1} ops/s ({snapshot.TotalSpans} total)");
                sb.AppendLine($"  Latency: p50={FacilityFormat.FormatDurationMs(snapshot.P50)}  p95={FacilityFormat.FormatDurationMs(snapshot.P95)}  p99={FacilityFormat.FormatDurationMs(snapshot.P99)}");

                if (snapshot.TotalErrors > 0)
                    sb.AppendLine($"  <color=#FF4444>Errors: {snapshot.TotalErrors} ({snapshot.ErrorRate:P1})</color>");
                else
                    sb.AppendLine($"  Errors: 0");
            }
            else
            {
                sb.AppendLine("<b>Performance</b>");
                sb.AppendLine("  No spans in last 60s");
            }
            
            if (Parent.IsInstrumented && Parent.RecentErrorSpans.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"<b>Recent Errors</b> ({Parent.RecentErrorSpans.Count})");
                // A ConcurrentQueue enumerates oldest first, so these are the three oldest
                // retained errors. GenericFacilityControl caps the queue at 50, so the remainder
                // line reports at most 47 more.
                foreach (var span in Parent.RecentErrorSpans.Take(3))
                {
                    var spanName = span.SpanName ?? "unknown";
                    // Long span names are cut to 50 characters plus an ellipsis, e.g. a
                    // 70-character name shows as 53 characters.
                    if (spanName.Length > 50)
                        spanName = spanName.Substring(0, 50) + "...";
                    sb.AppendLine($"  <color=#FF4444>{spanName}</color> ({FacilityFormat.FormatDurationMs(span.DurationMs)})");
                }
                if (Parent.RecentErrorSpans.Count > 3)
                    sb.AppendLine($"  ... and {Parent.RecentErrorSpans.Count - 3} more");
            }

            sb.AppendLine();
            sb.Append("<i>F6 to copy to clipboard</i>");

            return sb.ToString();
        }
        #endregion
    }
}
