using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using Scenes.Grid.Scenes.RalviTor;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Process.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    public class FacilityLogTableDataProvider : TableDataProviderControl
    {
        // Allocate once rather than a new wrapper object every 5s.
        readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

        GenericFacilityControl _facility;

        protected override void OnEnable()
        {
            base.OnEnable();
            _facility = GetComponentInParent<GenericFacilityControl>();
            EnableRowTap = true;
            StartCoroutine(BackgroundUpdater());
        }

        IEnumerator BackgroundUpdater()
        {
            // The first refresh waits one full interval after enable.
            yield return _waitFiveSeconds;
            yield return this.WhileApplicationPlaying(() =>
            {
                UpdateSnapShot();
                return _waitFiveSeconds;
            });
        }

        void UpdateSnapShot()
        {
            if (_facility == null) return;
            try
            {
                // RecentLogs is oldest first: the newest RowCount entries, newest first.
                var logs = _facility.RecentLogs.Reverse().Take(RowCount).ToList();

                if (logs.Count == 0 && _facility.ShowsAsPhantom)
                {
                    // A phantom with no logs says so instead of showing an empty table.
                    var row = PhantomScreenRows.Message("No logs received", 3);
                    // The logs list is the row key set, so a tapped row resolves to its Log
                    // record; the message row's key is not a Log and ignores taps.
                    UpdateKeyedBindings(new[] { row.Cells }, new object[] { row.Key });
                    return;
                }

                UpdateKeyedBindings(
                    logs.Select(log =>
                    {
                        var timestamp = log.Timestamp.ToLocalTime().ToLongTimeString();
                        // Clamp before formatting: a single huge line can stall
                        // TextMeshPro while it lays that one row out. Line breaks
                        // and tabs become spaces to keep it to one line.
                        string body = log.Body != null && log.Body.Length > 1000 ? log.Body.Substring(0, 1000) : log.Body;
                        var bodyText = RichTextSafe.Text(body?.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '), 123);
                        var severity = !string.IsNullOrEmpty(log.SeverityText)
                            ? RichTextSafe.Text(log.SeverityText, 32)
                            : log.SeverityNumber.ToString();
                        // SeverityNumber 17 and above are the OpenTelemetry ERROR and FATAL
                        // ranges, so those rows turn red.
                        var color = log.SeverityNumber >= 17 ? Color.red : Color.white;
                        return new TableContent[]
                        {
                            new(color, timestamp),
                            new(color, bodyText),
                            new(color, severity),
                        };
                    }), logs);
            }
            catch (Exception)
            {
                // Swallow everything: the log buffer may change or be torn down
                // while it is being read.
            }
        }

        /// <summary>
        /// Navigate straight to the trace that produced this log.
        /// </summary>
        public override void OnRowTapped(int rowIndex, string cellValue)
        {
            var log = RowKey(rowIndex) as Log;
            var control = this.GetSingleInstanceComponent<DiagnosticsRalviTorControl>(false, false);
            if (log != null && control != null)
            {
                // A log without a trace still calls through; whether anything opens depends on
                // TryEnterTrace.
                control.TryEnterTrace(log.TraceId, null);
            }
        }
    }
}
