using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using Scenes.Grid.Scenes.RalviTor;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    /// <summary>
    /// A table that represents the most recent errors across every service, as recorded by ADX.
    /// </summary>
    public class ErrorTableDataProvider : ServiceNavigationTableDataProviderControl
    {
        private DiagnosticsReceiverControl _receiver;
        /// <summary>
        /// Columns 0 and 1 (service and platform) act as the service link when tapped.
        /// </summary>
        private const int LastPlatformColumn = 1;
        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

        protected override void OnEnable()
        {
            base.OnEnable();

            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>();

            StartCoroutine(BackgroundUpdater());
        }

        private IEnumerator BackgroundUpdater()
        {
            // Poll every five seconds.
            return this.WhileApplicationPlaying(delegate
            {
                UpdateSnapShot();

                return _waitFiveSeconds;
            });
        }

        private void UpdateSnapShot()
        {
            if (_receiver == null)
                return;

            Span[] spans;
            try
            {
                // Reverse puts the newest error first, assuming the receiver appends in arrival
                // order; Take then keeps the newest RowCount.
                spans = _receiver.RecentErrorSpans
                    .Reverse()
                    .Take(RowCount)
                    .ToArray();
            }
            catch (Exception)
            {
                // A failed read keeps the previous rows until the next poll.
                return;
            }

            // Keyed by the span, so the same error keeps its row as the list slides
            // from one refresh to the next.
            UpdateKeyedBindings(spans.Select(s =>
            {
                // Rows are coloured by the span's partition key.
                var name = s.SpanName ?? string.Empty;
                // Names over 80 characters become 80 characters plus "...", so 83 at most.
                if (name.Length > 80)
                    name = name[..80] + "...";
                // A missing attribute map or key gives an empty string; a stored null value gives
                // null.
                var partitionKey = s.ResourceAttributes is object && s.ResourceAttributes.TryGetValue("if.partition_key", out var p) ? p?.ToString() : string.Empty;
                var platform = s.ResourceAttributes is object && s.ResourceAttributes.TryGetValue("service.instance.id", out var i) ? i?.ToString() : string.Empty;
                var duration = FacilityFormat.FormatDurationMs(s.DurationMs);

                var row = new List<string>
                {
                    $"{s.ServiceName}",
                    $"{platform}",
                    $"{s.EndTime.ToLocalTime().ToLongTimeString()}",
                    $"{name}",
                    $"{duration}"
                };

                // A null partition key falls back to the empty Guid's text, so all rows without a
                // key share one colour.
                return row.Select(v => new TableContent(TableContent.GetColorFromGuid(partitionKey ?? Guid.Empty.ToString()), v));
            }), spans);
        }

        public override void OnCellTapped(int rowIndex, int columnIndex, string rowValue)
        {
            // The service and platform columns keep the service behaviour. Any other
            // column opens the span's trace in the diagnostics cube, falling back to the
            // service behaviour.
            if (columnIndex <= LastPlatformColumn)
            {
                OnRowTapped(rowIndex, rowValue);
                return;
            }

            // The row key is the span passed to UpdateKeyedBindings, so this finds the span even
            // after rows have slid.
            var span = RowKey(rowIndex) as Span;
            var diag = this.GetSingleInstanceComponent<DiagnosticsRalviTorControl>(
                autoCreate: false, includeInactive: false);
            // The service behaviour runs when there is no span, no active cube, or the trace
            // cannot be entered.
            if (span is not null && diag is not null &&
                diag.TryEnterTrace(span.TraceId, span))
                return;

            OnRowTapped(rowIndex, rowValue);
        }
    }
}
