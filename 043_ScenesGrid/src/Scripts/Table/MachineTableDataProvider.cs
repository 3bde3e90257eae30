/*
 * Keeps a table of machines that recently sent diagnostics spans, with one row per host and
 * service instance. Enabling the component subscribes to the receiver's span stream and starts a
 * coroutine. Each live span replaces its machine's entry in a concurrent dictionary. Every five
 * seconds the coroutine drops stale entries and pushes a sorted, row-limited snapshot to the table
 * bindings. The span callback and the coroutine share that dictionary, so a snapshot that fails
 * while enumerating is skipped rather than allowed to throw.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using IF.APM.Dto.Adx.Data;
using UnityEngine;

namespace Scenes.Grid.Scripts.Table
{
    public class MachineTableDataProvider
        : TableDataProviderControl
    {
        protected override void OnEnable()
        {
            base.OnEnable();

            _receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>();
            _receiver.SpanReceived.Subscribe(OnSpanReceived).DisposeWith(this);

            StartCoroutine(BackgroundUpdater());
        }

        private void OnSpanReceived(Span message)
        {
            // Replayed spans are ignored, so only live traffic updates the table.
            if (message.IsReplay())
                return;

            try
            {
                var hostName = message.GetHostName();
                // A missing attribute gives an empty string and a present attribute with a null
                // value gives null. Both become an empty segment in the key, so host web1 with no
                // instance id is keyed as "web1-".
                var instanceId = message.ResourceAttributes is not null &&
                                 message.ResourceAttributes.TryGetValue("service.instance.id", out var iid)
                    ? iid?.ToString()
                    : string.Empty;

                var env = message.ResourceAttributes is not null &&
                          message.ResourceAttributes.TryGetValue("deployment.environment", out var d)
                    ? d?.ToString()
                    : string.Empty;

                var partitionKey = message.GetPartitionKey();
                // Host web1 with instance a gives the key "web1-a", and this key decides which
                // spans share a row.
                var key = $"{hostName}-{instanceId}";

                // The add and update factories both build a fresh status from this span, so the
                // most recently received span always wins and CPU is reset to -1 each time; the
                // RAM figure is never set here and stays 0.
                _statuses.AddOrUpdate(
                    key,
                    _ => new MachineStatus
                    {
                        ShardKey = partitionKey,
                        DateTime = message.StartTime,
                        Environment = env,
                        InstanceId = instanceId,
                        MachineName = hostName,
                        CpuUsedPercentage = -1
                    },
                    (_, __) => new MachineStatus
                    {
                        ShardKey = partitionKey,
                        DateTime = message.StartTime,
                        Environment = env,
                        InstanceId = instanceId,
                        MachineName = hostName,
                        CpuUsedPercentage = -1
                    });
            }
            catch (Exception ex)
            {
                // A failing span is logged and skipped, and later spans are still processed.
                Debug.LogException(ex);
            }
        }

        private IEnumerator BackgroundUpdater()
        {
            return this.WhileApplicationPlaying(
                () =>
                {
                    // Pruning runs before the snapshot, so stale machines are removed before rows
                    // are picked.
                    Prune();
                    UpdateSnapShot();

                    return _waitFiveSeconds;
                });
        }

        private void Prune()
        {
            // Keys are collected into a list before removal. An entry whose DateTime is null
            // compares false against the 15-minute cutoff, so it is never pruned.
            _statuses.Where(s => s.Value.DateTime < DateTime.UtcNow - TimeSpan.FromMinutes(15)).Select(s => s.Key).ToList().ForEach(sc => _statuses.TryRemove(sc, out _));
        }

        private void UpdateSnapShot()
        {
            MachineStatus[] snapshot;
            try
            {
                // Orders newest spans first, breaks ties by machine name and caps the result at
                // the table's RowCount; null times sort last. If enumeration throws, this tick is
                // skipped and the table keeps its previous rows.
                snapshot = _statuses.Select(s => s.Value).OrderByDescending(s => s.DateTime).ThenBy(s => s.MachineName).Take(RowCount).ToArray();
            }
            catch (Exception)
            {
                return;
            }

            UpdateBindings(snapshot.ToList().Select(s =>
            {
                var contents = new System.Collections.Generic.List<string>();
                contents.Add(s.Environment);
                contents.Add(s.MachineName);
                contents.Add(s.InstanceId);
                // A CPU value of -1 shows as "-1". Formatting with InvariantCulture keeps the text
                // independent of the local culture.
                contents.Add(Math.Round(s.CpuUsedPercentage).ToString(CultureInfo.InvariantCulture));
                contents.Add(Math.Round(s.RamCpuUsedPercentage).ToString(CultureInfo.InvariantCulture));
                contents.Add(s.DateTime?.ToLocalTime().ToLongTimeString());

                // Every cell in a row is coloured from the same value: the shard key, or the empty
                // Guid's text when the key is null.
                return contents.Select(v => new TableContent(TableContent.GetColorFromGuid(s.ShardKey ?? Guid.Empty.ToString()), v));
            }));
        }

        private readonly ConcurrentDictionary<string, MachineStatus> _statuses = new();
        private DiagnosticsReceiverControl _receiver;
        private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

        /// <summary>
        /// Holds one row's data per machine; the shown code replaces entries whole instead of
        /// editing them in place.
        /// </summary>
        private class MachineStatus
        {
            public string ShardKey { get; set; }
            public DateTime? DateTime { get; set; }
            public string Environment { get; set; }
            public string InstanceId { get; set; }
            public string MachineName { get; set; }
            public float CpuUsedPercentage { get; set; }
            public float RamCpuUsedPercentage { get; set; }
        }
    }
}
