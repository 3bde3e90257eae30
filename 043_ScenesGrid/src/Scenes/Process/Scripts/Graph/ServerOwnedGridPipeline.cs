/*
 * Keeps the client's drawn facilities in step with the server-owned grid record and resolves span
 * node ids onto that record's nodes. Apply swaps in a record, refills the layout table, lists the
 * nodes not yet tracked and marks dropped ones as retiring. Track and Untrack keep the facility
 * set, the planner and the retiring set together. Apply and alias changes from SetStates empty the
 * shared resolution cache and regroup History with Lookup. Frame copies the planner's placements
 * into Applied, and TakeRetirements picks which retiring facilities may go now.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using IF.Unity.Diagnostics.Scripts.Layout;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    public sealed class ServerOwnedGridPipeline : IServerNodeIdResolver
    {
        private readonly ServerLayoutTable _table;
        private readonly ServerLayoutPositionSource _source;
        private readonly ServerLayoutPlacementPlanner _planner;
        private LayoutStateSnapshot _states;
        /// <summary>
        /// Maps a snapshot, an id and the record's node ids to the record node the id is drawn as,
        /// or to null; DefaultDrawnAs is used when the constructor gets none.
        /// </summary>
        private readonly Func<LayoutStateSnapshot, string, ISet<string>, string> _drawnAs;
        private ServerGridRecord _displayed;
        /// <summary>
        /// Fingerprint of the last adopted alias set. It is null until SetStates runs or after
        /// Clear, so the first snapshot always counts as a change.
        /// </summary>
        private string _aliasFingerprint;
        /// <summary>
        /// Cap on _resolved; reaching it empties the whole cache rather than evicting single
        /// entries.
        /// </summary>
        public const int MaxResolvedIds = 10000;

        private readonly HashSet<string> _recordNodes = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps ids absent from the record to the record node they were merged into; Lookup falls
        /// back on it only after _drawnAs returns null.
        /// </summary>
        private readonly Dictionary<string, string> _merged = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Caches Lookup results, nulls included, so an id that matched nothing is not asked again
        /// until Apply, an alias change or the cap clears the cache.
        /// </summary>
        private readonly Dictionary<string, string> _resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Ordinal sorted collections keep iteration order fixed, so the retirement scan reports
        /// ids in the same order each time.
        /// </summary>
        private readonly SortedSet<string> _facilities = new SortedSet<string>(StringComparer.Ordinal);
        private readonly SortedSet<string> _retiring = new SortedSet<string>(StringComparer.Ordinal);
        private readonly SortedDictionary<string, NeutralLayoutPosition> _applied =
            new SortedDictionary<string, NeutralLayoutPosition>(StringComparer.Ordinal);
        private readonly List<string> _scratch = new List<string>();

        /// <summary>
        /// ForgetHistory replaces this store with a new, empty one built with the same argument.
        /// </summary>
        public FacilityHistoryStore History { get; private set; } = new FacilityHistoryStore(256);

        public ServerOwnedGridPipeline(ServerLayoutTable table,
            Func<LayoutStateSnapshot, string, ISet<string>, string> drawnAs = null)
        {
            _table = table ?? throw new ArgumentNullException(nameof(table));
            _drawnAs = drawnAs ?? DefaultDrawnAs;
            _source = new ServerLayoutPositionSource(_table);
            _planner = new ServerLayoutPlacementPlanner(_source);
        }

        public void ForgetHistory() => History = new FacilityHistoryStore(256);

        public ServerLayoutTable Table => _table;
        public ServerLayoutPositionSource Source => _source;
        public ServerLayoutPlacementPlanner Planner => _planner;
        public ServerGridRecord Displayed => _displayed;
        public IReadOnlyCollection<string> Facilities => _facilities;
        public IReadOnlyCollection<string> Retiring => _retiring;
        public IReadOnlyDictionary<string, NeutralLayoutPosition> Applied => _applied;

        /// <summary>
        /// Clears create, then fills it in ordinal id order with each distinct non-empty record
        /// node not yet in Facilities. Example: facilities {a, b} and record nodes {b, c, c} give
        /// create [c], mark a as retiring, and take b out of the retiring set.
        /// </summary>
        public void Apply(ServerGridRecord record, List<ServerGridNode> create)
        {
            if (create == null)
            {
                throw new ArgumentNullException(nameof(create));
            }

            create.Clear();
            _displayed = record;
            _recordNodes.Clear();
            _merged.Clear();
            _resolved.Clear();
            if (record == null)
            {
                // Without a record, the table is emptied and every tracked facility retires; the
                // caches were already cleared above.
                _table.Replace(null, 0L);
                foreach (string facility in _facilities)
                {
                    _retiring.Add(facility);
                }

                History.Regroup(Lookup);
                return;
            }

            _table.Replace(record.Positions, record.EffectiveDisplayMs);
            foreach (ServerGridNode node in record.Nodes)
            {
                if (!string.IsNullOrEmpty(node.Id))
                {
                    _recordNodes.Add(node.Id);
                }
            }

            // A merge is kept only when its source has left the record and its target is in it, so
            // a fallback never redirects to a node that is not drawn.
            foreach ((string from, string to) in record.Merged)
            {
                if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to)
                    && !_recordNodes.Contains(from) && _recordNodes.Contains(to))
                {
                    _merged[from] = to;
                }
            }

            var incoming = new HashSet<string>(StringComparer.Ordinal);
            var incomingNodes = new List<ServerGridNode>(record.Nodes.Count);
            foreach (ServerGridNode node in record.Nodes)
            {
                if (!string.IsNullOrEmpty(node.Id) && incoming.Add(node.Id))
                {
                    incomingNodes.Add(node);
                }
            }

            incomingNodes.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            foreach (ServerGridNode node in incomingNodes)
            {
                _retiring.Remove(node.Id);
                if (!_facilities.Contains(node.Id))
                {
                    create.Add(node);
                }
            }

            // Tracked facilities that the record dropped join the retiring set.
            foreach (string facility in _facilities)
            {
                if (!_recordNodes.Contains(facility))
                {
                    _retiring.Add(facility);
                }
            }

            History.Regroup(Lookup);
        }

        /// <summary>
        /// A null snapshot is ignored and the previous one stays. Any other snapshot replaces
        /// _states, but the resolution cache is dropped only when the alias set differs, so cached
        /// ids keep their earlier result while the aliases stay the same.
        /// </summary>
        public void SetStates(LayoutStateSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            _states = snapshot;
            string fingerprint = AliasFingerprint(snapshot.Aliases);
            if (!string.Equals(fingerprint, _aliasFingerprint, StringComparison.Ordinal))
            {
                _aliasFingerprint = fingerprint;
                _resolved.Clear();
                AliasSetChanges++;
                History.Regroup(Lookup);
            }
        }

        public long AliasSetChanges { get; private set; }

        /// <summary>
        /// Entries become "From tab To" lines, with null parts as empty strings, then are sorted
        /// ordinally and joined with newlines before hashing, so entry order does not matter. For
        /// example, [(b,c),(a,d)] and [(a,d),(b,c)] hash the same two lines. Null entries are
        /// skipped.
        /// </summary>
        public static string AliasFingerprint(IReadOnlyList<LayoutAliasEntry> aliases)
        {
            var lines = new List<string>(aliases?.Count ?? 0);
            if (aliases != null)
            {
                foreach (LayoutAliasEntry entry in aliases)
                {
                    if (entry != null)
                    {
                        lines.Add((entry.From ?? string.Empty) + "\t" + (entry.To ?? string.Empty));
                    }
                }
            }

            lines.Sort(StringComparer.Ordinal);
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
            }
        }

        public LayoutStateSnapshot States => _states;

        /// <summary>
        /// An empty id returns null without being counted; any other id that resolves to null adds
        /// to UnmatchedSpanIds, cached misses included.
        /// </summary>
        public string Resolve(string spanNodeId)
        {
            if (string.IsNullOrEmpty(spanNodeId))
            {
                return null;
            }

            string node = Lookup(spanNodeId);
            if (node == null)
            {
                UnmatchedSpanIds++;
            }

            return node;
        }

        /// <summary>
        /// Returns the facility a retiring id now resolves to, but only when that is a different id
        /// that is still tracked and already has an applied position; otherwise null.
        /// </summary>
        public string SurvivorOf(string retiringId)
        {
            if (string.IsNullOrEmpty(retiringId))
            {
                return null;
            }

            string node = Lookup(retiringId);
            return node == null || string.Equals(node, retiringId, StringComparison.Ordinal)
                || !_facilities.Contains(node) || !_applied.ContainsKey(node) ? null : node;
        }

        private string Lookup(string spanNodeId)
        {
            if (!_resolved.TryGetValue(spanNodeId, out string node))
            {
                node = _drawnAs(_states, spanNodeId, _recordNodes);
                if (node == null && _merged.TryGetValue(spanNodeId, out string merged) && _recordNodes.Contains(merged))
                {
                    node = merged;
                }

                // When the cache already holds MaxResolvedIds entries, it is emptied before the
                // new one is added, and ResolveCacheResets counts that.
                if (_resolved.Count >= MaxResolvedIds)
                {
                    _resolved.Clear();
                    ResolveCacheResets++;
                }

                _resolved[spanNodeId] = node;
            }

            return node;
        }

        public int ResolvedIdsCached => _resolved.Count;
        public long ResolveCacheResets { get; private set; }
        public long UnmatchedSpanIds { get; private set; }

        /// <summary>
        /// Without states, an id resolves to itself only if the record contains it; with states,
        /// the snapshot's DrawnAs decides.
        /// </summary>
        private static string DefaultDrawnAs(LayoutStateSnapshot states, string nodeId, ISet<string> recordNodeIds)
        {
            return states == null
                ? (nodeId != null && recordNodeIds.Contains(nodeId) ? nodeId : null)
                : states.DrawnAs(nodeId, recordNodeIds);
        }

        /// <summary>
        /// With no record shown, or one that lacks the id, a newly tracked facility starts out
        /// retiring.
        /// </summary>
        public void Track(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId))
            {
                return;
            }

            _facilities.Add(nodeId);
            _planner.Track(nodeId);
            if (_displayed == null || !_recordNodes.Contains(nodeId))
            {
                _retiring.Add(nodeId);
            }
        }

        /// <summary>
        /// Removes the id from the tracked, retiring and applied sets and from the planner.
        /// </summary>
        public void Untrack(string nodeId)
        {
            if (string.IsNullOrEmpty(nodeId))
            {
                return;
            }

            _facilities.Remove(nodeId);
            _retiring.Remove(nodeId);
            _applied.Remove(nodeId);
            _planner.Untrack(nodeId);
        }

        public bool HasWork => _planner.HasWork;

        /// <summary>
        /// After the planner fills apply, each placed entry records its position in Applied and
        /// each unplaced one drops out of it.
        /// </summary>
        public void Frame(Func<string, bool> isOccupied, List<NodePlacement> apply,
            List<string> newlyHeld, List<string> released)
        {
            _planner.Plan(isOccupied, apply, newlyHeld, released);
            for (int i = 0; i < apply.Count; i++)
            {
                NodePlacement placement = apply[i];
                if (placement.IsPlaced)
                {
                    _applied[placement.NodeId] = placement.Position;
                }
                else
                {
                    _applied.Remove(placement.NodeId);
                }
            }
        }

        /// <summary>
        /// Only reports; _retiring is left unchanged. An id is ready when the planner does not
        /// delay occupied platforms, when isOccupied returns false for it, or when SurvivorOf finds
        /// a survivor for it.
        /// </summary>
        public void TakeRetirements(Func<string, bool> isOccupied, List<string> ready)
        {
            if (isOccupied == null)
            {
                throw new ArgumentNullException(nameof(isOccupied));
            }

            if (ready == null)
            {
                throw new ArgumentNullException(nameof(ready));
            }

            ready.Clear();
            _scratch.Clear();
            // Iterates a copy, so the sorted set may change during the callbacks without breaking
            // the loop.
            _scratch.AddRange(_retiring);
            foreach (string facility in _scratch)
            {
                if (!_planner.DelayMovingOccupiedPlatforms || !isOccupied(facility)
                    || SurvivorOf(facility) != null)
                {
                    ready.Add(facility);
                }
            }
        }

        /// <summary>
        /// Untracks over a copied list because Untrack removes from _facilities. AliasSetChanges,
        /// ResolveCacheResets and UnmatchedSpanIds keep their counts.
        /// </summary>
        public void Clear()
        {
            ForgetHistory();
            foreach (string facility in new List<string>(_facilities))
            {
                Untrack(facility);
            }

            _table.Replace(null, 0L);
            _displayed = null;
            _recordNodes.Clear();
            _merged.Clear();
            _states = null;
            _aliasFingerprint = null;
            _resolved.Clear();
            _retiring.Clear();
            _applied.Clear();
        }
    }

    public readonly struct ServerGridReadoutEntry
    {
        public readonly string Id;
        public readonly NeutralLayoutPosition Position;
        public readonly bool Visible;
        public readonly bool Held;
        public readonly string State;

        public ServerGridReadoutEntry(string id, NeutralLayoutPosition position, bool visible,
            bool held, string state)
        {
            Id = id;
            Position = position;
            Visible = visible;
            Held = held;
            State = state;
        }
    }

    public static partial class ServerGridReadout
    {
        /// <summary>
        /// Throws on a null record; null entries give zero placed and zero held. An entry that is
        /// both visible and held adds to both counts.
        /// </summary>
        public static string Format(ServerGridRecord record, IReadOnlyList<ServerGridReadoutEntry> entries)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            int placed = 0;
            int held = 0;
            if (entries != null)
            {
                foreach (ServerGridReadoutEntry entry in entries)
                {
                    if (entry.Visible)
                    {
                        placed++;
                    }

                    if (entry.Held)
                    {
                        held++;
                    }
                }
            }

            return string.Format(CultureInfo.InvariantCulture,
                "[Layout] Readout grid={0:N} record={1} fact={2} nodes={3} applied={4} placed={5} held={6} states={7}",
                record.Grid, record.RecordDigestHex, record.FactOffset, record.Nodes.Count,
                AppliedDigestHex(entries), placed, held, StatesDigestHex(entries));
        }

        /// <summary>
        /// Writes one line per entry (id, tab, state or "none" when null, newline) in ordinal id
        /// order, so the digest does not depend on the order of entries.
        /// </summary>
        public static string StatesDigestHex(IReadOnlyList<ServerGridReadoutEntry> entries)
        {
            var canonical = new StringBuilder();
            foreach (ServerGridReadoutEntry entry in Sorted(entries))
            {
                canonical.Append(entry.Id).Append('\t').Append(entry.State ?? "none").Append('\n');
            }

            return Sha256Hex(canonical.ToString());
        }

        /// <summary>
        /// Copies before sorting, so the caller's list is not reordered; null yields an empty list.
        /// </summary>
        private static List<ServerGridReadoutEntry> Sorted(IReadOnlyList<ServerGridReadoutEntry> entries)
        {
            List<ServerGridReadoutEntry> sorted = entries == null
                ? new List<ServerGridReadoutEntry>()
                : new List<ServerGridReadoutEntry>(entries);
            sorted.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            return sorted;
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters.
        /// </summary>
        private static string Sha256Hex(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var hex = new StringBuilder(bytes.Length * 2);
                foreach (byte value in bytes)
                {
                    hex.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }

                return hex.ToString();
            }
        }
    }
}
