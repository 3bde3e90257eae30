using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.APM.Layout.Messages
{
    /// <summary>
    /// The record as it travels. A record is definitional: a foreign schema version does
    /// not cache, display, or publish (v10-DR-S30 (2a) lines 446-450) — the reader
    /// refuses it by name rather than reading it through its own shape.
    /// </summary>
    public sealed class LayoutRecordMessage
    {
        public int SchemaVersion { get; set; } = 2;
        public Guid Grid { get; set; }
        public string AlgorithmVersion { get; set; } = string.Empty;
        public long FactOffset { get; set; }
        public int FactCount { get; set; }
        public string FactSetDigest { get; set; } = string.Empty;
        public long EffectiveDisplayMs { get; set; }
        public List<NodeEntry> Nodes { get; set; } = new List<NodeEntry>();
        public List<EdgeEntry> Edges { get; set; } = new List<EdgeEntry>();
        public List<MergeEntry> Merged { get; set; } = new List<MergeEntry>();
        public List<PositionEntry> Positions { get; set; } = new List<PositionEntry>();
        public string TopologyDigest { get; set; } = string.Empty;
        public string PositionsDigest { get; set; } = string.Empty;
        public string RecordDigest { get; set; } = string.Empty;

        /// <summary>
        /// Digests travel as hex strings; ToRecord turns them back into bytes before verification.
        /// </summary>
        public static LayoutRecordMessage From(LayoutRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            return new LayoutRecordMessage
            {
                SchemaVersion = record.SchemaVersion,
                Grid = record.Grid,
                AlgorithmVersion = record.AlgorithmVersion,
                FactOffset = record.FactOffset,
                FactCount = record.FactCount,
                FactSetDigest = LayoutDigests.Hex(record.FactSetDigest),
                EffectiveDisplayMs = record.EffectiveDisplayMs,
                Nodes = record.Topology.Nodes.Select(n => new NodeEntry { Kind = n.Kind, Id = n.Id }).ToList(),
                Edges = record.Topology.Edges.Select(e => new EdgeEntry { Caller = e.Caller, Callee = e.Callee }).ToList(),
                Merged = record.Topology.Merged.Select(m => new MergeEntry { From = m.From, To = m.To }).ToList(),
                Positions = record.Positions.Select(p => new PositionEntry { Id = p.Id, East = p.East, North = p.North, Up = p.Up }).ToList(),
                TopologyDigest = LayoutDigests.Hex(record.TopologyDigest),
                PositionsDigest = LayoutDigests.Hex(record.PositionsDigest),
                RecordDigest = LayoutDigests.Hex(record.RecordDigest),
            };
        }

        /// <summary>Rebuilds and verifies the record, and only then returns it: the result
        /// is what the signature was checked against, so a stored record is never read on
        /// the strength of its header alone.</summary>
        public LayoutRecord ToRecord(LayoutEnvironment environment)
        {
            // Only version 2 is read; any other is refused by name before anything is rebuilt.
            if (SchemaVersion != 2)
                throw new ArgumentException($"Schema version {SchemaVersion} is not known to this build.", nameof(SchemaVersion));
            // Null lists or null entries are refused here with an ArgumentException before the
            // topology constructors see them.
            var topology = new LayoutTopology(
                Entries(Nodes, nameof(Nodes)).Select(n => new LayoutNode(n.Id, n.Kind)),
                Entries(Edges, nameof(Edges)).Select(e => new LayoutEdge(e.Caller, e.Callee)),
                Entries(Merged, nameof(Merged)).Select(m => new LayoutMerge(m.From, m.To)));
            // The record is returned only if Verify accepts every digest against the rebuilt
            // topology and positions.
            return LayoutRecord.Verify(
                environment,
                Grid,
                AlgorithmVersion,
                FactOffset,
                FactCount,
                LayoutDigests.FromHex(FactSetDigest),
                EffectiveDisplayMs,
                topology,
                Entries(Positions, nameof(Positions)).Select(p => new NeutralPosition(p.Id, p.East, p.North, p.Up)),
                LayoutDigests.FromHex(TopologyDigest),
                LayoutDigests.FromHex(PositionsDigest),
                LayoutDigests.FromHex(RecordDigest));
        }

        /// <summary>
        /// An empty list passes; only a null list or a null element is refused.
        /// </summary>
        private static List<T> Entries<T>(List<T>? entries, string name) where T : class
        {
            // A null entry is a malformed record like any other: refuse it with the
            // constructors' argument_exception, never a NullReferenceException stack trace
            // for svc-8's error envelope to relay (v10-DR-S30 (2b)).
            return entries != null && !entries.Any(e => e == null)
                ? entries
                : throw new ArgumentException($"A record's {name} list and its entries are required.", name);
        }

        public sealed class NodeEntry
        {
            public string Id { get; set; } = string.Empty;
            public LayoutNodeKind Kind { get; set; }
        }

        public sealed class EdgeEntry
        {
            public string Caller { get; set; } = string.Empty;
            public string Callee { get; set; } = string.Empty;
        }

        public sealed class MergeEntry
        {
            public string From { get; set; } = string.Empty;
            public string To { get; set; } = string.Empty;
        }

        public sealed class PositionEntry
        {
            public string Id { get; set; } = string.Empty;
            public int East { get; set; }
            public int North { get; set; }
            public int Up { get; set; }
        }
    }
}
