using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Topology;

namespace IF.APM.Inference
{
    /// <summary>Deriving the NEAR set — the position's current callees and callers.</summary>
    public static class NearSet
    {
        /// <summary>
        /// The position's neighbourhood from the reassembled graph's edges: the position
        /// itself followed by every caller and callee, each once.
        /// </summary>
        /// <param name="firstObserved">When each edge's span was first seen. A span-asserted
        /// edge with nothing known, or one not yet <paramref name="maturity"/> old, is
        /// excluded.</param>
        /// <param name="maturity">How long an edge must have been seen before it counts.</param>
        public static IReadOnlyList<string> Of(
            InferredGraph graph,
            string position,
            IReadOnlyDictionary<GraphEdge, DateTimeOffset> firstObserved,
            DateTimeOffset asOf,
            TimeSpan maturity)
        {
            if (graph is null)
            {
                throw new ArgumentNullException(nameof(graph));
            }
            if (string.IsNullOrWhiteSpace(position))
            {
                throw new ArgumentException("A position is required.", nameof(position));
            }
            if (firstObserved is null)
            {
                throw new ArgumentNullException(nameof(firstObserved));
            }
            if (maturity < TimeSpan.Zero)
            {
                throw new ArgumentException("Maturity cannot be negative.", nameof(maturity));
            }

            // A position not in the graph has no neighbourhood at all, not even itself.
            if (!graph.TryGetNode(position, out _))
            {
                return Array.Empty<string>();
            }

            // Only edges backed by spans are gated on first-observed times; others are gated on
            // the callee node's age.
            var spanEdges = new HashSet<GraphEdge>(graph.Graph.Edges);
            // An edge counts when first seen at or before this instant, i.e. at least maturity old
            // at asOf.
            var matureBy = asOf - maturity;
            // Ordinal sorting and set semantics make the output order deterministic and drop an
            // edge seen in both directions.
            var neighbours = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var edge in graph.Edges)
            {
                string? neighbour;
                if (string.Equals(edge.Caller, position, StringComparison.Ordinal))
                {
                    neighbour = edge.Callee;
                }
                else if (string.Equals(edge.Callee, position, StringComparison.Ordinal))
                {
                    neighbour = edge.Caller;
                }
                else
                {
                    continue;
                }

                // A self-loop would list the position twice, so it is skipped.
                if (!string.Equals(neighbour, position, StringComparison.Ordinal)
                    && IsMature(graph, edge, spanEdges, firstObserved, matureBy))
                {
                    neighbours.Add(neighbour);
                }
            }

            // The position always comes first, ahead of the sorted neighbours.
            var near = new List<string>(neighbours.Count + 1) { position };
            near.AddRange(neighbours);
            return near;
        }

        /// <summary>
        /// The same, over first-observed entries as they travel: the earliest time wins and
        /// there is at most one entry per edge, whatever order the entries come in.
        /// </summary>
        public static IReadOnlyList<string> Of(
            InferredGraph graph,
            string position,
            IEnumerable<EdgeFirstObserved> firstObserved,
            DateTimeOffset asOf,
            TimeSpan maturity)
        {
            return Of(graph, position, Lookup(firstObserved), asOf, maturity);
        }

        /// <summary>
        /// Flattens a first-observed table into wire entries, ordered by caller and then callee.
        /// </summary>
        public static IReadOnlyList<EdgeFirstObserved> ToWire(IReadOnlyDictionary<GraphEdge, DateTimeOffset> firstObserved)
        {
            if (firstObserved is null)
            {
                throw new ArgumentNullException(nameof(firstObserved));
            }
            // Sorted ordinally so the same table always serialises the same way.
            return firstObserved
                .Select(pair => new EdgeFirstObserved(pair.Key.Caller, pair.Key.Callee, pair.Value))
                .OrderBy(entry => entry.Caller, StringComparer.Ordinal)
                .ThenBy(entry => entry.Callee, StringComparer.Ordinal)
                .ToArray();
        }

        private static Dictionary<GraphEdge, DateTimeOffset> Lookup(IEnumerable<EdgeFirstObserved> firstObserved)
        {
            if (firstObserved is null)
            {
                throw new ArgumentNullException(nameof(firstObserved));
            }

            var lookup = new Dictionary<GraphEdge, DateTimeOffset>();
            foreach (var entry in firstObserved)
            {
                if (entry is null)
                {
                    throw new ArgumentException("First-observed times cannot contain null.", nameof(firstObserved));
                }
                var edge = new GraphEdge(entry.Caller, entry.Callee);
                // Duplicates keep the earliest time, so entry order never changes the result.
                if (!lookup.TryGetValue(edge, out var seen) || entry.FirstObserved < seen)
                {
                    lookup[edge] = entry.FirstObserved;
                }
            }

            return lookup;
        }

        private static bool IsMature(
            InferredGraph graph,
            GraphEdge edge,
            HashSet<GraphEdge> spanEdges,
            IReadOnlyDictionary<GraphEdge, DateTimeOffset> firstObserved,
            DateTimeOffset matureBy)
        {
            if (spanEdges.Contains(edge))
            {
                // A span edge with no recorded first-observed time is treated as immature, not as
                // old.
                return firstObserved.TryGetValue(edge, out var seen) && seen <= matureBy;
            }
            // A non-span edge matures with its callee node; a node with no Since never matures.
            return graph.TryGetNode(edge.Callee, out var node)
                && node.Since is { } since
                && since <= matureBy;
        }
    }
}
