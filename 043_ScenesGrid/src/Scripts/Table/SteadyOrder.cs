using System;
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Diagnostics.Scripts;

namespace Scenes.Grid.Scripts.Table
{
    /// <summary>
    /// Holds the ranking of the caller rows still for a short while, so the rows
    /// do not shuffle under the pointer each time the per-minute rates move.
    /// </summary>
    public sealed class SteadyOrder
    {
        /// <summary>How long an order is held before the rows are re-ranked.</summary>
        public static readonly TimeSpan Hold = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Node keys in the order last shown; empty means nothing is held yet.
        /// </summary>
        List<string> _keys = new List<string>();
        TimeSpan _rankedAt;

        /// <summary>
        /// The reading in the order the pointer last saw it — a full re-rank once
        /// the hold is up, with any caller that turned up since appended after the
        /// held order until it lapses. A caller that stops asking drops out of the
        /// returned list.
        /// </summary>
        public IReadOnlyList<PhantomCaller> Apply(IReadOnlyList<PhantomCaller> ranked, TimeSpan now)
        {
            // Re-ranks on the first call and once Hold has passed, e.g. ranked at 10 s, it holds
            // until now reaches 15 s.
            if (_keys.Count == 0 || now - _rankedAt >= Hold)
            {
                _rankedAt = now;
                // The hold restarts only here, so appended newcomers do not extend it.
                _keys = ranked.Select(c => c.NodeKey).ToList();
                return ranked;
            }

            // Node keys in ranked must be unique or ToDictionary throws; the merged rows from
            // PhantomSenders.Read are.
            var byKey = ranked.ToDictionary(c => c.NodeKey, StringComparer.Ordinal);
            // Callers missing from this reading are removed so every held key still has a row.
            _keys.RemoveAll(k => !byKey.ContainsKey(k));
            var held = new HashSet<string>(_keys, StringComparer.Ordinal);
            // Newcomers keep their ranked order among themselves but go after every held row.
            _keys.AddRange(ranked.Select(c => c.NodeKey).Where(k => !held.Contains(k)));

            return _keys.Select(k => byKey[k]).ToList();
        }
    }
}
