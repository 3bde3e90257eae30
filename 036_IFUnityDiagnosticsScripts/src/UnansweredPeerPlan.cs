using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.Unity.Diagnostics.Scripts
{
	/// <summary>
	/// What a Peer's <c>unanswered_by</c> list means against the geometry that was on screen when it
	/// arrived: which of the Facilities it names the geometry already holds, so only those may be
	/// taken from the Peer.
	/// </summary>
	public sealed class UnansweredPeerPlan
	{
		private readonly List<string> _candidates;

		/// <param name="hostKey">The Peer being updated — a claim never names its own host.</param>
		/// <param name="dependencyKeys">The Facilities its <c>unanswered_by</c> list names; empty
		/// entries, duplicates and the host itself are dropped, and the rest ordered ordinally so the
		/// order is the same on every pass.</param>
		/// <param name="nodeExists">Whether the geometry holds a key; only keys it returns
		/// <c>true</c> for are candidates.</param>
		public UnansweredPeerPlan(
			string hostKey,
			IEnumerable<string> dependencyKeys,
			Func<string, bool> nodeExists
		)
		{
			if (string.IsNullOrWhiteSpace(hostKey))
			{
				throw new ArgumentException("A peer is held under its host key.", nameof(hostKey));
			}

			if (nodeExists == null)
			{
				throw new ArgumentNullException(nameof(nodeExists));
			}

			HostKey = hostKey;
			// Keys are ordered before the geometry is asked about them, so nodeExists sees the
			// keys in the same order on every pass.
			_candidates = (dependencyKeys ?? Enumerable.Empty<string>())
				.Where(k => !string.IsNullOrWhiteSpace(k))
				.Where(k => !string.Equals(k, hostKey, StringComparison.Ordinal))
				.Distinct(StringComparer.Ordinal)
				.OrderBy(k => k, StringComparer.Ordinal)
				.Where(nodeExists)
				.ToList();
		}

		public string HostKey { get; }

		/// <summary>The named Facilities the geometry holds.</summary>
		public IReadOnlyList<string> Candidates => _candidates;

		public bool HasCandidates => _candidates.Count > 0;
	}
}
