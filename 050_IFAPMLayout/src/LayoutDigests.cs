using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using IF.APM.Layout.Encoding;

namespace IF.APM.Layout
{
    /// <summary>
    /// The digests a layout record carries, each the SHA-256 of canonical IFLC bytes.
    /// </summary>
    /// <remarks>
    /// Every value written here is length-prefixed or fixed-width, and every collection is a
    /// counted run written through the writer's own ordering, so each digest depends only on
    /// the values it covers, never on the iteration order of a container upstream.
    ///
    /// <see cref="FactSetDigest"/> covers TOPOLOGY facts only.
    /// </remarks>
    public static class LayoutDigests
    {
        /// <summary>The shape of every structure this module digests.</summary>
        public const int SchemaVersion = 2;

        /// <summary>
        /// The identity of what a layout saw: its topology facts, ordered by key.
        /// The receipt tick is written beside the key.
        /// </summary>
        public static byte[] FactSetDigest(LayoutEnvironment environment, Guid grid, IEnumerable<LayoutFact> facts)
        {
            // Throws ArgumentException when any topology fact belongs to another grid, so a digest
            // never mixes grids. Non-topology facts are dropped before the count is taken.
            List<LayoutFact> topology = Topology(facts, grid);
            Iflc2Writer writer = new Iflc2Writer("if-layout-factset-v2", environment)
                .Guid(grid)
                .Int32(topology.Count);
            // Entries are sorted by key inside Array, so two callers passing the same facts in
            // different orders get the same digest.
            writer.Array(topology, f => new[] { f.Key }, (w, f) => w.String(f.Key).Int64(f.FirstReceivedTick));
            return writer.Digest();
        }

        /// <summary>The identity of the positions the layout produced, ordered by id.</summary>
        public static byte[] PositionsDigest(LayoutEnvironment environment, Guid grid, IEnumerable<NeutralPosition> positions)
        {
            // Unlike the fact-set digest, the schema version is written into the positions input,
            // so a schema change alters every positions digest.
            Iflc2Writer writer = new Iflc2Writer("if-layout-positions-v2", environment)
                .Int32(SchemaVersion)
                .Guid(grid);
            // Each coordinate is a fixed-width Int32, so a position shifted by a single unit
            // changes the digest.
            writer.Array(positions ?? throw new ArgumentNullException(nameof(positions)), p => new[] { p.Id }, (w, p) => w.String(p.Id).Int32(p.East).Int32(p.North).Int32(p.Up));
            return writer.Digest();
        }

        /// <summary>
        /// The identity of the topology that was laid out — distinct, by design, from
        /// <see cref="FactSetDigest"/>: its nodes with their kinds, its edges, and its merges.
        /// </summary>
        public static byte[] TopologyDigest(LayoutEnvironment environment, Guid grid, LayoutTopology topology)
        {
            if (topology == null)
            {
                throw new ArgumentNullException(nameof(topology));
            }
            // Nodes, edges and merges are each written as their own counted run, so moving an item
            // from one run to another cannot produce the same bytes.
            Iflc2Writer writer = new Iflc2Writer("if-layout-topology-v2", environment).Guid(grid);
            // The kind is written as one byte, so an enum member above 255 would wrap. Changing an
            // id's kind between Service and Dependency changes this digest.
            writer.Array(topology.Nodes, n => new[] { n.Id }, (w, n) => w.String(n.Id).Byte((byte)n.Kind));
            // The key is the caller and callee pair, so two edges between the same ends in
            // opposite directions are separate entries.
            writer.Array(topology.Edges, e => new[] { e.Caller, e.Callee }, (w, e) => w.String(e.Caller).String(e.Callee));
            writer.Array(topology.Merged, m => new[] { m.From }, (w, m) => w.String(m.From).String(m.To));
            return writer.Digest();
        }

        /// <summary>
        /// The exact bytes one record hashes: every field a <c>LayoutRecord</c> carries
        /// except the digest itself. <c>RecordDigest</c> is this input's SHA-256.
        /// </summary>
        /// <remarks>
        /// Exposed beside the digest so a verifier can reconstruct the input rather than be
        /// handed only its hash.
        /// </remarks>
        public static byte[] RecordInput(LayoutEnvironment environment, Guid grid, string algorithmVersion,
            long factOffset, int factCount, byte[] factSetDigest, long effectiveDisplayMs, byte[] topologyDigest,
            byte[] positionsDigest)
        {
            // The field order here is the record's wire format. Reordering or inserting a field
            // breaks every earlier record's RecordDigest.
            return new Iflc2Writer("if-layout-record-v2", environment)
                .Int32(SchemaVersion)
                .Guid(grid)
                .String(algorithmVersion ?? throw new ArgumentNullException(nameof(algorithmVersion)))
                .Int64(factOffset)
                .Int32(factCount)
                .Raw(Digest32(factSetDigest, nameof(factSetDigest)))
                .Int64(effectiveDisplayMs)
                .Raw(Digest32(topologyDigest, nameof(topologyDigest)))
                .Raw(Digest32(positionsDigest, nameof(positionsDigest)))
                .ToArray();
        }

        /// <summary>
        /// The SHA-256 of RecordInput. A verifier hashing RecordInput's bytes gets the same 32
        /// bytes back.
        /// </summary>
        public static byte[] RecordDigest(LayoutEnvironment environment, Guid grid, string algorithmVersion,
            long factOffset, int factCount, byte[] factSetDigest, long effectiveDisplayMs, byte[] topologyDigest,
            byte[] positionsDigest)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(RecordInput(environment, grid, algorithmVersion, factOffset, factCount,
                    factSetDigest, effectiveDisplayMs, topologyDigest, positionsDigest));
            }
        }

        /// <summary>
        /// The hub's identity for one (hub, as-of) pair (<c>if-layout-hub-factset-v2</c>).
        /// </summary>
        /// <remarks>
        /// Computed over topology facts first received at or before the as-of offset; each entry
        /// is the key, the tick, and that first-appearance offset. The filter is by arrival
        /// offset (<see cref="OffsetFact.FirstOffset"/>), never by the fact's tick.
        /// </remarks>
        public static byte[] HubFactSetDigest(LayoutEnvironment environment, Guid hub, long asOfOffset, IEnumerable<OffsetFact> facts)
        {
            if (facts == null)
            {
                throw new ArgumentNullException(nameof(facts));
            }
            // A fact whose tick is late but whose offset is at or before asOfOffset is still
            // included. Only arrival position decides membership.
            List<OffsetFact> included = facts.Where(f => f.Fact.IsTopology && f.FirstOffset <= asOfOffset).ToList();
            // Unlike FactSetDigest, this input has no grid check. It is keyed by the hub and the
            // as-of offset.
            Iflc2Writer writer = new Iflc2Writer("if-layout-hub-factset-v2", environment)
                .Guid(hub)
                .Int64(asOfOffset)
                .Int32(included.Count);
            writer.Array(included, f => new[] { f.Fact.Key },
                (w, f) => w.String(f.Fact.Key).Int64(f.Fact.FirstReceivedTick).Int64(f.FirstOffset));
            return writer.Digest();
        }

        /// <summary>Lowercase hex.</summary>
        public static string Hex(byte[] digest)
        {
            if (digest == null)
            {
                throw new ArgumentNullException(nameof(digest));
            }
            return string.Concat(digest.Select(b => b.ToString("x2")));
        }

        /// <summary>Parses lowercase hex back into bytes. Uppercase is refused.</summary>
        public static byte[] FromHex(string hex)
        {
            // An empty string passes and yields an empty array, which Digest32 later refuses as a
            // digest.
            if (hex == null || hex.Length % 2 != 0)
            {
                throw new FormatException("A digest is an even number of hex digits.");
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Pairs are read high nibble then low nibble. For example, "a3" gives 10 << 4 | 3
                // = 163.
                bytes[i] = (byte)((Nibble(hex[i * 2]) << 4) | Nibble(hex[i * 2 + 1]));
            }
            return bytes;
        }

        private static int Nibble(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            if (c >= 'a' && c <= 'f')
            {
                return (c - 'a') + 10;
            }
            // Uppercase letters fall through to here, so Hex and FromHex round-trip only the
            // lowercase form.
            throw new FormatException("A digest is lowercase hex.");
        }

        // The layout's input, fixed: only topology facts, only this grid.
        private static List<LayoutFact> Topology(IEnumerable<LayoutFact> facts, Guid grid)
        {
            List<LayoutFact> selected = (facts ?? throw new ArgumentNullException(nameof(facts)))
                .Where(f => f.IsTopology).ToList();
            if (selected.Any(f => f.Grid != grid))
            {
                throw new ArgumentException("Every fact must be of the record's grid.", nameof(facts));
            }
            return selected;
        }

        private static byte[] Digest32(byte[] digest, string name)
        {
            // Every digest input is exactly 32 bytes, the SHA-256 size, so the digest fields stay
            // fixed-width and need no length prefix.
            if (digest == null || digest.Length != 32)
            {
                throw new ArgumentException("A digest is 32 bytes.", name);
            }
            return digest;
        }
    }

    /// <summary>
    /// One topology fact together with the journal offset at which it was first received.
    /// </summary>
    public sealed class OffsetFact
    {
        public OffsetFact(LayoutFact fact, long firstOffset)
        {
            Fact = fact ?? throw new ArgumentNullException(nameof(fact));
            // A negative offset would fall inside every as-of filter, so it is refused here.
            if (firstOffset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(firstOffset), firstOffset, "An offset is zero or more.");
            }
            FirstOffset = firstOffset;
        }

        public LayoutFact Fact { get; }

        /// <summary>
        /// The hub's history position at which this fact was first received; zero or more.
        /// </summary>
        public long FirstOffset { get; }
    }
}
