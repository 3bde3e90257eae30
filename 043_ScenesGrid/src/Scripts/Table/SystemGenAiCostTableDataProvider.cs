/*
 * Fills a cost table from the facilities' GenAI statistics. After a first five-second wait, it
 * asks the manager for its facilities every five seconds. It keeps those with GenAI activity and
 * tokens in their last-60-second snapshot and sorts them by cost, highest first. It writes up to
 * RowCount - 1 rows, then a TOTAL row summed over every kept facility, including any that did not
 * fit.
 */
using System;
using System.Collections;
using System.Linq;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.ScreenRing.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;
using NaughtyAttributes;
using Scenes.Grid.Scenes.Process.Scripts;
using UnityEngine;
using UnityEngine.UI;

namespace Scenes.Grid.Scripts.Table
{
	/// <summary>
	/// Data provider for the System-Wide GenAI Cost table.
	/// Shows real-time cost, burn rate, and token consumption broken down by 
	/// system (the facility's first tag), plus a total row.
	/// </summary>
	public class SystemGenAiCostTableDataProvider : TableDataProviderControl
	{
		private ServiceDiagnosticsManagerControl _manager;

		private readonly YieldInstruction _waitFiveSeconds = new WaitForSeconds(5f);

		protected override void OnEnable()
		{
			base.OnEnable();
			_manager = this.GetSingleInstanceComponent<ServiceDiagnosticsManagerControl>(false, false);
			StartCoroutine(BackgroundUpdater());
		}

		private IEnumerator BackgroundUpdater()
		{
			// Give the manager a chance to initialize
			yield return _waitFiveSeconds;

			yield return this.WhileApplicationPlaying(() =>
			{
				UpdateSnapShot();
				return _waitFiveSeconds;
			});
		}

		private void UpdateSnapShot()
		{
			// The manager can be null, in which case the table is left untouched.
			if (_manager == null)
			{
				return;
			}

			// Collect all active facilities with GenAI activity in the last 60 seconds
			System.Collections.Generic.List<(string systemName, ServiceStatisticsBuffer.Snapshot snapshot)> entries;
			try
			{
				entries = _manager.FacilitiesSnapshot()
				                  .Where(go => go != null)
				                  .Select(go => go.GetComponent<GenericFacilityControl>())
				                  .Where(f => f != null && f.HasGenAiActivity)
				                  .Select(f =>
				                  {
					                  // Facilities are not merged by tag: two with the same first
					                  // tag get separate rows, and a facility with no tags shows
					                  // as unknown.
					                  var systemName = f.Tags?.Length > 0 ? f.Tags[0] : "unknown";
					                  var snap = f.Statistics.GetSnapshot(60);
					                  return (systemName, snapshot: snap);
				                  })
				                  .Where(x => x.snapshot.GenAiTotalTokens > 0)
				                  .OrderByDescending(x => x.snapshot.GenAiCostUsd)
				                  .ToList();
			}
			catch (Exception)
			{
				// Any failure while collecting skips this refresh and keeps the rows already
				// shown.
				return;
			}

			// With no qualifying facility the old rows also stay, since UpdateBindings is not
			// called.
			if (entries.Count == 0)
			{
				return;
			}

			// Build table rows: one per system (filtered to those with GenAI activity)
			var rows = new System.Collections.Generic.List<System.Collections.Generic.IEnumerable<TableContent>>();

			// One row is held back for TOTAL, so with RowCount 1 only the total row is shown.
			foreach (var (systemName, snap) in entries.Take(RowCount - 1))
			{
				var color = TableContent.GetColorFromGuid(systemName);
				var goldColor = new Color(1f, 0.84f, 0f, 1f); // Gold for money

				rows.Add(new[]
				{
					new TableContent(color, systemName),
					new TableContent(goldColor, FormatCost(snap.GenAiCostUsd)),
					new TableContent(goldColor, FormatCost(snap.GenAiCostPerSecond) + "/s"),
					new TableContent(FormatTokens(snap.GenAiTotalTokens)),
					new TableContent(FormatTokens(snap.GenAiInputTokens) + "↓ " + FormatTokens(snap.GenAiOutputTokens) + "↑"),
				});
			}

			// Add summary row
			var totalCost = entries.Sum(x => x.snapshot.GenAiCostUsd);
			// Totals use every entry, not only the rows shown, so TOTAL can exceed the sum of the
			// visible rows.
			var totalBurnRate = entries.Sum(x => x.snapshot.GenAiCostPerSecond);
			var totalTokens = entries.Sum(x => x.snapshot.GenAiTotalTokens);
			var totalInput = entries.Sum(x => x.snapshot.GenAiInputTokens);
			var totalOutput = entries.Sum(x => x.snapshot.GenAiOutputTokens);
			var summaryColor = new Color(1f, 0.84f, 0f, 1f);

			rows.Add(new[]
			{
				new TableContent(summaryColor, "TOTAL"),
				new TableContent(summaryColor, FormatCost(totalCost)),
				new TableContent(summaryColor, FormatCost(totalBurnRate) + "/s"),
				new TableContent(summaryColor, FormatTokens(totalTokens)),
				new TableContent(summaryColor, FormatTokens(totalInput) + "↓ " + FormatTokens(totalOutput) + "↑"),
			});

			UpdateBindings(rows);
		}

		/// <summary>
		/// Smaller amounts keep more decimals: 0.0004 gives $0.000400, 0.005 gives $0.0050, 0.25
		/// gives $0.250 and 12.3456 gives $12.35. The decimal separator follows the current
		/// culture.
		/// </summary>
		private static string FormatCost(double usd)
		{
			if (usd < 0.001)
			{
				return $"${usd:F6}";
			}

			if (usd < 0.01)
			{
				return $"${usd:F4}";
			}

			if (usd < 1.0)
			{
				return $"${usd:F3}";
			}

			return $"${usd:F2}";
		}

		/// <summary>
		/// Both thresholds are strict: 1500 gives 1.5K, exactly 1000 stays 1000, and exactly
		/// 1000000 gives 1000.0K.
		/// </summary>
		private static string FormatTokens(long tokens)
		{
			if (tokens > 1_000_000)
			{
				return $"{tokens / 1_000_000.0:F1}M";
			}

			if (tokens > 1_000)
			{
				return $"{tokens / 1_000.0:F1}K";
			}

			return tokens.ToString();
		}
	}
}
