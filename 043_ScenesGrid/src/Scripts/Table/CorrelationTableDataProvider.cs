/*
 * Groups non-replay spans by trace id and shows, for each trace, a span count and the latest time
 * and host seen at each stage. Each span is classed as published, processed or failed. It is
 * counted in _counts and written into a per-trace dictionary of stage records in _statuses; both
 * maps use the trace id as key and are pruned together. A coroutine started on enable runs every
 * five seconds while the application plays. Each pass removes traces with no stage newer than one
 * minute, then rebinds the RowCount most recently active traces to the table.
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
    public class CorrelationTableDataProvider : TableDataProviderControl
    {
        /// <summary>
        /// For each trace id, Item1 is the number of spans received; Item2 starts at zero and the
        /// update carries it over unchanged.
        /// </summary>
        private readonly ConcurrentDictionary<string, Tuple<int, int>> _counts = new ConcurrentDictionary<string, Tuple<int, int>>();

        /// <summary>
        /// Maps trace id to stage key to the latest record for that stage, so each trace holds at
        /// most three stage entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, CorrelationStatus>> _statuses = new ConcurrentDictionary<string, ConcurrentDictionary<string, CorrelationStatus>>();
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
                // A span with no trace id is grouped under the empty string together with every
                // other such span.
                var correlationId = message.TraceId ?? string.Empty;
                var machineName = message.GetHostName();
                var partitionKey = message.GetPartitionKey();

                string stageKey;
                // The error check comes first, so a failed producer span is filed as failed. The
                // digit after "B:" sets the order in which stages appear in a row.
                if (message.HasError())
                {
                    stageKey = "B:3Failed";
                }
                else if (message.IsProducer())
                {
                    stageKey = "B:0Published";
                }
                else
                {
                    stageKey = "B:2Processed";
                }

                // Track number of spans received for the trace
                _counts.AddOrUpdate(correlationId,
                    cid => new Tuple<int, int>(1, 0),
                    (cid, tuple) => new Tuple<int, int>(tuple.Item1 + 1, tuple.Item2));

                // Track latest time each stage was seen
                _statuses.AddOrUpdate(correlationId,
                    cid =>
                    {
                        var dict = new ConcurrentDictionary<string, CorrelationStatus>();
                        dict.TryAdd(stageKey,
                            new CorrelationStatus
                            {
                                ShardKey = partitionKey,
                                DateTime = message.StartTime,
                                ConsumableType = GetShortName(message.SpanName),
                                MachineName = machineName,
                            });
                        return dict;
                    },
                    (cid, correlationStatus) =>
                    {
                        // The stage record is replaced outright by this span's data, so each stage
                        // shows the last span received for it.
                        correlationStatus.AddOrUpdate(stageKey,
                            new CorrelationStatus
                            {
                                ShardKey = partitionKey, 
                                DateTime = message.StartTime, 
                                ConsumableType = GetShortName(message.SpanName),
                                MachineName = machineName,
                            }, 
                            (stage, status) => new CorrelationStatus {
                                ShardKey = partitionKey, 
                                DateTime = message.StartTime, 
                                ConsumableType = GetShortName(message.SpanName),
                                MachineName = machineName,
                            });
                        return correlationStatus;
                    });
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        private IEnumerator BackgroundUpdater()
        {
            return this.WhileApplicationPlaying(() =>
            {
                Prune();
                UpdateSnapShot();

                return _waitFiveSeconds;
            });
        }

        private void Prune()
        {
            // A trace's age is its newest stage time. Max skips null times, and a trace whose
            // times are all null compares false and is kept. Both maps are cleared for the same
            // key, so counts do not outlive their trace.
            _statuses.Where(s => s.Value.Max(d => d.Value.DateTime) < DateTime.UtcNow - TimeSpan.FromMinutes(1))
                .Select(s => s.Key).ToList().ForEach(scid =>
                {
                    _statuses.TryRemove(scid, out _);
                    _counts.TryRemove(scid, out _);
                });
        }

        private void UpdateSnapShot()
        {
            KeyValuePair<string, ConcurrentDictionary<string, CorrelationStatus>>[] statuses;
            try
            {
                // Traces are ranked by the same newest-stage time used for pruning, and only
                // RowCount of them become rows.
                statuses = _statuses
                    .OrderByDescending(s => s.Value.Max(d => d.Value.DateTime))
                    .Take(RowCount).ToArray();
            }
            catch (Exception)
            {
                // Yes exception handling, because just don't want to spin up multi-thread solution to this
                return;
            }
            UpdateBindings(statuses.ToList().Select(s =>
            {
                var correlationId = s.Key;
                // Sorting the stage keys puts "B:0Published" before "B:2Processed" before
                // "B:3Failed". For a trace with processed and failed stages, the first record is
                // the processed one, and it supplies the type column and the row colour.
                var orderedStatus = s.Value.OrderBy(s2 => s2.Key).ToArray();
                var firstConsumable = orderedStatus.First().Value;
                var consumableType = firstConsumable.ConsumableType;

                // If the count is missing, both count cells become null.
                _counts.TryGetValue(s.Key, out var count);

                var rowData = new List<string>
                {
                    correlationId,
                    count?.Item1.ToString(),
                    count?.Item2.ToString(),
                    consumableType
                };

                // Each stage adds one cell such as "B:2Processed:host@time", so rows differ in
                // length by the number of stages seen.
                rowData.AddRange(orderedStatus.Select(s2 => s2.Key + ":" + s2.Value.MachineName + "@" + s2.Value.DateTime?.ToLocalTime().ToLongTimeString()));
                return rowData.Select(v => new TableContent(TableContent.GetColorFromGuid(firstConsumable.ShardKey ?? Guid.Empty.ToString()), v));
            }));
        }

        private string GetShortName(string longName)
        {
            // Return the last value separated by .
            if (!string.IsNullOrWhiteSpace(longName))
            {
                var split = longName.Split('.');
                return split.Last();
            }
            return string.Empty;
        }

        private class CorrelationStatus
        {
            public string ShardKey { get; set; }
            public DateTime? DateTime { get; set; }
            public string ConsumableType { get; set; }
            public string MachineName { get; set; }
        }
    }
}
