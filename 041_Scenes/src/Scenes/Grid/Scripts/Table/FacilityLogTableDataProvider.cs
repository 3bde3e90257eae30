/*
 * Shows the enclosing facility's recent log records as time, clipped body and severity, and draws
 * error-level records in red. The rows are refreshed every five seconds after an initial
 * five-second wait.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using YieldInstruction = UnityEngine.YieldInstruction;

namespace Scenes.Grid.Scripts.Table;

public class FacilityLogTableDataProvider : TableDataProviderControl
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
            // This takes the first RowCount records and shows them in reverse order.
            var recent = _facility.RecentLogs.Take(RowCount).Reverse().ToList();
            UpdateBindings(recent.Select(log =>
            {
                var time = log.Timestamp.ToLocalTime().ToLongTimeString();
                var body = log.Body ?? string.Empty;
                // A body is clipped to 120 characters plus "...".
                if (body.Length > 120) body = body[..120] + "...";
                // The severity text is shown when present; otherwise the numeric severity is
                // shown.
                var severity = !string.IsNullOrEmpty(log.SeverityText)
                    ? log.SeverityText
                    : log.SeverityNumber.ToString();

                // In the OpenTelemetry severity scale, 17 and above are error levels, so those
                // rows turn red.
                var color = log.SeverityNumber >= 17 ? new Color(1f, 0.3f, 0.3f) : Color.white;
                return new[]
                {
                    new TableContent(color, time),
                    new TableContent(color, body),
                    new TableContent(color, severity)
                };
            }));
        }
        catch (Exception)
        {
        }
    }
}
