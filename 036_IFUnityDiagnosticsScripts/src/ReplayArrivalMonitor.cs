using System;

namespace IF.Unity.Diagnostics.Scripts
{
	/// <summary>
	/// Tracks what a replay window brought back: how many replayed and live Spans arrived, how long
	/// the first replayed one took, and whether the window has stayed silent.
	/// </summary>
	/// <remarks>
	/// Plain C# on purpose: the caller supplies the clock, so a test never touches Unity.
	/// </remarks>
	public class ReplayArrivalMonitor
	{
		/// <summary>
		/// How long a window may produce nothing before its silence is reported.
		/// </summary>
		public TimeSpan SilenceThreshold { get; } = TimeSpan.FromSeconds(30);

		public ReplayArrivalMonitor()
		{
		}

		/// <param name="silenceThreshold">The longest the consumer is given to start answering
		/// before its silence is the finding.</param>
		public ReplayArrivalMonitor(TimeSpan silenceThreshold)
		{
			// Zero is rejected as well as negative values, since either would make silence
			// reportable at the very moment of the request.
			if (silenceThreshold <= TimeSpan.Zero)
			{
				throw new ArgumentOutOfRangeException(nameof(silenceThreshold),
					"A non-positive threshold would report silence before the request could be answered.");
			}

			SilenceThreshold = silenceThreshold;
		}

		private readonly object _gate = new object();
		private DateTime? _requestedAtUtc;
		private bool _silenceReported;

		/// <summary>
		/// Start and end of the window being replayed, or null between replays. Assigned only by
		/// <see cref="BeginWindow"/> and <see cref="EndWindow"/>.
		/// </summary>
		public (DateTime From, DateTime To)? Window { get; private set; }

		public int ReplayedSpanCount { get; private set; }

		public int LiveSpanCount { get; private set; }

		public TimeSpan? TimeToFirstSpan { get; private set; }

		public void BeginWindow(DateTime from, DateTime to, DateTime nowUtc)
		{
			lock (_gate)
			{
				Window = (from, to);
				_requestedAtUtc = nowUtc;
				// Resetting the counts and the silence flag here lets each window report its first
				// Span and its silence afresh.
				_silenceReported = false;
				ReplayedSpanCount = 0;
				LiveSpanCount = 0;
				TimeToFirstSpan = null;
			}
		}

		public void EndWindow()
		{
			lock (_gate)
			{
				Window = null;
				// Counts and TimeToFirstSpan are kept after the window ends, so they can still be
				// read until the next BeginWindow.
				_requestedAtUtc = null;
			}
		}

		/// <summary>
		/// Returns <see cref="ReplayArrival.First"/> for the first replayed Span of a window, then
		/// <see cref="ReplayArrival.Subsequent"/>. Live Spans are counted and return
		/// <see cref="ReplayArrival.Ignored"/>, as does every Span when no replay is outstanding.
		/// </summary>
		public ReplayArrival RecordSpan(bool isReplay, DateTime nowUtc)
		{
			lock (_gate)
			{
				// With no window outstanding, live Spans are not counted either.
				if (_requestedAtUtc == null)
				{
					return ReplayArrival.Ignored;
				}

				if (!isReplay)
				{
					LiveSpanCount++;
					return ReplayArrival.Ignored;
				}

				ReplayedSpanCount++;

				// Only the first replayed Span sets TimeToFirstSpan, so later arrivals never
				// overwrite it.
				if (ReplayedSpanCount > 1)
				{
					return ReplayArrival.Subsequent;
				}

				TimeToFirstSpan = nowUtc - _requestedAtUtc.Value;
				return ReplayArrival.First;
			}
		}

		/// <summary>
		/// Whether the window has produced no replayed Span after <see cref="SilenceThreshold"/>.
		/// True at most once per window.
		/// </summary>
		public bool ShouldReportSilence(DateTime nowUtc)
		{
			lock (_gate)
			{
				// Any replayed Span at all rules silence out for the rest of the window.
				if (_requestedAtUtc == null || _silenceReported || ReplayedSpanCount > 0)
				{
					return false;
				}

				if (nowUtc - _requestedAtUtc.Value < SilenceThreshold)
				{
					return false;
				}

				// The flag makes this true once only; BeginWindow clears it.
				_silenceReported = true;
				return true;
			}
		}

		public string Summary()
		{
			lock (_gate)
			{
				if (Window == null)
				{
					return "no replay in progress";
				}

				var first = TimeToFirstSpan == null
					? "nothing yet"
					: $"first after {TimeToFirstSpan.Value.TotalSeconds:F1}s";

				// The window bounds are printed with a Z suffix but are not converted, so they
				// show whatever clock the caller passed to BeginWindow.
				return $"{Window.Value.From:HH:mm:ss}-{Window.Value.To:HH:mm:ss}Z: " +
				       $"{ReplayedSpanCount} replayed ({first}), {LiveSpanCount} live alongside";
			}
		}
	}
}
