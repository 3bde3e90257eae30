/*
 * Builds the two hover texts for a facility from the facility control it is attached to: a
 * one-line summary and a multi-section detail block. Both read the same 60-second statistics
 * snapshot. The facility name, tags and error span names pass through FacilityTooltipText before
 * they enter the rich text. Each detailed build is stored, and ReapplyIfShowing is handed to the
 * diagnostics manager as a callback. When version history arrives later, the open tooltip is
 * rebuilt, but only if it still shows that stored text.
 */
using System.Linq;
using System.Text;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Tooltip.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;
using Scenes.Grid.Scripts.Table;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts;

/// <summary>
/// Provides simple and detailed tooltips for service facility zones.
/// Shows service stats (ops, success, latency, errors) and recent failure spans.
/// </summary>
public class FacilityToolTipProvider : MouseToolTipProviderControl
{
    /// <summary>
    /// All text is drawn from this facility; while it is null, both tooltips are empty strings.
    /// </summary>
    public GenericFacilityControl Parent;

    /// <summary>
    /// The detailed text last shown, so the history section can refresh in place when the version chips
    /// arrive after the tooltip was already open.
    /// </summary>
    private string _lastDetailed;

    private ServiceDiagnosticsManagerControl _diagnostics;
    /// <summary>
    /// Static, so it is shared by every provider and the missing-manager message is logged at most
    /// once for all of them.
    /// </summary>
    private static bool _managerMissingLogged;

    public override bool HasSimpleToolTip => true;
    public override bool HasDetailedToolTip => true;

    /// <summary>
    /// Simple tooltip shown on hover - displays service name and key metrics.
    /// </summary>
    public override string GetSimpleToolTip()
    {
        if (Parent == null)
        {
            return string.Empty;
        }

        var name = FacilityTooltipText.Name(Parent.Tags.FirstOrDefault());
        // Uses the same window that the detailed text labels as the last 60s.
        var snapshot = Parent.Statistics.GetSnapshot(60);

        // With no spans in the window, no rates are shown: the server state word is used when a
        // server look exists, otherwise idle.
        if (snapshot.TotalSpans == 0)
        {
            if (Parent.ServerLook.HasValue)
            {
                return $"{name} ({ServerNodeStateWords.StateWord(Parent.ServerLook.Value.Presentation)})";
            }

            return $"{name} (idle)";
        }

        // The error part appears only when errors exist; P0 rounds the rate to a whole percent, so
        // 0.123 reads as about twelve percent.
        var errorInfo = snapshot.TotalErrors > 0
            ? $"  |  <color=#FF4444>{snapshot.ErrorRate:P0} errors</color>"
            : "";

        return $"{name}  |  {snapshot.SpansPerSecond:F1} ops/s  |  p95 {FacilityFormat.FormatDurationMs(snapshot.P95)}{errorInfo}";
    }

    /// <summary>
    /// Detailed tooltip - displays comprehensive service metrics and recent errors.
    /// </summary>
    public override string GetDetailedToolTip()
    {
        if (Parent == null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        var name = FacilityTooltipText.Name(Parent.Tags.FirstOrDefault());
        var snapshot = Parent.Statistics.GetSnapshot(60);

        // Title
        sb.AppendLine($"<b>{name}</b>");

        if (Parent.IsInstrumented)
        {
            // Instrumented facilities show the second tag as the instance, with a dash when it is
            // absent or cleans to empty.
            var instance = Parent.Tags.Length > 1
                ? FacilityTooltipText.Tag(Parent.Tags[1])
                : string.Empty;
            sb.AppendLine($"Instance: {(instance.Length == 0 ? "—" : instance)}");
        }
        else if (Parent.Tags.Length > 1)
        {
            // Other facilities list every tag after the first, skipping any that clean to empty.
            for (var i = 1; i < Parent.Tags.Length; i++)
            {
                var value = FacilityTooltipText.Tag(PhantomPresentation.ShownTag(Parent.Tags, i));
                if (value.Length > 0)
                {
                    sb.AppendLine($"  {value}");
                }
            }
        }

        // Status section
        sb.AppendLine();
        sb.AppendLine("<b>Status</b>");
        if (Parent.ServerLook.HasValue)
        {
            sb.AppendLine("  " + ServerNodeStateWords.TooltipLine(Parent.ServerLook.Value));
        }

        // Phantoms omit the operation count.
        if (!Parent.ShowsAsPhantom)
        {
            sb.AppendLine($"  Operations: {FacilityFormat.FormatOperationCount(Parent.OperationCount)}");
        }

        sb.AppendLine($"  Last Activity: {FacilityFormat.FormatIdleSeconds(Parent.IdleSeconds)}");

        if (Parent.IsInstrumented)
        {
            var edgeManager = Parent.GetComponent<DirectedGraphEdgeManagerControl>();
            // Connections come from an edge manager on the same GameObject; without one the count
            // reads zero.
            var connections = edgeManager != null ? edgeManager.EdgeCount : 0;
            sb.AppendLine($"  Connections: {connections}");
        }

        // Performance metrics
        sb.AppendLine();
        // Latency percentiles and the error rate are printed only when the window holds spans.
        if (snapshot.TotalSpans > 0)
        {
            sb.AppendLine("<b>Performance</b> (last 60s)");
            sb.AppendLine($"  Throughput: {snapshot.SpansPerSecond:F1} ops/s ({snapshot.TotalSpans} total)");
            sb.AppendLine($"  Latency: p50={FacilityFormat.FormatDurationMs(snapshot.P50)}  p95={FacilityFormat.FormatDurationMs(snapshot.P95)}  p99={FacilityFormat.FormatDurationMs(snapshot.P99)}");

            if (snapshot.TotalErrors > 0)
            {
                sb.AppendLine($"  <color=#FF4444>Errors: {snapshot.TotalErrors} ({snapshot.ErrorRate:P1})</color>");
            }
            else
            {
                sb.AppendLine($"  Errors: 0");
            }
        }
        else
        {
            sb.AppendLine("<b>Performance</b>");
            sb.AppendLine("  No spans in last 60s");
        }

        // Recent errors section
        if (Parent.RecentErrorSpans.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"<b>Recent Errors</b> ({Parent.RecentErrorSpans.Count})");

            // Only the first three errors get a line; with five errors, three lines are written
            // and then "... and 2 more".
            foreach (var error in Parent.RecentErrorSpans.Take(3))
            {
                var errorName = FacilityTooltipText.ErrorLine(error.SpanName, FacilityFormat.FormatDurationMs(error.DurationMs));
                sb.AppendLine(errorName);
            }

            if (Parent.RecentErrorSpans.Count > 3)
            {
                sb.AppendLine($"  ... and {Parent.RecentErrorSpans.Count - 3} more");
            }
        }

        // Version history section
        var diagnostics = Diagnostics;
        if (diagnostics == null && !_managerMissingLogged)
        {
            _managerMissingLogged = true;
            Debug.Log($"Service version history: diagnostics manager not found");
        }

        // Passing ReapplyIfShowing lets the manager rebuild this text once the version chips land;
        // with no manager, the section is skipped.
        var history = diagnostics != null
            ? diagnostics.VersionHistorySectionFor(Parent.gameObject, ReapplyIfShowing)
            : string.Empty;

        if (!string.IsNullOrEmpty(history))
        {
            sb.AppendLine();
            sb.Append(history);
        }

        sb.AppendLine();
        sb.Append("<i>F6 to copy to clipboard</i>");

        // Kept so that ReapplyIfShowing can tell whether the tooltip on screen is still this one.
        _lastDetailed = sb.ToString();
        return _lastDetailed;
    }

    private ServiceDiagnosticsManagerControl Diagnostics
    {
        get
        {
            // Cached once found; while the lookup fails the field stays null, so the search
            // repeats on every access.
            if (_diagnostics == null)
            {
                _diagnostics = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false);
            }

            return _diagnostics;
        }
    }

    /// <summary>
    /// The version chips arrive after the tooltip may already be open. Rewriting the shown text when they
    /// land is what makes the content reactive rather than a snapshot taken at first hover.
    /// </summary>
    private void ReapplyIfShowing()
    {
        // The callback can fire after this component is destroyed; Unity's overloaded equality
        // makes this == null true then.
        if (this == null || Parent == null || _lastDetailed == null)
        {
            return;
        }

        var manager = this.GetSingleInstanceComponent<MouseToolTipManagerControl>(false, false);
        var showing = manager != null ? manager.DetailedMouseToolTip : null;

        // The tooltip is rebuilt only when the detailed tooltip is active and shows exactly the
        // text this provider last built, so another facility's tooltip is never overwritten.
        if (showing == null || !showing.gameObject.activeSelf || showing.TooltipValue == null
            || !string.Equals(showing.Tooltip, _lastDetailed, System.StringComparison.Ordinal))
        {
            return;
        }

        // The rebuild also resets _lastDetailed, so a later callback compares against the new
        // text.
        manager.SetDetailedTooltip(GetDetailedToolTip());
    }
}
