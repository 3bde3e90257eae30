/*
 * Keeps the latest span per service name and shows these records as table rows. A span is skipped
 * if it is a replay or producer span or has no service name; otherwise it overwrites its service's
 * record in a concurrent dictionary. A coroutine started on enable runs every five seconds while
 * the application plays. Each pass drops records older than fifteen minutes, then rebinds the
 * newest RowCount records to the table, coloured by partition key.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using IF.APM.Dto.Adx.Data;
using IF.APM.OpenTelemetry.Conventions;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    public class ConsumerTableDataProvider : TableDataProviderControl
    {
        /// <summary>
        /// Keyed by full service name, so the table shows at most one row per service.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConsumerStatus> _statuses = new ConcurrentDictionary<string, ConsumerStatus>();
        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5);
        private DiagnosticsReceiverControl _receiver;

        protected override void OnEnable()
        {
            base.OnEnable();

            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>(SearchIncludeInactive);
            _receiver.SpanReceived.Subscribe(OnSpanReceived).DisposeWith(this);
            StartCoroutine(BackgroundUpdater());
        }

        private void OnSpanReceived([NotNull] Span message)
        {
            if (message.IsReplay())
                return;

            try
            {
                if (message.IsProducer())
                    return;

                if (string.IsNullOrWhiteSpace(message.ServiceName))
                    return;

                var machineName = message.GetHostName();
                var partitionKey = message.GetPartitionKey();

                // Both factories build the same record from this span, so the last span received
                // for a service replaces the stored one even if its start time is earlier.
                _statuses.AddOrUpdate(message.ServiceName,
                    cid => new ConsumerStatus
                    {
                        ShardKey = partitionKey,
                        DateTime = message.StartTime,
                        ConsumerType = GetShortName(message.ServiceName),
                        MachineName = machineName,
                    },
                    (cid, correlationStatus) => new ConsumerStatus
                    {
                        ShardKey = partitionKey,
                        DateTime = message.StartTime,
                        ConsumerType = GetShortName(message.ServiceName),
                        MachineName = machineName,
                    });
            }
            catch (Exception ex)
            {
                // The span is logged and dropped, and the stored records stay as they were.
                Debug.LogException(ex);
            }
        }

        private IEnumerator BackgroundUpdater()
        {
            return this.WhileApplicationPlaying(() =>
            {
                // Pruning runs before the snapshot, so expired services never reach the table.
                Prune();
                UpdateSnapShot();

                return _waitFiveSeconds;
            });
        }

        private void Prune()
        {
            // Keys are copied to a list before any removal. A record whose time is null compares
            // false here and is kept.
            _statuses.Where(s => s.Value.DateTime < DateTime.UtcNow - TimeSpan.FromMinutes(15))
                .Select(s => s.Key).ToList().ForEach(sc => { _statuses.TryRemove(sc, out _); });
        }

        private void UpdateSnapShot()
        {
            ConsumerStatus[] sf;
            try
            {
                // Newest first, with ties broken by short consumer name; only the first RowCount
                // records become rows.
                sf = _statuses.OrderByDescending(s => s.Value.DateTime).ThenBy(s => s.Value.ConsumerType).Select(s => s.Value)
                    .Take(RowCount).ToArray();
            }
            catch (Exception)
            {
                // On failure this pass is skipped, and the table keeps its previous rows until the
                // next pass five seconds later.
                return;
            }

            UpdateBindings(sf.ToList().Select(s =>
            {
                var rowData = new List<string>
                {
                    s.ConsumerType,
                    s.MachineName,
                    s.DateTime?.ToLocalTime().ToLongTimeString()
                };

                // Every cell of a row gets the same colour, derived from the shard key, or from
                // the empty GUID's text when the key is null.
                return rowData.Select(v => new TableContent(TableContent.GetColorFromGuid(s.ShardKey ?? Guid.Empty.ToString()), v));
            }));
        }

        private string GetShortName(string longName)
        {
            // Return the last value separated by .
            if (!string.IsNullOrWhiteSpace(longName))
            {
                // For example "A.B.OrderConsumer" yields "OrderConsumer", and a name without dots
                // is returned whole.
                var split = longName.Split('.');
                return split.Last();
            }

            return string.Empty;
        }

        private class ConsumerStatus
        {
            public string ShardKey { get; set; }
            public DateTime? DateTime { get; set; }
            public string ConsumerType { get; set; }
            public string MachineName { get; set; }
        }
    }
}
