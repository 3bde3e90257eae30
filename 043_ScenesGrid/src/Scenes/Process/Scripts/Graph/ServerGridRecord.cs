using System;
using System.Collections.Generic;
using IF.APM.Layout;
using IF.Unity.Diagnostics.Scripts.Layout;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// Inputs:
    /// - an <see cref="AcceptedLayoutRecord"/>: the whole accepted fact at one offset, the nodes,
    ///   the merge pairs, the edges and the neutral co-ordinates the engine reported.
    ///
    /// Guarantees:
    /// - the record is one whole point, never a half-updated mixture, and its digest is kept on it
    ///   verbatim;
    /// - a missing list reads as empty, never as null.
    /// </summary>
    public sealed class ServerGridRecord
    {
        /// <summary>
        /// A null digest is stored as an empty string and null lists as empty arrays, so readers
        /// never need a null check. Edges is the only optional argument.
        /// </summary>
        public ServerGridRecord(
            Guid grid,
            long factOffset,
            string recordDigestHex,
            long effectiveDisplayMs,
            IReadOnlyList<ServerGridNode> nodes,
            IReadOnlyList<(string From, string To)> merged,
            IReadOnlyList<(string Id, int X, int Y, int Z)> positions,
            IReadOnlyList<(string Caller, string Callee)> edges = null)
        {
            Grid = grid;
            FactOffset = factOffset;
            RecordDigestHex = recordDigestHex ?? string.Empty;
            EffectiveDisplayMs = effectiveDisplayMs;
            Nodes = nodes ?? Array.Empty<ServerGridNode>();
            Merged = merged ?? Array.Empty<(string, string)>();
            Positions = positions ?? Array.Empty<(string, int, int, int)>();
            Edges = edges ?? Array.Empty<(string, string)>();
        }

        public Guid Grid { get; }
        public long FactOffset { get; }
        public string RecordDigestHex { get; }
        public long EffectiveDisplayMs { get; }
        public IReadOnlyList<ServerGridNode> Nodes { get; }
        public IReadOnlyList<(string From, string To)> Merged { get; }
        // Neutral co-ordinates, copied as the engine reported them. There is no Unity Vector in
        // this type; conversion into display space happens elsewhere.
        public IReadOnlyList<(string Id, int X, int Y, int Z)> Positions { get; }
        public IReadOnlyList<(string Caller, string Callee)> Edges { get; }

        // Copies one accepted fact into the monitor's own view of it: nodes, merge pairs,
        // positions and edges.
        public static ServerGridRecord From(AcceptedLayoutRecord accepted)
        {
            // A null accepted fact gives a null record, not an empty one. Callers must check for
            // that.
            if (accepted is null)
            {
                return null;
            }

            // Each list is copied into a new one, so later changes to the accepted fact's lists do
            // not reach this record.
            var nodes = new List<ServerGridNode>(accepted.Nodes.Count);
            foreach (LayoutNode node in accepted.Nodes)
            {
                // Only the phantom flag is kept from the node kind. All other kinds read as not
                // phantom.
                nodes.Add(new ServerGridNode(node.Id, node.Kind == LayoutNodeKind.Phantom));
            }

            var merged = new List<(string From, string To)>(accepted.Merged.Count);
            foreach (LayoutMerge pair in accepted.Merged)
            {
                merged.Add((pair.From, pair.To));
            }

            var positions = new List<(string Id, int X, int Y, int Z)>(accepted.Positions.Count);
            foreach (NeutralPosition reported in accepted.Positions)
            {
                // East, North and Up map to X, Y and Z in that order. A position reported as East
                // 3, North 5, Up 0 is stored as (3, 5, 0).
                positions.Add((reported.Id, reported.East, reported.North, reported.Up));
            }

            var edges = new List<(string Caller, string Callee)>(accepted.Edges.Count);
            foreach (LayoutEdge edge in accepted.Edges)
            {
                edges.Add((edge.Caller, edge.Callee));
            }

            return new ServerGridRecord(
                accepted.Grid,
                accepted.FactOffset,
                accepted.RecordDigestHex,
                accepted.EffectiveDisplayMs,
                nodes,
                merged,
                positions,
                edges);
        }
    }
}
