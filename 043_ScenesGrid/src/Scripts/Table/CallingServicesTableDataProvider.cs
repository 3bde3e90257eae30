namespace Scenes.Grid.Scripts.Table;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.SimpleTable.Scripts;

using global::Scenes.Grid.Scenes.Process.Scripts;
using global::Scenes.Grid.Scenes.Process.Scripts.Graph;

using UnityEngine;

/// <summary>
///     Fills a table with the services calling the facility this provider
///     sits in: the callers seen in the spans, in a steady order, followed by
///     the instrumented facilities that have an edge to it. A tapped row
///     teleports to the service it names.
/// </summary>
public class CallingServicesTableDataProvider : ServiceNavigationTableDataProviderControl
{
	private readonly YieldInstruction	 _waitFiveSeconds = new WaitForSeconds(5);

	/// <summary>
	///     The card this provider's gameObject is in.
	/// </summary>
	private GenericFacilityControl        _dependency;

	// The steady order the callers are shown in, kept across the ticks.
	private readonly SteadyOrder	 _order = new();

	protected override void OnEnable()
	{
		base.OnEnable();
		this._dependency = GetComponentInParent<GenericFacilityControl>();
		// A new updater starts on every enable.
		this.StartCoroutine(this.BackgroundUpdater());
	}

	private IEnumerator BackgroundUpdater()
	{
		return this.WhileApplicationPlaying(() =>
		{
			 this.UpdateSnapShot();
			 // The table refreshes every five seconds rather than every frame.
			 return this._waitFiveSeconds;
		}, default(System.Threading.CancellationToken));
	}

	private void UpdateSnapShot()
	{
		// Outside a facility card or without a manager, the table is left as it was.
		if (this._dependency == null || this.Manager == null)
		{
			return;
		}
		try
		{
			var key = this.Manager.GetFacilityKey(this._dependency.gameObject);
			// A card the manager has no key for shows nothing new.
			if (key == null)
			{
				 return;
			}
			var senders = this._dependency.ReadSenders(this.Manager.PhantomCallers, key);
			// The steady order keeps callers in place across ticks so rows do not jump with every
			// refresh.
			var ordered = this._order.Apply(senders.Callers, PhantomStanding.Now);

			if (this._dependency.ShowsAsPhantom)
			{
				// Phantom cards use their own row layout and skip the edge-based callers.
				this.Show(PhantomScreenRows.CallingServices(senders, ordered, this._dependency.IsQueuePhantom, this.RowCount));
				return;
			}
			// The callers seen in the spans, steady-ordered, followed by the
			// facilities that only have an edge to this one.
			var rows = ordered.Select<PhantomCaller, ScreenRow>(c => PhantomScreenRows.Sender(c, true)).ToList();
			// Ordinal comparison, so keys differing only in case count as different callers.
			var listed = new HashSet<string>(ordered.Select(c => c.NodeKey), StringComparer.Ordinal);
			// Facilities already listed from the spans are not repeated.
			rows.AddRange(this.DirectCallers(key).Where(r => !listed.Contains((string)r.Key)));
			// With span callers present the rows are fitted with a limit of 5; otherwise the edge
			// callers are simply cut to the row count.
			var sendersFit = ordered.Count > 0
				? PhantomScreenRows.Fit(rows, this.RowCount, 5)
				: (IReadOnlyList<ScreenRow>)rows.Take(this.RowCount).ToList();
			this.Show(sendersFit);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	///     The instrumented facilities with an edge to the given key, the
	///     least idle first, as table rows keyed by their facility key.
	/// </summary>
	private IEnumerable<ScreenRow> DirectCallers(string key)
	{
		var								 phantomCallers  = new List<(string key, GenericFacilityControl card)>();
		// Only instrumented facilities with an edge to the key qualify.
		foreach (var col in this.Manager.FacilitiesSnapshot())
		{
			if (col == null)
			{
				continue;
			}
			var							 card   = col.GetComponent<GenericFacilityControl>();
			if (card == null || !card.IsInstrumented)
			{
				continue;
			}
			var							 engine = col.GetComponent<DirectedGraphEdgeManagerControl>();
			if (engine == null || !engine.EdgeExists(key))
			{
				continue;
			}
			var							 facilityKey = this.Manager.GetFacilityKey(col);
			if (facilityKey != null)
			{
				phantomCallers.Add((facilityKey, card));
			}
		}
		// Fewest idle seconds first, cut to the row count before rows are built.
		return phantomCallers.OrderBy(c => c.card.IdleSeconds).Take(this.RowCount).Select(c =>
		{
			var						 card   = c.card;
			// The first tag is the team and the second the method; missing tags show as empty
			// text.
			var						 team   = card.Tags is { Length: > 0 } ? card.Tags[0] : string.Empty;
			var						 method = card.Tags is { Length: > 1 } ? card.Tags[1] : string.Empty;
			var						 health = FacilityStatus.Resolve(card);
			return new ScreenRow(c.key, new TableContent[]
			{
				new (TableContent.GetColorFromGuid(team), IF.Unity.Engine.Scripts.RichTextSafe.Text(team, 64)),
				new (IF.Unity.Engine.Scripts.RichTextSafe.Text(method, 64)),
				new (health.Color, health.Label),
				new (FacilityFormat.FormatOperationCount(card.OperationCount)),
				new (FacilityFormat.FormatIdleSeconds(card.IdleSeconds))
			});
		});
	}

	/// <summary>
	///     Present a set of rows, each keyed by its node-key.
	/// </summary>
	private void Show(IReadOnlyList<ScreenRow> rows)
	{
		// Cells and keys come from the same list, so each row keeps its own key.
		this.UpdateKeyedBindings(rows.Select(r => r.Cells), rows.Select(r => r.Key));
	}

	/// <summary>
	///     A press on a row teleports to the service whose node-key is the
	///     row's key.
	/// </summary>
	public override void OnRowTapped(int rowIndex, string cellValue)
	{
		// A row that has no key does nothing.
		if (this.RowKey(rowIndex) is string key)
		{
			// Tapped cell text is ignored; only the row key is used.
			this.TeleportToKey(key);
		}
	}
}
