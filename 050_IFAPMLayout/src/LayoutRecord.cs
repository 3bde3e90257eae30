using IF.APM.Layout.Encoding;
using System;
using System.Collections.Generic;
using System.Linq;
using FC = System.Globalization.CultureInfo;

namespace IF.APM.Layout
{
    /// <summary>
    /// A published layout: one instantiated topology, the neutral coordinates of
    /// its nodes, and the receiver-side times the algorithm used.
    /// </summary>
    public sealed class LayoutRecord
    {
        /// <summary>
        /// Private so that each record comes from Build, which computes its digests, or from
        /// Verify, which checks them.
        /// </summary>
        private LayoutRecord(LayoutEnvironment environment, Guid grid, string algorithmVersion,
            long factOffset, int factCount, byte[] factSetDigest, long effectiveDisplayMs,
            LayoutTopology topology, IReadOnlyList<NeutralPosition> positions,
            byte[] topologyDigest, byte[] positionsDigest, byte[] recordDigest)
        {
            Environment = environment; Grid = grid; AlgorithmVersion = algorithmVersion;
            FactOffset = factOffset; FactCount = factCount; FactSetDigest = factSetDigest;
            EffectiveDisplayMs = effectiveDisplayMs; Topology = topology; Positions = positions;
            TopologyDigest = topologyDigest; PositionsDigest = positionsDigest; RecordDigest = recordDigest;
        }

        public LayoutEnvironment Environment { get; }
        public int SchemaVersion { get { return 2; } }
        public Guid Grid { get; }

        /// <summary>The deterministic algorithm version that produced these positions.</summary>
        public string AlgorithmVersion { get; }

        /// <summary>The offset of the last fact the record folded.</summary>
        public long FactOffset { get; }
        public int FactCount { get; }
        public byte[] FactSetDigest { get; }

        /// <summary>Unix milliseconds: the latest tick of the folded topology facts plus the display delay.</summary>
        public long EffectiveDisplayMs { get; }
        public LayoutTopology Topology { get; }
        public IReadOnlyList<NeutralPosition> Positions { get; }
        public byte[] TopologyDigest { get; }
        public byte[] PositionsDigest { get; }
        public byte[] RecordDigest { get; }

        /// <summary>
        /// Builds a record from the topology facts an algorithm version
        /// folded. <paramref name="positions"/> is those nodes' coordinates.
        /// The effective display time is the greatest first received tick of the
        /// folded facts, in milliseconds, plus the display delay D.
        /// </summary>
        public static LayoutRecord Build(LayoutEnvironment environment, Guid grid, string algorithmVersion,
            IEnumerable<OffsetFact> facts, LayoutTopology topology, IEnumerable<NeutralPosition> positions, long displayDelayMs)
        {
            if (string.IsNullOrEmpty(algorithmVersion)) throw new ArgumentException("An algorithm version is required.", "algorithmVersion");
            if (topology == null) throw new ArgumentNullException("topology");
            if (displayDelayMs < 0 || displayDelayMs > LayoutLimits.MaxDisplayDelayMs)
                throw new ArgumentOutOfRangeException("displayDelayMs", displayDelayMs,
                    string.Format("D is from 0 to {0} ms.", LayoutLimits.MaxDisplayDelayMs));
            RequireBounds(algorithmVersion, topology);
            // Seen facts are dropped before offsets, counts and T are taken, so they never move a
            // record's offset or display time.
            List<OffsetFact> folded = (facts ?? throw new ArgumentNullException("facts")).Where(f => f.Fact.IsTopology)
                .GroupBy(f => f.FirstOffset).Select(g => g.First()).ToList();
            if (folded.Count == 0) throw new ArgumentException("A record covers at least one topology fact.", "facts");
            // The positions are sorted by id, so the positions digest does not depend on the order
            // they were given in.
            List<NeutralPosition> sorted = Iflc2Writer.Sorted(positions ?? throw new ArgumentNullException("positions"), p => new[] { p.Id });

            // The record offset is the largest first offset among the folded facts, and the count
            // is how many were folded.
            long offset = folded.Max(o => o.FirstOffset);
            int count = folded.Count;

            RequireShape(offset, count, topology, sorted);
            byte[] factSet = LayoutDigests.FactSetDigest(environment, grid, folded.Select(o => o.Fact));
            // T overflow is failure, not a wrap.
            long effective = checked(folded.Max(f => f.Fact.FirstReceivedTick) * 1000L + displayDelayMs);
            byte[] topo = LayoutDigests.TopologyDigest(environment, grid, topology);
            byte[] pos = LayoutDigests.PositionsDigest(environment, grid, sorted);
            byte[] record = LayoutDigests.RecordDigest(environment, grid, algorithmVersion,
                offset, count, factSet, effective, topo, pos);
            return new LayoutRecord(environment, grid, algorithmVersion, offset, count, factSet,
                effective, topology, sorted, topo, pos, record);
        }

        /// <summary>
        /// Rebuilds a received record and verifies the stated topology, positions
        /// and record digests.
        /// factCount - 1 <= factOffset keeps covered offsets in [0, factOffset].
        /// </summary>
        public static LayoutRecord Verify(LayoutEnvironment environment, Guid grid, string algorithmVersion,
            long factOffset, int factCount, byte[] factSetDigest, long effectiveDisplayMs,
            LayoutTopology topology, IEnumerable<NeutralPosition> positions,
            byte[] topologyDigest, byte[] positionsDigest, byte[] recordDigest)
        {
            if (string.IsNullOrEmpty(algorithmVersion)) throw new ArgumentException("An algorithm version is required.", "algorithmVersion");
            if (topology == null) throw new ArgumentNullException("topology");
            RequireBounds(algorithmVersion, topology);
            // The fact-set digest and the display time are not recomputed here. They are covered
            // only through the record digest, which is checked against the stated values.
            if (effectiveDisplayMs < 0) throw new ArgumentException("A display time is zero or more.", "effectiveDisplayMs");
            List<NeutralPosition> sorted = Iflc2Writer.Sorted(positions ?? throw new ArgumentNullException("positions"), p => new[] { p.Id });

            RequireShape(factOffset, factCount, topology, sorted);
            // Each digest is checked against the caller's stated value. The record digest is then
            // recomputed from the stated topology and position digests, which have already been
            // confirmed equal.
            Require(LayoutDigests.TopologyDigest(environment, grid, topology), topologyDigest, "topologyDigest");
            Require(LayoutDigests.PositionsDigest(environment, grid, sorted), positionsDigest, "positionsDigest");
            Require(LayoutDigests.RecordDigest(environment, grid, algorithmVersion, factOffset, factCount,
                factSetDigest, effectiveDisplayMs, topologyDigest, positionsDigest), recordDigest, "recordDigest");
            return new LayoutRecord(environment, grid, algorithmVersion, factOffset, factCount,
                factSetDigest, effectiveDisplayMs, topology, sorted, topologyDigest, positionsDigest, recordDigest);
        }

        /// <summary>
        /// True if this record may replace <paramref name="held"/>: a later offset
        /// of the same algorithm version, or a version
        /// <paramref name="newerAlgorithm"/> deems newer.
        /// </summary>
        public bool Supersedes(LayoutRecord held, Func<string, string, bool> newerAlgorithm = null)
        {
            if (held == null) return true;
            // A record from another grid or environment never replaces the held one, even with a
            // later offset.
            if (held.Grid != Grid || held.Environment != Environment) return false;
            if (string.Equals(held.AlgorithmVersion, AlgorithmVersion, StringComparison.Ordinal))
                return FactOffset > held.FactOffset;
            return newerAlgorithm != null && newerAlgorithm(AlgorithmVersion, held.AlgorithmVersion);
        }

        /// <summary>
        /// The acceptance rule: this record is judged against
        /// <paramref name="held"/> and, when
        /// <paramref name="lastPodFactOffset"/> is known, against that, too.
        /// An offset jump across either greater than <c>jumpBound</c> is
        /// <see cref="RecordVerdict.Doubt"/>, never an acceptance.
        /// </summary>
        public RecordVerdict Judge(LayoutRecord held, long? lastPodFactOffset, long jumpBound,
            Func<string, string, bool> newerAlgorithm = null)
        {
            if (jumpBound < 0) throw new ArgumentOutOfRangeException("jumpBound", jumpBound, "The jump bound is zero or more.");
            // When lastPodFactOffset is null this comparison is false, so a missing offset passes
            // this check.
            if (lastPodFactOffset < 0)
                throw new ArgumentOutOfRangeException("lastPodFactOffset", lastPodFactOffset,
                    "An offset is zero or more; take it only from an accepted reply.");

            // A holder of another grid or environment is not this record's to decide.
            if (held != null && (held.Grid != Grid || held.Environment != Environment))
                return RecordVerdict.NotForThisHolder;

            if (held != null)
            {
                if (string.Equals(held.AlgorithmVersion, AlgorithmVersion, StringComparison.Ordinal))
                {
                    if (FactOffset == held.FactOffset)
                        return RecordDigest.SequenceEqual(held.RecordDigest) ? RecordVerdict.Duplicate : RecordVerdict.Doubt;
                    if (FactOffset < held.FactOffset)
                        return RecordVerdict.Stale;
                    // FactOffset - held.FactOffset > 0 by the checked branch order above.
                }
                else if (newerAlgorithm == null || !newerAlgorithm(AlgorithmVersion, held.AlgorithmVersion))
                    return RecordVerdict.Stale;

                // Example: held at 100, a bound of 50, and this record at 151 gives Doubt; at 150
                // it is accepted.
                if (FactOffset - held.FactOffset > jumpBound) return RecordVerdict.Doubt;
            }
            // The pod-offset check also runs when nothing is held, so a first record can still be
            // Doubt.
            if (lastPodFactOffset != null && FactOffset - lastPodFactOffset.Value > jumpBound) return RecordVerdict.Doubt;
            return RecordVerdict.Accept;
        }

        /// <summary>
        /// The reply rule. A <paramref name="reply"/> later than
        /// <paramref name="podFactOffset"/> (the pod's current header offset) is
        /// doubtful, as is one judged against a <paramref name="held"/> record more
        /// than <c>replyMargin</c> ahead of that offset.
        /// </summary>
        public static RecordVerdict JudgeReply(LayoutRecord reply, LayoutRecord held, long podFactOffset,
            long replyMargin = 100)
        {
            if (reply == null) throw new ArgumentNullException("reply");
            if (replyMargin < 0) throw new ArgumentOutOfRangeException("replyMargin", replyMargin, "The reply margin is zero or more.");
            // A reply ahead of the pod's own header offset cannot come from facts the pod has
            // seen.
            if (podFactOffset < 0 || reply.FactOffset > podFactOffset) return RecordVerdict.Doubt;
            if (held == null) return RecordVerdict.Accept;
            if (held.Grid != reply.Grid || held.Environment != reply.Environment) return RecordVerdict.NotForThisHolder;
            // Example: pod at 1000 with the default margin 100. A held record at 1101 gives Doubt;
            // one at 1100 does not.
            if (held.FactOffset - podFactOffset > replyMargin) return RecordVerdict.Doubt;
            // A reply may be older than the held record; this rule checks only the pod offset and
            // the margin, not supersession.
            return reply.RecordDigest.SequenceEqual(held.RecordDigest) ? RecordVerdict.Duplicate : RecordVerdict.Accept;
        }

        /// <summary>
        /// The client's half of the display bound: the T a pod was computed for
        /// must not be later than its own clock plus
        /// <see cref="LayoutLimits.MaxDisplayAheadMs"/>.
        /// </summary>
        public bool IsWithinDisplayBound(long clientNowMs)
        {
            // A maximal client clock cannot add the allowance exactly.
            return clientNowMs > long.MaxValue - LayoutLimits.MaxDisplayAheadMs
                || EffectiveDisplayMs <= clientNowMs + LayoutLimits.MaxDisplayAheadMs;
        }

        private static void RequireShape(long factOffset, int factCount, LayoutTopology topology,
            IReadOnlyList<NeutralPosition> sortedPositions)
        {
            // The checks run in this order, so count is known to be at least 1 before the offset
            // range uses it.
            if (factCount < 1) throw new ArgumentException("A record covers at least one topology fact.", "factCount");
            // The covered offsets factOffset+1-factCount..factOffset must fall in [0, factOffset].
            if (factOffset < 0 || factCount - 1 > factOffset)
                throw new ArgumentException("A record covers no more facts than there are offsets up to its own.", "factOffset");

            var nodeIds = new HashSet<string>(topology.Nodes.Select(n => n.Id), StringComparer.Ordinal);
            // Because the ids form a set, duplicate node ids shrink the count, so positions must
            // match the distinct ids.
            if (sortedPositions.Count != nodeIds.Count || sortedPositions.Any(p => !nodeIds.Contains(p.Id)))
                throw new ArgumentException("Every node has exactly one position, and every position names a node.", "positions");
            if (topology.Edges.Any(e => !nodeIds.Contains(e.Caller) || !nodeIds.Contains(e.Callee)))
                throw new ArgumentException("Every edge joins two of the record's nodes.", "topology");
            // A merge source must not also be a live node, so no id is both merged away and drawn.
            if (topology.Merged.Any(m => nodeIds.Contains(m.From) || !nodeIds.Contains(m.To)))
                throw new ArgumentException("Every merge folds an id that is not a node into one that is.", "topology");
        }

        private static void RequireBounds(string algorithmVersion, LayoutTopology topology)
        {
            if (LayoutLimits.Utf8Bytes(algorithmVersion) > LayoutLimits.MaxAlgorithmVersionBytes)
                throw new ArgumentException(string.Format("An algorithm version is at most {0} UTF-8 bytes.", LayoutLimits.MaxAlgorithmVersionBytes), "algorithmVersion");
            if (topology.Nodes.Count > LayoutLimits.MaxNodes)
                throw new ArgumentException(string.Format("A record has at most {0} nodes.", LayoutLimits.MaxNodes), "topology");
            if (topology.Edges.Count > LayoutLimits.MaxEdges)
                throw new ArgumentException(string.Format("A record has at most {0} edges.", LayoutLimits.MaxEdges), "topology");
            if (topology.Merged.Count > LayoutLimits.MaxMerges)
                throw new ArgumentException(string.Format("A record has at most {0} merges.", LayoutLimits.MaxMerges), "topology");
            // This covers ids in edges and merges as well as nodes, because RequireShape only
            // checks membership and a merge source is not a node.
            if (topology.Nodes.Select(n => n.Id).Concat(topology.Edges.SelectMany(e => new[] { e.Caller, e.Callee }))
                    .Concat(topology.Merged.SelectMany(m => new[] { m.From, m.To })).Any(id => LayoutLimits.Utf8Bytes(id) > LayoutLimits.MaxIdBytes))
                throw new ArgumentException(string.Format("A node id is at most {0} UTF-8 bytes.", LayoutLimits.MaxIdBytes), "topology");
        }

        private static void Require(byte[] recomputed, byte[] stated, string name)
        {
            // A null stated digest fails as a mismatch rather than throwing a null reference.
            if (stated == null || !recomputed.SequenceEqual(stated))
                throw new ArgumentException("The stated " + name + " does not recompute from the record.", name);
        }
    }
}
