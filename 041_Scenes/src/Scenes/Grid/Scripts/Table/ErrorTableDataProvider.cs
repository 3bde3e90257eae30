/*
 * Builds two periodic tables of error spans: one spans all services and reads from the scene's
 * single diagnostics receiver, and the other reads from the facility that encloses the table. Each
 * provider finds its source in OnEnable and then starts a coroutine. Through
 * WhileApplicationPlaying, the coroutine rebuilds the rows with UpdateBindings at five-second
 * intervals. FacilityFormat turns counts, durations and idle times into short cell labels, and
 * FacilityStatus ranks a facility as error, idle or active.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using YieldInstruction = UnityEngine.YieldInstruction;

namespace Scenes.Grid.Scripts.Table;

public class ErrorTableDataProvider : ServiceNavigationTableDataProviderControl
{
    /// <summary>
    /// One cached WaitForSeconds instance is handed back on every cycle, so a new one is not
    /// allocated each time.
    /// </summary>
    private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);
    private DiagnosticsReceiverControl _receiver;

    protected override void OnEnable()
    {
        base.OnEnable();
        // The receiver is looked up on every enable, so UpdateSnapShot always works against the
        // current instance.
        _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>();
        StartCoroutine(BackgroundUpdater());
    }

    private IEnumerator BackgroundUpdater()
    {
        return this.WhileApplicationPlaying(() =>
        {
            UpdateSnapShot();
            return _waitFiveSeconds;
        });
    }

    private void UpdateSnapShot()
    {
        // If no receiver was found, the table keeps its last rows.
        if (_receiver == null) return;

        Span[] recent;
        try
        {
            // Reversing before Take keeps the last RowCount spans of the sequence and lists them
            // last-first.
            recent = _receiver.RecentErrorSpans.Reverse().Take(RowCount).ToArray();
        }
        catch (Exception)
        {
            // If reading the receiver's collection throws, this cycle is skipped and the previous
            // rows stay on screen.
            return;
        }

        UpdateBindings(recent.Select(s =>
        {
            string name = s.SpanName ?? string.Empty;
            // Long names are clipped, so a 100-character name becomes its first 80 characters plus
            // "...", 83 in all.
            if (name.Length > 80) name = name[..80] + "...";

            // If the attribute is missing the key is an empty string, and if its value is null the
            // key is null, which falls back to the Guid.Empty text below.
            var partitionKey = s.ResourceAttributes != null &&
                               s.ResourceAttributes.TryGetValue("if.partition_key", out object pk)
                ? pk?.ToString()
                : string.Empty;
            var instanceId = s.ResourceAttributes != null &&
                             s.ResourceAttributes.TryGetValue("service.instance.id", out object iid)
                ? iid?.ToString()
                : string.Empty;
            var duration = FacilityFormat.FormatDurationMs(s.DurationMs);

            // The column order here must match the table's header: service, instance, end time,
            // name, duration.
            var values = new[]
            {
                s.ServiceName ?? string.Empty,
                instanceId ?? string.Empty,
                s.EndTime.ToLocalTime().ToLongTimeString(),
                name,
                duration
            };
            // Every cell in a row gets the same color, derived from the partition key, so spans
            // from one partition share a tint.
            return values.Select(v =>
                new TableContent(TableContent.GetColorFromGuid(partitionKey ?? Guid.Empty.ToString()), v));
        }));
    }
}

public class FacilityErrorTableDataProvider : TableDataProviderControl
{
    private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);
    private GenericFacilityControl _facility;

    protected override void OnEnable()
    {
        base.OnEnable();
        _facility = GetComponentInParent<GenericFacilityControl>();
        StartCoroutine(BackgroundUpdater());
    }

    private IEnumerator BackgroundUpdater()
    {
        // The first snapshot waits five seconds after enable.
        yield return _waitFiveSeconds;
        yield return this.WhileApplicationPlaying(() =>
        {
            UpdateSnapShot();
            return _waitFiveSeconds;
        });
    }

    private void UpdateSnapShot()
    {
        if (_facility == null) return;

        try
        {
            // Take comes before Reverse, so this shows the first RowCount spans of the sequence in
            // reverse order.
            var recent = _facility.RecentErrorSpans.Take(RowCount).Reverse()
                .ToList();

            UpdateBindings(recent.Select(s =>
            {
                var time = s.EndTime.ToLocalTime().ToLongTimeString();
                var name = s.SpanName ?? string.Empty;
                if (name.Length > 80) name = name[..80] + "...";
                var duration = FacilityFormat.FormatDurationMs(s.DurationMs);
                // The time and name are drawn in red, and the duration keeps the default cell
                // color.
                return new[]
                {
                    new TableContent(new Color(1f, 0.3f, 0.3f), time),
                    new TableContent(new Color(1f, 0.3f, 0.3f), name),
                    new TableContent(duration)
                };
            }));
        }
        catch (Exception)
        {
        }
    }
}

internal static class FacilityFormat
{
    public static string FormatOperationCount(long count)
    {
        if (count == 0) return string.Empty;

        var value = Interlocked.Read(ref count);

        // The comparisons are strict, so 1000 shows as "1000" while 1500 shows as "1K", and
        // integer division drops the remainder.
        return value switch
        {
            > 1000000000 => $"{value / 1000000000}B",
            > 1000000 => $"{value / 1000000}M",
            > 1000 => $"{value / 1000}K",
            _ => value.ToString()
        };
    }

    public static string FormatDurationMs(double durationMs)
    {
        // For example, 0.5 gives "<1ms", 999.9 gives "999ms", 1500 gives "1.5s" and 90000 gives
        // "1.5m".
        if (durationMs < 1d) return "<1ms";
        if (durationMs < 1000d) return $"{(int)durationMs}ms";
        if (durationMs < 60000d) return $"{durationMs / 1000d:F1}s";
        return $"{durationMs / 60000d:F1}m";
    }

    public static string FormatIdleSeconds(float idleSeconds)
    {
        // For example, 125 seconds gives "2m ago" and 7200 gives "2h ago", and every value is
        // truncated rather than rounded.
        if (idleSeconds < 1f) return "now";
        if (idleSeconds < 60f) return $"{(int)idleSeconds}s ago";
        if (idleSeconds < 3600f) return $"{(int)(idleSeconds / 60f)}m ago";
        return $"{(int)(idleSeconds / 3600f)}h ago";
    }
}

internal readonly struct FacilityStatus
{
    /// <summary>
    /// Severity orders the states: Idle is 0, Active is 1 and Error is 2.
    /// </summary>
    private static readonly FacilityStatus Active = new("Active", new Color(0.4f, 1f, 0.4f), 1);
    private static readonly FacilityStatus Idle = new("Idle", new Color(0.6f, 0.6f, 0.6f), 0);
    private static readonly FacilityStatus Error = new("Error", new Color(1f, 0.3f, 0.3f), 2);

    public readonly string Label;
    public readonly Color Color;
    public readonly int Severity;

    private FacilityStatus(string label, Color color, int severity)
    {
        Label = label;
        Color = color;
        Severity = severity;
    }

    /// <summary>
    /// An active error light takes precedence over idleness, and idleness begins once IdleSeconds
    /// reaches MaxSecondsBeforeIdle, inclusive.
    /// </summary>
    public static FacilityStatus Resolve(GenericFacilityControl facility)
    {
        if (facility.ErrorNeon != null && facility.ErrorNeon.activeSelf)
            return Error;

        if (facility.IdleSeconds >= facility.MaxSecondsBeforeIdle)
            return Idle;

        return Active;
    }
}
