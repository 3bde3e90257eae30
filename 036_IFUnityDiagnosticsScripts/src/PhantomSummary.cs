using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IF.Unity.Diagnostics.Scripts
{
	/// <summary>
	/// The server's phantom findings, made speakable for the assistant quoting them back and for the
	/// operator reading the Service Map legend. A missing reason falls back to saying the phantom was
	/// inferred rather than inventing one.
	/// </summary>
	/// <remarks>
	/// Phantom means not observed, not non-existent: a queue can exist with no consumer, and a peer
	/// can exist and be unreachable.
	/// </remarks>
	public sealed class PhantomSummary
	{
		public const string NoConsumerReason = "nothing has ever read this queue";

		public const string NoServerReason = "callers reference it but it has never reported in";

		public const string NotConsumingReason =
			"it used to read this queue and has gone quiet while messages keep arriving";

		public const string NotAnsweringReason =
			"it used to report and has gone quiet while callers keep calling";

		public const string UnspecifiedReason = "inferred from other services' spans";

		private readonly TimeSpan? _watchedPeriod;

		public PhantomSummary()
		{
		}

		/// <param name="watchedPeriod">How long this client has been watching. Null keeps the
		/// neutral wording.</param>
		public PhantomSummary(TimeSpan? watchedPeriod)
		{
			_watchedPeriod = watchedPeriod;
		}

		/// <summary>
		/// The unread and unanswered reasons, stated over the whole watched period.
		/// </summary>
		public string UnreadReason
		{
			get { return Unread(Watched()); }
		}

		public string UnansweredReason
		{
			get { return Unanswered(Watched()); }
		}

		/// <summary>
		/// The reason for a phantom, picked from its tags with the server's own verdicts first. The
		/// unread and unanswered reasons state how long they have stood when
		/// <paramref name="standingFor"/> is given, and the watched period otherwise.
		/// </summary>
		public string ReasonFor(IEnumerable<string> tags, TimeSpan? standingFor = null)
		{
			if (tags == null)
			{
				return UnspecifiedReason;
			}

			// Null tags are dropped so a null entry cannot match anything; the order of the checks
			// below decides which reason wins when several tags are present.
			var set = new HashSet<string>(tags.Where(t => t != null));

			// The server's own verdicts are checked before the client-side unread and unanswered
			// tags, so a phantom carrying both reads with the server's reason.
			if (set.Contains("not-consuming"))
			{
				return NotConsumingReason;
			}

			if (set.Contains("no-consumer"))
			{
				return NoConsumerReason;
			}

			if (set.Contains("no-server"))
			{
				return NoServerReason;
			}

			if (set.Contains("not-answering"))
			{
				return NotAnsweringReason;
			}

			if (set.Contains("unread"))
			{
				// With a standing time the phrase is truncated, for example 5400 s reads "1h";
				// without one it falls back to the whole watched period.
				return standingFor.HasValue ? Unread(Standing(standingFor.Value)) : UnreadReason;
			}

			if (set.Contains("unanswered"))
			{
				return standingFor.HasValue ? Unanswered(Standing(standingFor.Value)) : UnansweredReason;
			}

			return UnspecifiedReason;
		}

		/// <summary>
		/// Whole hours, minutes or seconds, truncated; under a second reads "0s".
		/// </summary>
		private static string Standing(TimeSpan time)
		{
			// Each branch truncates rather than rounds, so 119 s reads "1m" and 3599 s reads
			// "59m".
			double seconds = time.TotalSeconds;
			if (seconds >= 3600)
			{
				return $"{(int)(seconds / 3600)}h";
			}

			if (seconds >= 60)
			{
				return $"{(int)(seconds / 60)}m";
			}

			return seconds >= 1 ? $"{(int)seconds}s" : "0s";
		}

		/// <summary>
		/// How long this client has watched, to whole seconds.
		/// </summary>
		private string Watched()
		{
			// This rounds to the nearest second, unlike Standing, so 2.6 s reads "3 s".
			return _watchedPeriod.HasValue
				? $"{(int)Math.Round(_watchedPeriod.Value.TotalSeconds)} s"
				: "the time it has been watched";
		}

		private static string Unread(string time)
		{
			return $"unread for {time}: nothing has read this queue in the time this client has watched it; whether anything read it before the client connected is not known";
		}

		private static string Unanswered(string time)
		{
			return $"unanswered for {time}: nothing has answered this address in the time this client has watched it; whether anything answered it before the client connected is not known";
		}

		/// <summary>
		/// The live reading of the phantoms on the Service Map, one line each, for the assistant to
		/// quote.
		/// </summary>
		public string Build(IReadOnlyCollection<PhantomFinding> phantoms)
		{
			var sb = new StringBuilder();

			if (phantoms == null || phantoms.Count == 0)
			{
				sb.AppendLine(
					"PHANTOMS ON THE SERVICE MAP RIGHT NOW: none. Say so plainly if asked — this is a live reading, not a guess.");
				return sb.ToString();
			}

			sb.AppendLine(
				$"PHANTOMS ON THE SERVICE MAP RIGHT NOW: {phantoms.Count}. This is a live reading. Name them if asked:");

			// Null entries are skipped, yet the count in the header above still includes them.
			foreach (var phantom in phantoms.Where(p => p != null))
			{
				// A blank name or reason still produces a line, so every non-null phantom is
				// listed.
				var name = string.IsNullOrWhiteSpace(phantom.Name) ? "(unnamed)" : phantom.Name.Trim();
				var reason = string.IsNullOrWhiteSpace(phantom.Reason) ? UnspecifiedReason : phantom.Reason.Trim();
				sb.AppendLine($"- {name}: {reason}");
			}

			return sb.ToString();
		}
	}
}
