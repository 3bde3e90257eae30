/*
 * Every five seconds this shows the newest RowCount logs from the scene's single diagnostics
 * receiver, newest first. Each row is keyed by its Log object so that taps can recover it, and all
 * of a row's cells are tinted by the log's partition key. A tap on the service or instance column
 * goes to the base row navigation. A tap on any other column first tries to open the log's trace
 * and falls back to the same row tap.
 */
using System;
using System.Collections;
using System.Linq;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.RalviTor;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    public class LogTableDataProvider : ServiceNavigationTableDataProviderControl
    {
        readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);
        /// <summary>
        /// Resolved once in OnEnable; if it is null, every tick returns without touching the table.
        /// </summary>
        DiagnosticsReceiverControl _receiver;

        // The service and instance columns route through the service navigator.
        const int LastPlatformColumn = 1;

        protected override void OnEnable()
        {
            base.OnEnable();
            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>(false, true);
            StartCoroutine(BackgroundUpdater());
        }

        IEnumerator BackgroundUpdater()
        {
            // There is no leading wait, so the first fill happens right away on enable.
            return this.WhileApplicationPlaying(() =>
            {
                UpdateSnapShot();
                return _waitFiveSeconds;
            });
        }

        void UpdateSnapShot()
        {
            if (_receiver == null) return;

            // None of these are guaranteed on every OTel log record - read them
            // defensively.
            // Snapshot once: the list may change while it is being read.
            IF.APM.Dto.Adx.Data.Log[] logs;
            try
            {
                // Reverse then Take gives the newest entries first; if reading the list throws,
                // this tick is skipped and the old rows stay.
                logs = _receiver.RecentLogs.Reverse().Take(RowCount).ToArray();
            }
            catch (Exception)
            {
                return;
            }

            UpdateKeyedBindings(
                logs.Select(s =>
                {
                    var message = s.Body ?? string.Empty;
                    var severity = !string.IsNullOrEmpty(s.SeverityText) ? s.SeverityText : s.SeverityNumber.ToString();

                    // A missing attribute map or key gives an empty string; a null value gives
                    // null, and the color step below replaces that with the Guid.Empty string.
                    var partitionKey = s.ResourceAttributes != null
                                       && s.ResourceAttributes.TryGetValue("if.partition_key", out var pk)
                        ? pk?.ToString()
                        : string.Empty;

                    var instance = s.ResourceAttributes != null
                                   && s.ResourceAttributes.TryGetValue("service.instance.id", out var inst)
                        ? inst?.ToString()
                        : string.Empty;

                    // Column order matters: the service and instance columns are indices 0 and 1,
                    // which LastPlatformColumn covers in OnCellTapped.
                    return new[]
                    {
                        s.ServiceName ?? string.Empty,
                        instance ?? string.Empty,
                        s.Timestamp.ToLocalTime().ToLongTimeString(),
                        message,
                        severity,
                    }.Select(v => new TableContent(TableContent.GetColorFromGuid(partitionKey ?? Guid.Empty.ToString()), v));
                }), logs);
        }

        /// <summary>
        /// rowIndex reaches the Log key through RowKey, because the logs array was passed as the
        /// row keys.
        /// </summary>
        public override void OnCellTapped(int rowIndex, int columnIndex, string rowValue)
        {
            // The service and instance columns route the whole row.
            if (columnIndex <= LastPlatformColumn)
            {
                base.OnRowTapped(rowIndex, rowValue);
                return;
            }

            // A log that carries a trace id takes you straight to that trace;
            // one that doesn't falls through to the row tap.
            var log = RowKey(rowIndex) as IF.APM.Dto.Adx.Data.Log;
            var control = this.GetSingleInstanceComponent<DiagnosticsRalviTorControl>(false, false);
            // TryEnterTrace returning false, for example when there is no usable trace id, falls
            // through to the row tap below.
            if (log != null && control != null && control.TryEnterTrace(log.TraceId, null))
            {
                return;
            }

            base.OnRowTapped(rowIndex, rowValue);
        }
    }
}
