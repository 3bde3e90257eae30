/*
 * Keeps the latest span seen for each span name, skipping replays, and shows them as table rows
 * refreshed every five seconds. OnSpanReceived writes into the shared dictionary keyed by span
 * name, while the coroutine started in OnEnable first prunes entries older than fifteen minutes
 * and then copies the newest RowCount entries into the table. Every cell of a row takes the colour
 * derived from that span's partition key.
 */
namespace Scenes.Grid.Scripts.Table;


using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public class ConsumableTableDataProvider
	:TableDataProviderControl
{
	#region Properties

	private class ConsumableStatus
	{
		public string				ShardKey				{ get; set; }

		public DateTime?			DateTime				{ get; set; }

		public string				ConsumableType			{ get; set; }

		public string				MachineName				{ get; set; }
	}

	#endregion

	#region Fields
	/// <summary>
	/// One entry per span name; a later span with the same name replaces the whole entry, so only
	/// its latest start time, host and partition key remain.
	/// </summary>
	private readonly ConcurrentDictionary<string, ConsumableTableDataProvider.ConsumableStatus>     _statuses        = new ConcurrentDictionary<string, ConsumableTableDataProvider.ConsumableStatus>();
	private readonly YieldInstruction								                                _waitFiveSeconds = new WaitForSeconds(5);

	private IF.Unity.Diagnostics.Scripts.DiagnosticsReceiverControl _receiver;
	#endregion



	#region Methods

	protected override void OnEnable()
	{
		base.OnEnable();
		this._receiver = this.GetSingleInstanceComponent<DiagnosticsReceiverControl>(false, true);
		this._receiver.SpanReceived.Subscribe(this.OnSpanReceived).DisposeWith(this);
		this.StartCoroutine(this.BackgroundUpdater());
	}

	private void OnSpanReceived(Span message)
	{
		if (message.IsReplay())
		{
			// Replayed spans are not tracked.
			return;
		}
		try
		{
			if (string.IsNullOrWhiteSpace(message.SpanName))
			{
				return;
			}
			var machineName	 = message.GetHostName();
			var			 partitionKey = message.GetPartitionKey();

			_statuses.AddOrUpdate(message.SpanName, (cid) => new ConsumableStatus { ShardKey  = partitionKey, DateTime = message.StartTime, ConsumableType = this.GetShortName(message.SpanName), MachineName = machineName },
				(cid, correlationStatus) =>
				{
					return new ConsumableStatus
					{
						ShardKey	  = partitionKey,
						DateTime		  = message.StartTime,
						ConsumableType   = this.GetShortName(message.SpanName),
						MachineName	  = machineName
					};
				});
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
		}
	}

	private IEnumerator BackgroundUpdater()
	{
		return this.WhileApplicationPlaying(() =>
		{
			 this.Prune();
			 this.UpdateSnapShot();
			 return this._waitFiveSeconds;
		}, default(System.Threading.CancellationToken));
	}

	private void Prune()
	{
		// An entry whose DateTime is null compares false against the cutoff, so it is never
		// pruned.
		_statuses.Where(s => s.Value.DateTime < (System.DateTime.UtcNow - TimeSpan.FromMinutes(15.0)))
			 .Select(s => s.Key)
			 .ToList()
			 .ForEach(sc => {_statuses.TryRemove(sc, out var status); });
	}

	private void UpdateSnapShot()
	{
		ConsumableTableDataProvider.ConsumableStatus[] snapshot;

		try
		{
			// Newest first, with ties broken by short name; entries with a null DateTime sort last
			// under this descending order.
			snapshot = this._statuses.OrderByDescending(s => s.Value.DateTime)
						 .ThenBy(s => s.Value.ConsumableType)
						 .Select(s => s.Value)
						 .Take(this.RowCount)
						 .ToArray();
		}
		catch (Exception exception)
		{
			return;
		}
		this.UpdateBindings(snapshot.ToList().Select(s =>
		{
			var									row = new List<string>
			{
				s.ConsumableType,
				s.MachineName,
				s.DateTime?.ToLocalTime().ToLongTimeString()
			};
			// Rows without a partition key fall back to one fixed key, so they all share a single
			// colour.
			return row.Select(v => new TableContent(TableContent.GetColorFromGuid(s.ShardKey ?? Guid.Empty.ToString()), v));
		}));
	}

	private string GetShortName(string longName)
	{
		if (!string.IsNullOrWhiteSpace(longName))
		{
			// For example, "Orders.Api.Submit" gives "Submit"; a name without dots is returned
			// whole.
			return longName.Split('.').Last();
		}
		return string.Empty;
	}
	#endregion
}
