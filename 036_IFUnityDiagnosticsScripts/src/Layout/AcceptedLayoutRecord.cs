/*
 * Holds a layout record the client has accepted, together with its message, source and acceptance
 * time. Pass-through properties expose the record's grid, display instant, fact offset, hex digest
 * and topology lists, so selection code can read everything from one object.
 */
#nullable enable

using System;
using System.Collections.Generic;
using IF.APM.Layout;
using IF.APM.Layout.Messages;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>
    /// The processing timestamp is recorded when the client accepts a record
    /// for display selection.
    /// </summary>
    public sealed class AcceptedLayoutRecord
    {
        public AcceptedLayoutRecord(LayoutRecordMessage message, LayoutRecord record, LayoutRecordSource source, long acceptedAtMs)
        {
            // A null message or record throws here, so every pass-through property below can
            // dereference Record without checking for null.
            Message = message ?? throw new ArgumentNullException(nameof(message));
            Record = record ?? throw new ArgumentNullException(nameof(record));

            Source = source;
            AcceptedAtMs = acceptedAtMs;
        }

        public LayoutRecordMessage Message { get; }
        public LayoutRecord Record { get; }
        public LayoutRecordSource Source { get; }
        public long AcceptedAtMs { get; }

        public Guid Grid => Record.Grid;
        public long EffectiveDisplayMs => Record.EffectiveDisplayMs;
        public long FactOffset => Record.FactOffset;
        /// <summary>
        /// The hex string is produced from Record.RecordDigest on every read of this property.
        /// </summary>
        public string RecordDigestHex => LayoutDigests.Hex(Record.RecordDigest);

        public IReadOnlyList<LayoutNode> Nodes => Record.Topology.Nodes;
        public IReadOnlyList<LayoutEdge> Edges => Record.Topology.Edges;
        public IReadOnlyList<LayoutMerge> Merged => Record.Topology.Merged;
        public IReadOnlyList<NeutralPosition> Positions => Record.Positions;
    }
}
