/*
 * Fills a table with recent log records from the scene's single diagnostics receiver, across all
 * services. A coroutine started in OnEnable rebuilds the rows through WhileApplicationPlaying
 * every five seconds, without an initial delay.
 */
using System;
using System.Collections;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using YieldInstruction = UnityEngine.YieldInstruction;

namespace Scenes.Grid.Scripts.Table;

public class LogTableDataProvider : ServiceNavigationTableDataProviderControl
{
    private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);
    private DiagnosticsReceiverControl _receiver;

    protected override void OnEnable()
    {
        base.OnEnable();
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
        if (_receiver == null) return;

        Log[] recent;
        try
        {
            // Reversing before Take keeps the last RowCount records of the sequence, listed
            // last-first.
            recent = _receiver.RecentLogs.Reverse().Take(RowCount).ToArray();
        }
        catch (Exception)
        {
            // If reading the collection throws, this cycle is skipped and the old rows remain.
            return;
        }

        UpdateBindings(recent.Select(s =>
        {
            var body = s.Body ?? string.Empty;
            var severity = !string.IsNullOrEmpty(s.SeverityText) ? s.SeverityText : s.SeverityNumber.ToString();

            // A missing attribute gives an empty key, and a null attribute value falls back to the
            // Guid.Empty text when the color is chosen.
            var partitionKey = s.ResourceAttributes != null &&
                               s.ResourceAttributes.TryGetValue("if.partition_key", out object pk)
                ? pk?.ToString()
                : string.Empty;
            var instanceId = s.ResourceAttributes != null &&
                             s.ResourceAttributes.TryGetValue("service.instance.id", out object iid)
                ? iid?.ToString()
                : string.Empty;

            // The body is not clipped here, unlike in the facility log table.
            var values = new[]
            {
                s.ServiceName ?? string.Empty,
                instanceId ?? string.Empty,
                s.Timestamp.ToLocalTime().ToLongTimeString(),
                body,
                severity
            };
            // Every cell in a row shares the color derived from the partition key.
            return values.Select(v =>
                new TableContent(TableContent.GetColorFromGuid(partitionKey ?? Guid.Empty.ToString()), v));
        }));
    }
}
