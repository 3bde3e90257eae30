using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Layout
{
    /// <summary>
    /// The layout algorithm, wired end to end.
    /// </summary>
    /// <remarks>
    /// The pipeline's stage order: FILTER (this class) → COORDINATES (<see cref="LayoutSolver"/>)
    /// → RECORD (<see cref="LayoutRecord.Build"/>).
    /// </remarks>
    public static class LayoutEngine
    {
        /// <summary>
        /// The default display delay. It is carried into the record, so replay must pass the same
        /// value or the digests differ.
        /// </summary>
        public const long DefaultDisplayDelayMs = 3000;

        /// <summary>
        /// The most nodes drawn: the laid-out graph above this is truncated to what is shown.
        /// </summary>
        public const int MaxShownNodes = 500;

        /// <summary>The most edges drawn.</summary>
        public const int MaxShownEdges = 2000;

        /// <summary>
        /// The most nodes the computation places. Above <see cref="MaxShownNodes"/>, so
        /// ordinary maps truncate rendering only.
        /// </summary>
        public const int MaxPlacedNodes = 2000;

        /// <summary>
        /// The record for a grid's topology facts whose arrival offset is at or before
        /// <paramref name="upToOffset"/>, or for all of them when no offset is given.
        /// </summary>
        public static LayoutRecord Compute(
            LayoutEnvironment environment,
            Guid grid,
            FactLedger ledger,
            long displayDelayMs = DefaultDisplayDelayMs,
            long? upToOffset = null)
        {
            return Run(environment, grid, ledger, displayDelayMs, upToOffset).Record;
        }

        /// <summary>
        /// <see cref="Compute"/> with the truncation counts: the record built from what the
        /// engine placed and showed, and, beside it, how much the caps kept out.
        /// </summary>
        public static LayoutComputation Run(
            LayoutEnvironment environment,
            Guid grid,
            FactLedger ledger,
            long displayDelayMs = DefaultDisplayDelayMs,
            long? upToOffset = null)
        {
            if (ledger == null)
            {
                throw new ArgumentNullException(nameof(ledger));
            }
            if (upToOffset.HasValue)
            {
                // Only facts at or before the offset survive. This makes a later replay at the
                // same offset see exactly the inputs the record saw.
                ledger = Prefix(ledger, grid, upToOffset.Value);
            }
            IReadOnlyList<OffsetFact> facts = ledger.TopologyFacts(grid);
            // An empty scope has no record.
            if (facts.Count == 0)
            {
                // An empty scope returns a null Record. Reproduces then treats this as not
                // reproduced.
                return new LayoutComputation(null, 0, 0, 0);
            }
            Dictionary<string, (long Offset, string Key)> first = FirstAppearance(facts);
            LayoutTopology everything = Everything(facts);
            // Placement takes the first MaxPlacedNodes ids by first appearance. A node that
            // arrives later can therefore never push out an earlier one.
            HashSet<string> placedIds = new HashSet<string>(
                Order(everything.Nodes.Select(n => n.Id), first).Take(MaxPlacedNodes),
                StringComparer.Ordinal);
            // Only edges with both ends placed reach the solver. Merges are left out of placement.
            LayoutTopology consistent = new LayoutTopology(
                everything.Nodes.Where(n => placedIds.Contains(n.Id)),
                everything.Edges.Where(e => placedIds.Contains(e.Caller) && placedIds.Contains(e.Callee)),
                null);
            // Positions depend on this constant. Changing it moves every position and breaks
            // reproduction of existing records.
            IReadOnlyList<NeutralPosition> positions = LayoutSolver.Solve(consistent, facts, 128000L);
            Dictionary<string, NeutralPosition> placed = positions.ToDictionary(p => p.Id, StringComparer.Ordinal);

            // Merges over the ledger's topology: a covered node rides its EARLIEST member's
            // position, the earliest by first appearance.
            LayoutTopology ledgerTopology = ledger.Topology(grid);
            Dictionary<string, List<string>> membersOf = ledgerTopology.Merged
                .GroupBy(m => m.To, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(m => m.From).ToList(), StringComparer.Ordinal);
            // A node that merged others takes the earliest of itself and its members. For example,
            // if A at offset 5 absorbs B at offset 2, A is drawn at B's position.
            Dictionary<string, string> earliestMember = ledgerTopology.Nodes.ToDictionary(
                n => n.Id, n => membersOf.TryGetValue(n.Id, out List<string> riders)
                    ? Order(riders.Append(n.Id), first).First()
                    : n.Id,
                StringComparer.Ordinal);
            // A node is shown only when its earliest member was placed; one whose earliest
            // member is past the cap has no position to ride and is counted as not shown.
            HashSet<string> shownIds = new HashSet<string>(
                Order(ledgerTopology.Nodes.Where(n => placedIds.Contains(earliestMember[n.Id])).Select(n => n.Id),
                    first).Take(MaxShownNodes),
                StringComparer.Ordinal);
            // Each edge's first appearance, keyed by its merge-resolved endpoints.
            Dictionary<string, string> mergedInto = ledgerTopology.Merged.ToDictionary(
                m => m.From, m => m.To, StringComparer.Ordinal);
            string resolve(string id) => mergedInto.TryGetValue(id, out string canonical) ? canonical : id;
            Dictionary<(string, string), (long Offset, string Key)> edgeFirst = new Dictionary<(string, string), (long Offset, string Key)>();
            // Edge order is keyed by merge-resolved ends. Resolution goes one step only; a chained
            // merge is not followed further.
            foreach (OffsetFact fact in facts.Where(f => f.Fact.Kind == FactKind.Edge))
            {
                (string, string) fields = (resolve(fact.Fact.Fields[0]), resolve(fact.Fact.Fields[1]));
                (long, string) candidate = (fact.FirstOffset, fact.Fact.Key);
                // Ties on offset go to the ordinally lower fact key, so the winner does not depend
                // on the order facts are listed.
                if (!edgeFirst.TryGetValue(fields, out (long, string) known)
                    || candidate.Item1 < known.Item1
                    || (candidate.Item1 == known.Item1 && string.CompareOrdinal(candidate.Item2, known.Item2) < 0))
                {
                    edgeFirst[fields] = candidate;
                }
            }
            List<LayoutEdge> placedEdges = ledgerTopology.Edges.Where(e => shownIds.Contains(e.Caller) && shownIds.Contains(e.Callee)).ToList();
            // Edges with no recorded first appearance sort last, using long.MaxValue, and then by
            // caller and callee.
            List<LayoutEdge> edges = placedEdges
                .OrderBy(e => edgeFirst.TryGetValue((e.Caller, e.Callee), out (long Offset, string Key) position) ? position.Offset : long.MaxValue)
                .ThenBy(e => e.Caller, StringComparer.Ordinal)
                .ThenBy(e => e.Callee, StringComparer.Ordinal)
                .Take(MaxShownEdges)
                .ToList();
            List<LayoutMerge> merges = ledgerTopology.Merged.Where(m => shownIds.Contains(m.To)).ToList();
            Dictionary<string, LayoutMerge> mergeOf = merges.ToDictionary(m => m.From, StringComparer.Ordinal);
            // Merges are capped in their members' first-appearance order, the same order used for
            // nodes.
            List<LayoutMerge> carriedMerges = Order(merges.Select(m => m.From), first)
                .Take(MaxShownNodes)
                .Select(from => mergeOf[from])
                .ToList();
            LayoutTopology drawn = new LayoutTopology(
                ledgerTopology.Nodes.Where(n => shownIds.Contains(n.Id)),
                edges,
                carriedMerges);
            IEnumerable<NeutralPosition> drawnPositions = drawn.Nodes.Select(n =>
            {
                // This lookup cannot miss: shownIds only admits nodes whose earliest member is in
                // placedIds, and every placed id was solved.
                NeutralPosition at = placed[earliestMember[n.Id]];
                return new NeutralPosition(n.Id, at.East, at.North, at.Up);
            });

            // Each count is what a cap removed at that stage. Truncated is true as soon as any
            // count is above zero.
            int nodesNotPlaced = everything.Nodes.Count - placedIds.Count;
            int nodesNotShown = ledgerTopology.Nodes.Count - shownIds.Count;
            int edgesNotShown = placedEdges.Count - edges.Count;
            int mergesNotShown = merges.Count - carriedMerges.Count;
            return new LayoutComputation(
                LayoutRecord.Build(environment, grid, "layout-1", facts, drawn, drawnPositions, displayDelayMs),
                nodesNotPlaced, nodesNotShown, edgesNotShown, mergesNotShown);
        }

        /// <summary>
        /// Reproduces a record from its own ledger: true only when recomputation up to the
        /// record's fact offset yields the identical RecordDigest.
        /// </summary>
        public static bool Reproduces(
            LayoutRecord record,
            FactLedger ledger,
            long displayDelayMs = DefaultDisplayDelayMs)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }
            // Only "layout-1" can be replayed by this code. Any other version is reported as not
            // reproduced rather than recomputed.
            if (!string.Equals(record.AlgorithmVersion, "layout-1", StringComparison.Ordinal))
            {
                return false;
            }
            // Recomputing at the record's own offset ignores facts that arrived later, so a grown
            // ledger still reproduces an older record.
            LayoutRecord replay = Compute(record.Environment, record.Grid, ledger, displayDelayMs, record.FactOffset);
            return replay != null && replay.RecordDigest.SequenceEqual(record.RecordDigest);
        }

        // Every node with its kind (a service fact overrides a dependency fact of the same id),
        // and every distinct edge whose two ends are both known nodes.
        private static LayoutTopology Everything(IReadOnlyList<OffsetFact> facts)
        {
            Dictionary<string, LayoutNodeKind> kinds = new Dictionary<string, LayoutNodeKind>(StringComparer.Ordinal);
            // Dependencies are written first so a later Service write for the same id overwrites
            // them.
            foreach (OffsetFact fact in facts.Where(f => f.Fact.Kind == FactKind.Dependency))
            {
                kinds[fact.Fact.Fields[0]] = LayoutNodeKind.Dependency;
            }
            foreach (OffsetFact fact in facts.Where(f => f.Fact.Kind == FactKind.Service))
            {
                kinds[fact.Fact.Fields[0]] = LayoutNodeKind.Service;
            }
            // Edges to unknown nodes are dropped, and duplicate caller and callee pairs collapse
            // to one.
            IEnumerable<LayoutEdge> edges = facts.Where(f => f.Fact.Kind == FactKind.Edge)
                .Select(f => (f.Fact.Fields[0], f.Fact.Fields[1]))
                .Where(e => kinds.ContainsKey(e.Item1) && kinds.ContainsKey(e.Item2))
                .Distinct()
                .Select(e => new LayoutEdge(e.Item1, e.Item2));
            return new LayoutTopology(
                kinds.Select(k => new LayoutNode(k.Key, k.Value)),
                edges,
                null);
        }

        // Each node's first appearance: the lowest arrival offset, then the lowest fact key.
        private static Dictionary<string, (long Offset, string Key)> FirstAppearance(IReadOnlyList<OffsetFact> facts)
        {
            Dictionary<string, (long Offset, string Key)> first = new Dictionary<string, (long Offset, string Key)>(StringComparer.Ordinal);
            foreach (OffsetFact fact in facts.Where(f => f.Fact.IsNode))
            {
                string id = fact.Fact.Fields[0];
                if (!first.TryGetValue(id, out (long Offset, string Key) known)
                    || fact.FirstOffset < known.Offset
                    || (fact.FirstOffset == known.Offset && string.CompareOrdinal(fact.Fact.Key, known.Key) < 0))
                {
                    first[id] = (fact.FirstOffset, fact.Fact.Key);
                }
            }
            return first;
        }

        // First-appearance order: arrival offset, then the first fact's key, then the id.
        private static IOrderedEnumerable<string> Order(IEnumerable<string> ids, Dictionary<string, (long Offset, string Key)> first)
        {
            return ids
                .OrderBy(id => first.TryGetValue(id, out (long Offset, string Key) seen) ? seen.Offset : long.MaxValue)
                .ThenBy(id => first.TryGetValue(id, out (long Offset, string Key) seen) ? seen.Key : id, StringComparer.Ordinal)
                .ThenBy(id => id, StringComparer.Ordinal);
        }

        // The prefix the layout covers: topology facts at or before the offset, filtered to
        // the grid, replayed in offset order. The arrival offset rides along unchanged.
        private static FactLedger Prefix(FactLedger ledger, Guid grid, long offset)
        {
            FactLedger bounded = new FactLedger();
            // Facts are replayed in offset order, and each keeps its original offset and reporter.
            foreach (OffsetFact fact in ledger.TopologyFacts(grid).Where(f => f.FirstOffset <= offset).OrderBy(f => f.FirstOffset))
            {
                bounded.Accept(fact.Fact, fact.FirstOffset, ledger.ReportedBy(fact.Fact.Key));
            }
            return bounded;
        }
    }

    /// <summary>
    /// What the engine computed: the record, and how many nodes, edges and merges the caps
    /// kept out of it.
    /// </summary>
    public sealed class LayoutComputation
    {
        public LayoutComputation(LayoutRecord record, int nodesNotPlaced, int nodesNotShown, int edgesNotShown)
            : this(record, nodesNotPlaced, nodesNotShown, edgesNotShown, 0)
        {
        }

        public LayoutComputation(LayoutRecord record, int nodesNotPlaced, int nodesNotShown, int edgesNotShown, int mergesNotShown)
        {
            Record = record;
            NodesNotPlaced = nodesNotPlaced;
            NodesNotShown = nodesNotShown;
            EdgesNotShown = edgesNotShown;
            MergesNotShown = mergesNotShown;
        }

        public LayoutRecord Record { get; }

        /// <summary>Nodes the placement cap kept out of the computation.</summary>
        public int NodesNotPlaced { get; }

        /// <summary>Nodes kept off the drawn surface.</summary>
        public int NodesNotShown { get; }

        /// <summary>Relationships the cap kept off the drawn surface.</summary>
        public int EdgesNotShown { get; }

        /// <summary>Merge associations the cap kept off the drawn surface.</summary>
        public int MergesNotShown { get; }

        public bool Truncated => NodesNotPlaced > 0 || NodesNotShown > 0 || EdgesNotShown > 0 || MergesNotShown > 0;
    }
}
