using System;
using System.Collections;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using Scenes.Grid.Scenes.RalviTor;
using Scenes.Grid.Scenes.Process.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    /// <summary>
    /// A table that represents the most recent errors of the facility it sits under.
    /// </summary>
    public class FacilityErrorTableDataProvider : TableDataProviderControl
    {
        private GenericFacilityControl _facility;
        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

        protected override void OnEnable()
        {
            base.OnEnable();

            // Looked up on every enable, so a table moved under another facility follows it.
            _facility = GetComponentInParent<GenericFacilityControl>();

            // A tapped row opens that error's trace.
            EnableRowTap = true;

            StartCoroutine(BackgroundUpdater());
        }

        private IEnumerator BackgroundUpdater()
        {
            // Give the diagnostics receiver time to populate the cache first.
            yield return _waitFiveSeconds;

            // Poll every five seconds.
            yield return this.WhileApplicationPlaying(delegate
            {
                UpdateSnapShot();

                return _waitFiveSeconds;
            });
        }

        private void UpdateSnapShot()
        {
            if (_facility == null)
                return;

            try
            {
                if (_facility.ShowsAsPhantom)
                {
                    // A phantom facility shows the errors its senders saw, keyed by row.
                    var callers = _facility.ReadSenders();
                    // No senders means no rows yet; the table keeps what it shows.
                    if (callers is null)
                        return;

                    var rows = PhantomScreenRows.Errors(callers, _facility.IsQueuePhantom, RowCount);

                    UpdateKeyedBindings(
                        rows.Select(r => r.Cells),
                        rows.Select(r => r.Key));

                    return;
                }

                // Spans of calls that failed against this facility are merged with its
                // own errors, newest first.
                var failed = _facility.ReadSenders()?.FailedCalls.Select(f => f.Span).Where(s => s is not null).ToList();
                // When failed calls exist the lists are merged and sorted newest first; otherwise
                // the facility's own (oldest-first) spans are reversed, newest first.
                var spans = failed is { Count: > 0 }
                    ? _facility.RecentErrorSpans.Concat(failed)
                        .OrderByDescending(s => s.EndTime).Take(RowCount).ToList()
                    : _facility.RecentErrorSpans.Reverse().Take(RowCount).ToList();

                // Keyed by the span, so the same error keeps its row from one refresh
                // to the next.
                UpdateKeyedBindings(spans.Select(s =>
                {
                    var time = s.EndTime.ToLocalTime().ToLongTimeString();
                    // Caps the name at 83 characters, in step with the 80 plus "..." used by the
                    // all-services table.
                    var name = RichTextSafe.Text(s.SpanName, 83);
                    var duration = FacilityFormat.FormatDurationMs(s.DurationMs);

                    return new[]
                    {
                        new TableContent(new Color(1f, 0.3f, 0.3f), time),
                        new TableContent(new Color(1f, 0.3f, 0.3f), name),
                        new TableContent(duration)
                    };
                }), spans);
            }
            catch (Exception)
            {
                // Retried on the next poll.
            }
        }

        /// <summary>
        /// Opens the tapped error's trace in the diagnostics cube.
        /// </summary>
        public override void OnRowTapped(int rowIndex, string cellValue)
        {
            // A tap does nothing when the row has no span or no active diagnostics cube.
            var span = RowKey(rowIndex) as Span;
            var diag = this.GetSingleInstanceComponent<DiagnosticsRalviTorControl>(
                autoCreate: false, includeInactive: false);
            if (span is not null && diag is not null)
                diag.TryEnterTrace(span.TraceId, span);
        }
    }
}
