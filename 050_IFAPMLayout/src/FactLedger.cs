using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Layout
{
    /// <summary>
    /// The folded layout facts, with the per-subject bookkeeping the membership rules read, at
    /// 3600-tick bucket granularity.
    /// </summary>
    /// <remarks>
    /// The ledger is one bounded record: every fact, each at the first offset it was accepted at,
    /// and the per-subject bookkeeping the rules below consult. It folds the layout log and a
    /// snapshot's prefix the same way, and it folds the topology and the membership the same way:
    /// membership is one of the kinds, so the fold is one fold, and a retired subject is readable
    /// but absent from the topology view.
    ///
    /// Membership is settled by buckets, not by receipt order: a membership fact at a later bucket
    /// stands over one at an earlier bucket, and at equal buckets a revive stands over a retire.
    /// Sightings are what the retire rule consults, kept as each subject's newest bucket.
    ///
    /// Every fold refuses an offset it has already laid a different fact at: two facts cannot
    /// share one stream entry.
    /// </remarks>
    public sealed class FactLedger
    {
        /// <summary>
        /// The bucket width, in ticks: the span of time a sighting or membership fact stands for.
        /// </summary>
        public const long BucketTicks = 3_600L;

        /// <summary>
        /// The history a layout keeps, in buckets, past the lag, before a silent subject is due
        /// for retirement.
        /// </summary>
        public const long HistoryBuckets = 24;

        /// <summary>
        /// The lag before a silent subject counts as gone: two buckets, for the traces still
        /// arriving for the window that just closed.
        /// </summary>
        public const long LagBuckets = 2;

        /// <summary>
        /// The newest offset folded, -1 when the ledger holds nothing: a snapshot names the offset
        /// its prefix reaches, and a fresh stream needs one less.
        /// </summary>
        public long Offset { get; private set; } = -1;

        /// <summary>How many facts the ledger holds.</summary>
        public int Count
        {
            get { return _byKey.Count; }
        }

        /// <summary>The grids the ledger holds a fact for.</summary>
        public IEnumerable<Guid> Grids
        {
            get { return _byGrid.Keys; }
        }

        /// <summary>
        /// Folds a fact into the ledger; returns whether it was new (first offset wins).
        /// </summary>
        /// <remarks>
        /// A fact already known keeps its first offset. A new fact at an offset another fact
        /// already holds is refused: one stream entry is one fact. Either way the ledger's offset
        /// advances to the newest offset it was given.
        /// </remarks>
        public bool Accept(LayoutFact fact, long offset, string reportedBy = null)
        {
            if (fact == null)
            {
                throw new ArgumentNullException(nameof(fact));
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), offset, "An offset is zero or more.");
            }
            // When the fact is already known, its first offset is kept and the new offset is not
            // reserved. The ledger offset still moves forward, so a re-delivery is quiet even at
            // an offset another fact holds.
            if (_byKey.ContainsKey(fact.Key))
            {
                if (offset > Offset)
                {
                    Offset = offset;
                }
                return false;
            }
            // This check comes after the known-key check, so only a different fact at a taken
            // offset is refused.
            if (_offsets.Contains(offset))
            {
                throw new ArgumentException(
                    string.Format("Offset {0} already holds another fact; a stream entry is one fact.", offset),
                    nameof(offset));
            }
            // Offset only grows. Folding an older offset later never lowers it.
            if (offset > Offset)
            {
                Offset = offset;
            }
            _offsets.Add(offset);
            var held = new OffsetFact(fact, offset);
            _byKey.Add(fact.Key, held);
            // Who named this fact first; the caller says who it read from, and the name stays
            // with the key without the log being re-read.
            if (!string.IsNullOrEmpty(reportedBy))
            {
                _reportedBy[fact.Key] = reportedBy;
            }
            // Each grid's list keeps acceptance order, which TopologyFacts and RetiresDue read in.
            if (!_byGrid.TryGetValue(fact.Grid, out var held_in_grid))
            {
                held_in_grid = new List<OffsetFact>();
                _byGrid.Add(fact.Grid, held_in_grid);
            }
            held_in_grid.Add(held);
            // Bookkeeping runs only for new facts. A duplicate never moves a sighting or a
            // membership.
            Track(fact);
            return true;
        }

        /// <summary>Who named a fact first, or null when the ledger holds no name for it.</summary>
        public string ReportedBy(string key)
        {
            return _reportedBy.TryGetValue(key ?? throw new ArgumentNullException(nameof(key)), out var held)
                ? held
                : null;
        }

        /// <summary>
        /// Every subject's newest bucket, for the snapshot a reader writes: the sightings the rules
        /// read, carried so a reader adopting the prefix decays a subject that fell silent in it
        /// exactly as the reader that laid the prefix would.
        /// </summary>
        /// <remarks>Ordinal by key.</remarks>
        public IReadOnlyList<(string Subject, long Bucket)> LastSightings()
        {
            return _lastSighting
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => (pair.Key, pair.Value))
                .ToList();
        }

        /// <summary>
        /// Adopts a snapshot's topology prefix into an empty ledger: the snapshot's facts at their
        /// offsets, the sightings its rules read, and the offset the prefix reaches.
        /// </summary>
        /// <remarks>
        /// The facts must be topology facts, each carried once, at distinct offsets no later than
        /// the offset the prefix reaches; the sightings must name subjects the snapshot carries,
        /// each once, at buckets from the subject's own to the reader's current one. The facts fold
        /// the ordinary way and the sightings are adopted raw.
        /// </remarks>
        /// <param name="asOfOffset">The offset the facts' prefix reaches.</param>
        /// <param name="facts">The snapshot's facts, each with the offset it is at.</param>
        /// <param name="lastSightings">Every subject's newest bucket.</param>
        public void AcceptSnapshot(
            long asOfOffset,
            IEnumerable<(OffsetFact Fact, string ReportedBy)> facts,
            IEnumerable<(string Subject, long Bucket)> lastSightings)
        {
            AcceptSnapshotCore(asOfOffset, facts, lastSightings, long.MaxValue);
        }

        /// <summary>Adopts a snapshot, bounding the sightings' buckets by a tick.</summary>
        [Obsolete("Readers apply no clock to facts (C-3, founder 2026-10-08): use the overload without notAfterTick.")]
        public void AcceptSnapshot(
            long asOfOffset,
            IEnumerable<(OffsetFact Fact, string ReportedBy)> facts,
            IEnumerable<(string Subject, long Bucket)> lastSightings,
            long notAfterTick)
        {
            AcceptSnapshotCore(asOfOffset, facts, lastSightings, notAfterTick);
        }

        internal void AcceptSnapshotCore(
            long asOfOffset,
            IEnumerable<(OffsetFact Fact, string ReportedBy)> facts,
            IEnumerable<(string Subject, long Bucket)> lastSightings,
            long notAfterTick)
        {
            // An offset of -1 together with no facts is what marks the ledger as never having
            // folded anything.
            if (Count != 0 || Offset != -1)
            {
                throw new ArgumentException("A snapshot is adopted into an empty ledger.", nameof(facts));
            }
            if (asOfOffset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(asOfOffset), asOfOffset, "An offset is zero or more.");
            }
            var adopted = (facts ?? throw new ArgumentNullException(nameof(facts))).ToList();
            var topology = new Dictionary<string, LayoutFact>(StringComparer.Ordinal);
            var offsets = new HashSet<long>();
            // Every fact and sighting is checked before anything is folded. A snapshot that fails
            // leaves the ledger empty.
            foreach (var (held, _) in adopted)
            {
                if (held == null)
                {
                    throw new ArgumentException("A snapshot fact is required.", nameof(facts));
                }
                if (!held.Fact.IsTopology)
                {
                    throw new ArgumentException("A snapshot carries topology facts only.", nameof(facts));
                }
                if (held.FirstOffset > asOfOffset)
                {
                    throw new ArgumentException("A snapshot fact is at or before the snapshot's offset.", nameof(facts));
                }
                if (topology.ContainsKey(held.Fact.Key))
                {
                    throw new ArgumentException("A snapshot carries each fact once.", nameof(facts));
                }
                if (!offsets.Add(held.FirstOffset))
                {
                    throw new ArgumentException("A snapshot gives each fact its own first offset.", nameof(facts));
                }
                topology.Add(held.Fact.Key, held.Fact);
            }
            // With notAfterTick at long.MaxValue, the ceiling is long.MaxValue / 3600, so only the
            // lower bound of a sighting's bucket constrains it.
            var ceiling = BucketOf(notAfterTick);
            var sightings = (lastSightings ?? throw new ArgumentNullException(nameof(lastSightings))).ToList();
            var subjects = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (subject, bucket) in sightings)
            {
                if (subject == null || !topology.TryGetValue(subject, out var held) || !IsSubject(held))
                {
                    throw new ArgumentException(
                        "A sighting names a service, dependency or edge the snapshot holds.", nameof(lastSightings));
                }
                if (!subjects.Add(subject))
                {
                    throw new ArgumentException("A snapshot carries each subject's sighting once.", nameof(lastSightings));
                }
                // A sighting older than the subject's own first-received bucket would be
                // overridden by Accept's own sighting, so it is refused.
                if (bucket < BucketOf(held.FirstReceivedTick) || bucket > ceiling)
                {
                    throw new ArgumentException(
                        "A sighting's bucket is from the subject's own to the reader's current one.",
                        nameof(lastSightings));
                }
            }
            foreach (var (held, reportedBy) in adopted)
            {
                Accept(held.Fact, held.FirstOffset, reportedBy);
            }
            // Accept has already sighted each subject at its first-received bucket. Sighted keeps
            // the newer bucket, so an adopted sighting can only move a subject's bucket forward.
            foreach (var (subject, bucket) in sightings)
            {
                Sighted(subject, bucket);
            }
            // The offset moves to the prefix's reach even when the last fact sits earlier, so the
            // next fold continues after the snapshot.
            if (asOfOffset > Offset)
            {
                Offset = asOfOffset;
            }
        }

        /// <summary>Whether the ledger holds a fact at a key.</summary>
        public bool Contains(string key)
        {
            return _byKey.ContainsKey(key ?? throw new ArgumentNullException(nameof(key)));
        }

        /// <summary>
        /// Every fact with the offset it was accepted at, in offset order.
        /// </summary>
        public IReadOnlyList<OffsetFact> All()
        {
            return _byKey.Values.OrderBy(f => f.FirstOffset).ToList();
        }

        /// <summary>
        /// A grid's topology facts, in the order they were accepted.
        /// </summary>
        public IReadOnlyList<OffsetFact> TopologyFacts(Guid grid)
        {
            return _byGrid.TryGetValue(grid, out var facts)
                ? facts.Where(f => f.Fact.IsTopology).ToList()
                : Array.Empty<OffsetFact>();
        }

        /// <summary>
        /// A grid's topology as the placer and the web read it: the folded facts, minus what
        /// membership has retired.
        /// </summary>
        public LayoutTopology Topology(Guid grid)
        {
            if (!_byGrid.TryGetValue(grid, out var all))
            {
                return LayoutTopology.Empty;
            }
            // Retirement is looked up by each fact's own key. A retired edge or node is left out
            // here but stays readable through All and TopologyFacts.
            var facts = all.Select(f => f.Fact).Where(f => !IsRetired(f.Key)).ToList();
            var nodes = new Dictionary<string, LayoutNodeKind>(StringComparer.Ordinal);
            foreach (var dependency in facts.Where(f => f.Kind == FactKind.Dependency))
            {
                nodes[dependency.Fields[0]] = LayoutNodeKind.Dependency;
            }
            // A name laid both as a dependency and as a service stands as the service.
            foreach (var service in facts.Where(f => f.Kind == FactKind.Service))
            {
                nodes[service.Fields[0]] = LayoutNodeKind.Service;
            }
            // Two merges do not fold end to end: only a dependency merges, and only into a service,
            // so no merge target is itself merged away. A name that already has its own alias
            // settles where the first fact said it did.
            var merges = new Dictionary<string, string>(StringComparer.Ordinal);
            // Aliases are taken in ordinal key order, so when one dependency has several aliases,
            // the lowest key decides where it merges.
            foreach (var alias in facts
                .Where(f => f.Kind == FactKind.Alias)
                .OrderBy(f => f.Key, StringComparer.Ordinal))
            {
                var subject = alias.Fields[0];
                var canonical = alias.Fields[1];
                // Both ends must be present in nodes. An alias whose dependency or service is
                // retired or missing merges nothing.
                if (!merges.ContainsKey(subject) &&
                    nodes.TryGetValue(subject, out var subjectKind) && subjectKind == LayoutNodeKind.Dependency &&
                    nodes.TryGetValue(canonical, out var canonicalKind) && canonicalKind == LayoutNodeKind.Service)
                {
                    merges.Add(subject, canonical);
                }
            }
            foreach (var subject in merges.Keys)
            {
                nodes.Remove(subject);
            }
            string Canonical(string id)
            {
                return merges.TryGetValue(id, out var target) ? target : id;
            }
            var edges = new HashSet<(string From, string To)>();
            foreach (var edge in facts.Where(f => f.Kind == FactKind.Edge))
            {
                // Edges are rewritten to merge targets. An edge between a merged dependency and
                // its own service collapses to a self edge and is dropped.
                var from = Canonical(edge.Fields[0]);
                var to = Canonical(edge.Fields[1]);
                if (!string.Equals(from, to, StringComparison.Ordinal) &&
                    nodes.ContainsKey(from) && nodes.ContainsKey(to))
                {
                    edges.Add((from, to));
                }
            }
            return new LayoutTopology(
                nodes.Select(n => new LayoutNode(n.Key, n.Value)),
                edges.Select(e => new LayoutEdge(e.From, e.To)),
                merges.Select(m => new LayoutMerge(m.Key, m.Value)));
        }

        /// <summary>True where a subject's own membership fact is standing as a retire.</summary>
        public bool IsRetired(string subjectKey)
        {
            return _membership.TryGetValue(subjectKey ?? throw new ArgumentNullException(nameof(subjectKey)), out var standing)
                && standing.Retired;
        }

        /// <summary>True where a seen fact for the subject in the given bucket has been laid.</summary>
        public bool HasSeen(LayoutFact subject, long bucket)
        {
            if (subject == null)
            {
                throw new ArgumentNullException(nameof(subject));
            }
            return _byKey.ContainsKey(FactKeys.Key(subject.Grid, FactKind.Seen, new[] { subject.Key, bucket.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
        }

        /// <summary>
        /// The retire answers due for a grid's subjects: facts in key order.
        /// </summary>
        /// <remarks>
        /// A subject is due when it is not already retired and its newest sighting, if any, is at
        /// least the lag and the history back from the given bucket; a retire already laid for that
        /// bucket is not owed again.
        /// </remarks>
        public IReadOnlyList<LayoutFact> RetiresDue(Guid grid, long bucket, long tick)
        {
            if (!_byGrid.TryGetValue(grid, out var held))
            {
                return Array.Empty<LayoutFact>();
            }
            // Example: at bucket 100 the cut is 100 − 2 − 24 = 74. A subject last seen at 74 is
            // due, and one last seen at 75 is not.
            var latestAllowed = bucket - LagBuckets - HistoryBuckets;
            return held
                .Select(f => f.Fact)
                .Where(IsSubject)
                .Where(f => !IsRetired(f.Key))
                .Where(f => !_lastSighting.TryGetValue(f.Key, out var seen) || seen <= latestAllowed)
                .Select(f => LayoutFact.Membership(FactKind.Retire, f, bucket, tick))
                .Where(r => !_byKey.ContainsKey(r.Key))
                .OrderBy(r => r.Key, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The revive answer to a retired subject sighted again, or nothing where none is due —
        /// not retired, or the revive already laid.
        /// </summary>
        public LayoutFact ReviveFor(LayoutFact subject, long bucket, long tick)
        {
            if (subject == null)
            {
                throw new ArgumentNullException(nameof(subject));
            }
            if (!IsRetired(subject.Key))
            {
                return null;
            }
            var revive = LayoutFact.Membership(FactKind.Revive, subject, bucket, tick);
            // A revive already laid for this subject and bucket is not owed again, even if the
            // subject still reads as retired.
            return _byKey.ContainsKey(revive.Key) ? null : revive;
        }

        /// <summary>The bucket a tick falls in.</summary>
        public static long BucketOf(long tick)
        {
            // This rounds toward negative infinity rather than zero. Tick −1 gives (−1 − 3600 + 1)
            // / 3600 = −1, tick −3600 gives −7199 / 3600 = −1, and tick −3601 gives −2. Checked
            // arithmetic throws on ticks within 3599 of long.MinValue.
            return tick < 0 ? checked(tick - BucketTicks + 1) / BucketTicks : tick / BucketTicks;
        }

        // One appraisal of which facts count as a subject, shared by the fold and the rules.
        private static bool IsSubject(LayoutFact fact)
        {
            return fact.IsNode || fact.Kind == FactKind.Edge;
        }

        private void Track(LayoutFact fact)
        {
            if (IsSubject(fact))
            {
                // A subject counts as sighted at the bucket it was first received in, so a fresh
                // subject is not due at once.
                Sighted(fact.Key, BucketOf(fact.FirstReceivedTick));
                return;
            }
            // Aliases affect neither sightings nor membership.
            if (fact.Kind == FactKind.Alias)
            {
                return;
            }
            var subject = fact.Fields[0];
            // Seen, retire and revive facts are expected to carry a bucket. Reading Value on a
            // missing one throws.
            var bucket = fact.Bucket.Value;
            if (fact.Kind == FactKind.Seen)
            {
                // The fact-level sighting the lag rule consults: the fact's bucket, not a clock.
                Sighted(subject, bucket);
                return;
            }
            var retire = fact.Kind == FactKind.Retire;
            // A later bucket replaces the standing. At an equal bucket only a revive replaces it,
            // so a retire never overturns a revive of the same bucket, whatever order they arrive
            // in.
            if (!_membership.TryGetValue(subject, out var standing) || bucket > standing.Bucket ||
                (bucket == standing.Bucket && !retire))
            {
                _membership[subject] = (bucket, retire);
            }
        }

        /// <summary>One sighting folds in: a subject keeps its newest bucket.</summary>
        private void Sighted(string subject, long bucket)
        {
            // Sightings only move forward. An older seen fact arriving late leaves the newer
            // bucket in place.
            if (!_lastSighting.TryGetValue(subject, out var previous) || bucket > previous)
            {
                _lastSighting[subject] = bucket;
            }
        }

        private readonly Dictionary<string, OffsetFact> _byKey = new Dictionary<string, OffsetFact>(StringComparer.Ordinal);
        // Who named each fact first: the same key laid by two hands is the same fact, so one name
        // stands per key.
        private readonly Dictionary<string, string> _reportedBy = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<Guid, List<OffsetFact>> _byGrid = new Dictionary<Guid, List<OffsetFact>>();
        /// <summary>
        /// These are the offsets held by distinct facts. A re-delivered fact's offset is never
        /// added, because Accept returns before reaching this set.
        /// </summary>
        private readonly HashSet<long> _offsets = new HashSet<long>();
        private readonly Dictionary<string, long> _lastSighting = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, (long Bucket, bool Retired)> _membership = new Dictionary<string, (long, bool)>(StringComparer.Ordinal);
    }
}
