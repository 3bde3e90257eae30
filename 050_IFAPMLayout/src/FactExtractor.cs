using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Identity;
using IF.APM.Topology;

namespace IF.APM.Layout
{
    /// <summary>
    /// Span observations in, layout facts out.
    /// </summary>
    /// <remarks>
    /// Builds the call graph over the batch's window via <see cref="GraphBuilder"/> and reads the
    /// result back as facts: every service, every dependency, every alias that joined a dependency
    /// name to a service, and every edge between the nodes the batch kept.
    ///
    /// Node and edge facts are capped per batch; what is cut is reported as truncated. A fact the
    /// fact builder refuses is counted as rejected, never silently folded away.
    ///
    /// Replays are skipped and counted: reading a log back into a store must never write the log
    /// again.
    /// </remarks>
    public static class FactExtractor
    {
        /// <summary>
        /// The attribute a caller sets on a span whose fact is already laid: the reader writing
        /// its own log back in.
        /// </summary>
        public const string ReplayAttribute = "if.replay";

        /// <summary>The most spans one batch may carry; the rest are counted as truncated.</summary>
        public const int MaxSpansPerBatch = 10000;

        /// <summary>The most node facts one batch may carry; the rest are counted as truncated.</summary>
        public const int MaxNodesPerBatch = 500;

        /// <summary>The most edge facts one batch may carry; the rest are counted as truncated.</summary>
        public const int MaxEdgesPerBatch = 2000;

        /// <summary>Extracts the batch's layout facts, for one grid.</summary>
        public static ExtractionResult Extract(Guid grid, IEnumerable<SpanObservation> spans, long receiptTick, IdentityResolver resolver)
        {
            // Every fact is keyed under its grid, so an empty grid is refused before any span is
            // read.
            if (grid == Guid.Empty)
            {
                throw new ArgumentException("A grid is required.", nameof(grid));
            }
            if (spans == null)
            {
                throw new ArgumentNullException(nameof(spans));
            }
            if (resolver == null)
            {
                throw new ArgumentNullException(nameof(resolver));
            }
            // Only replays are counted here. A null span is dropped without being counted as
            // replayed, rejected or truncated.
            var skipped = 0;
            var real = new List<SpanObservation>();
            foreach (var span in spans)
            {
                if (span == null)
                {
                    continue;
                }
                // A replayed span never reaches the builder, so reading a log back in lays no fact
                // for it.
                if (IsReplay(span))
                {
                    skipped++;
                    continue;
                }
                real.Add(span);
            }
            // This flags the span limit before the builder sees the spans. The builder gets the
            // same limit and stops the loop below by returning false from Add.
            var truncated = real.Count > MaxSpansPerBatch;
            // When every span was a replay or null, no window can be drawn, so the method returns
            // before sorting or building.
            if (real.Count == 0)
            {
                // Nothing left to lay: only the replays are reported.
                return new ExtractionResult(Array.Empty<LayoutFact>(), skipped, 0, truncated);
            }
            // Ascending by start, then by span and trace id, so the window runs from the first
            // start to just past the last.
            real.Sort((first, second) =>
            {
                int byStart = first.StartTime.UtcTicks.CompareTo(second.StartTime.UtcTicks);
                if (byStart != 0)
                {
                    return byStart;
                }
                // Spans with equal starts still sort the same way on every run, so the window's
                // ends and the order the builder sees do not depend on input order.
                int bySpan = string.CompareOrdinal(first.SpanId, second.SpanId);
                return bySpan != 0 ? bySpan : string.CompareOrdinal(first.TraceId, second.TraceId);
            });
            // The window ends one tick after the last start, so the last span's own start lies
            // inside it.
            var window = GraphWindow.Unclamped(real[0].StartTime, real[real.Count - 1].StartTime.AddTicks(1));
            var builder = new GraphBuilder((GridId)grid, resolver, window, MaxSpansPerBatch);
            foreach (var span in real)
            {
                if (!builder.Add(span))
                {
                    truncated = true;
                    break;
                }
            }
            var topology = builder.Build(SamplingState.Unknown);
            var facts = new Dictionary<string, LayoutFact>(StringComparer.Ordinal);
            var rejected = 0;
            // Facts are keyed by Key, so a later fact with the same key replaces the earlier one
            // and the batch carries each key once.
            void Put(Func<LayoutFact> make)
            {
                try
                {
                    // Only ArgumentException counts as a refusal. Any other exception from a fact
                    // builder ends the whole extraction.
                    var fact = make();
                    facts[fact.Key] = fact;
                }
                catch (ArgumentException)
                {
                    // A name outside the field's grammar: the fact is refused, and the count names
                    // the refusal rather than the subject being folded away.
                    rejected++;
                }
            }
            // Nodes past the limit are cut, in ordinal order, and the batch is marked truncated.
            var nodes = topology.Nodes.OrderBy(node => node.Id, StringComparer.Ordinal).ToList();
            if (nodes.Count > MaxNodesPerBatch)
            {
                truncated = true;
            }
            // What the kept subjects do not name, the edges may not name either: an edge whose end was
            // cut is left out with it.
            var kept = new HashSet<string>(StringComparer.Ordinal);
            // Only kept nodes are added to kept, so a node past the limit lays no service,
            // dependency or alias fact.
            foreach (var node in nodes.Take(MaxNodesPerBatch))
            {
                kept.Add(node.Id);
                if (node.Kind == NodeKind.Service)
                {
                    // A service stands under its own kind, and every dependency name that joined it
                    // is recorded alongside as an alias.
                    Put(() => LayoutFact.Service(grid, node.Id, receiptTick));
                    foreach (var alias in node.Aliases)
                    {
                        // The alias is stored under the dependency's node id, not the raw alias
                        // name, so it matches the id the dependency fact uses.
                        Put(() => LayoutFact.Alias(grid, NodeIds.ForDependency(alias), node.Id, receiptTick));
                    }
                }
                else
                {
                    Put(() => LayoutFact.Dependency(grid, node.Id, receiptTick));
                }
            }
            // Edges to cut nodes are dropped before the edge cap is counted, so they neither use
            // up the 2000 slots nor by themselves mark the batch truncated.
            var edges = topology.Edges
                .Where(e => kept.Contains(e.Caller) && kept.Contains(e.Callee))
                .OrderBy(e => e.Caller, StringComparer.Ordinal)
                .ThenBy(e => e.Callee, StringComparer.Ordinal)
                .ToList();
            if (edges.Count > MaxEdgesPerBatch)
            {
                truncated = true;
            }
            // Edges are cut in caller-then-callee ordinal order, so the same edges survive on
            // every run.
            foreach (var edge in edges.Take(MaxEdgesPerBatch))
            {
                Put(() => LayoutFact.Edge(grid, edge.Caller, edge.Callee, receiptTick));
            }
            // Facts come out in ordinal key order, whatever order the nodes, aliases and edges
            // were put in.
            return new ExtractionResult(facts.Values.OrderBy(f => f.Key, StringComparer.Ordinal).ToList(), skipped, rejected, truncated);
        }

        private static bool IsReplay(SpanObservation span)
        {
            // Only a bool true, or a value whose text is "true" in any case, marks a replay. A
            // value such as 1 or "yes" does not, and that span is laid.
            return span.Attributes.TryGetValue(ReplayAttribute, out var value)
                && value != null
                && (value is bool flag ? flag : string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The facts one batch produced, the spans the caller flagged as its own replays, and what the
    /// extractor had to leave out.
    /// </summary>
    public sealed class ExtractionResult
    {
        internal ExtractionResult(IReadOnlyList<LayoutFact> facts, int replayed, int rejected, bool truncated)
        {
            Facts = facts;
            Replayed = replayed;
            Rejected = rejected;
            Truncated = truncated;
        }

        public IReadOnlyList<LayoutFact> Facts { get; }

        /// <summary>The node and edge facts: the subjects the membership rules follow.</summary>
        public IEnumerable<LayoutFact> Subjects => Facts.Where(f => f.IsNode || f.Kind == FactKind.Edge);

        /// <summary>Spans skipped because the caller flagged their fact as already laid.</summary>
        public int Replayed { get; }

        /// <summary>
        /// Facts the fact builder refused, counted rather than folded away.
        /// </summary>
        /// <remarks>
        /// Every service, dependency, alias or edge fact whose construction was refused, summed
        /// across all kinds. What an edge names and the batch does not was cut before any fact was
        /// built and counts nowhere here.
        /// </remarks>
        public int Rejected { get; }

        /// <summary>True where the batch went past a span, node or edge limit and was cut.</summary>
        public bool Truncated { get; }
    }
}
