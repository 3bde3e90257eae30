/*
 * Keeps a table of the partition keys seen in live trace spans. Each non-replay span with a
 * non-blank key updates that key's record with the span's start time, host name and an incremented
 * count. Every five seconds a coroutine drops keys idle for over 15 minutes. It then shows the
 * busiest RowCount keys with their share, host and last time.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using NaughtyAttributes;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Scenes.Grid.Scripts.Table
{
	public class ShardKeyTableDataProvider : TableDataProviderControl
	{
		private DiagnosticsReceiverControl _receiver;

		private readonly ConcurrentDictionary<string, ShardKeyStatus> _statuses = new ConcurrentDictionary<string, ShardKeyStatus>();
		private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

		protected override void OnEnable()
		{
			base.OnEnable();

			_receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>();
			_receiver.SpanReceived
				.Subscribe(OnSpanReceived)
				.DisposeWith(this);
			
			StartCoroutine(BackgroundUpdater());
		}

		private void OnSpanReceived(Span message)
		{
			if (message.IsReplay())
			{
				return;
			}	

			try
			{
				var key = message.GetPartitionKey();
				if(string.IsNullOrWhiteSpace(key))
				{
					return;
				}
				var machine = message.GetHostName();
				_statuses.AddOrUpdate(key,
					k =>
					{
						return new ShardKeyStatus
						{
							ShardKey = key,
							DateTime = message.StartTime,
							MachineName = machine,
							Count = 1,
						};
					},
					(cid, correlationStatus) =>
					{
						// A fresh record replaces the old one rather than mutating it. The count
						// is read from the current record, so it stays correct if AddOrUpdate
						// reruns this factory under contention.
						return new ShardKeyStatus
						{
							ShardKey = key,
							DateTime = message.StartTime,
							MachineName = machine,
							Count = correlationStatus.Count + 1,
						};
					});
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		private class ShardKeyStatus
		{
			public string ShardKey { get; set; }
			public int Count { get; set; }
			public DateTime? DateTime { get; set; }
			public string MachineName { get; set; }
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
			// A record with no StartTime compares false against the cut-off and is never pruned.
			// The keys are gathered into a list before any of them are removed.
			_statuses.Where(s => s.Value.DateTime < DateTime.UtcNow - TimeSpan.FromMinutes(15))
			         .Select(s => s.Key)
			         .ToList()
			         .ForEach(sc =>
			         {
				         _statuses.TryRemove(sc, out _);
			         });
		}

		private void UpdateSnapShot()
		{
			int total;
			ShardKeyStatus[] snapshot;
			try
			{
				snapshot = _statuses
				           .OrderByDescending(s => s.Value.Count)
				           .Select(s => s.Value)
				           .Take(RowCount)
				           .ToArray();
				// The total covers only the shown rows, so percentages are shares of the table,
				// not of all keys.
				total = snapshot.Select(s => s.Count).Sum();
			}
			catch (Exception)
			{
				return;
			}

			UpdateBindings(snapshot.ToList()
			                       .Select(s =>
			                       {
				                       // Counts 30 and 10 give a total of 40, so 75 and 25.
				                       // Math.Round sends halves to the even value, so the rows
				                       // need not sum to exactly 100.
				                       var p      = Convert.ToInt32(Math.Round((double)s.Count / total * 100d));
				                       var values = new[] { s.ShardKey ?? "Single/On-Premise", p.ToString(), s.MachineName, s.DateTime?.ToLocalTime().ToLongTimeString() };
				                       return values.Select(v => new TableContent(TableContent.GetColorFromGuid(s.ShardKey ?? Guid.Empty.ToString()), v));
			                       }));
		}
	}
}
