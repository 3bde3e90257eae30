using System;
using System.Collections.Generic;

namespace IF.Unity.Diagnostics.Scripts.Tools
{
	/// <summary>
	/// One bounded piece of a replay window.
	/// </summary>
	public readonly struct ReplaySegment
	{
		public ReplaySegment(int ordinal, DateTime from, DateTime to)
		{
			Ordinal = ordinal;
			From = from;
			To = to;
		}

		/// <summary>Zero-based position in the playback.</summary>
		public int Ordinal { get; }

		/// <summary>Inclusive, in the query's own clock.</summary>
		public DateTime From { get; }

		/// <summary>Exclusive.</summary>
		public DateTime To { get; }

		/// <summary>
		/// Nothing here checks that To is after From, so this value can be negative.
		/// </summary>
		public TimeSpan Span => To - From;
	}

	/// <summary>
	/// What replaying a requested window would ask of the consumer, decided before any request
	/// leaves.
	/// </summary>
	public sealed class ReplayPlan
	{
		public ReplayPlan(
			IReadOnlyList<ReplaySegment> segments,
			int requiredSegments,
			TimeSpan window,
			TimeSpan spacing)
		{
			Segments = segments ?? Array.Empty<ReplaySegment>();
			RequiredSegments = requiredSegments;
			Window = window;
			Spacing = spacing;
		}

		public IReadOnlyList<ReplaySegment> Segments { get; }

		public int RequiredSegments { get; }

		public TimeSpan Window { get; }

		/// <summary>The time between the starts of consecutive segments.</summary>
		public TimeSpan Spacing { get; }

		public bool IsAccepted => Segments.Count > 0;

		/// <summary>
		/// An accepted plan with a single segment is not segmented.
		/// </summary>
		public bool IsSegmented => Segments.Count > 1;

		/// <summary>
		/// How long the segments take to be requested one after another at <see cref="Spacing"/>.
		/// </summary>
		public TimeSpan EstimatedPlaybackTime =>
			Segments.Count > 1
				? TimeSpan.FromTicks(Spacing.Ticks * (Segments.Count - 1))
				: TimeSpan.Zero;
	}
}
