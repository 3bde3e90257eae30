using System;
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Diagnostics.Scripts.Layout;

namespace IF.Unity.Diagnostics.Scripts
{
    /// <summary>
    /// A state the client holds locally for a node it has named a reason on.
    /// </summary>
    public sealed class NodeClientState
    {
        public NodeClientState(string nodeId, string reason, DateTimeOffset since)
        {
            // No values are checked. A null NodeId makes the state skipped by the dump, and a null
            // Reason prints as "(no reason)".
            NodeId = nodeId;
            Reason = reason;
            Since = since;
        }

        public string NodeId { get; }
        public string Reason { get; }
        public DateTimeOffset Since { get; }
    }

    /// <summary>
    /// What the node dump knows about each node's lifecycle state — held states, edges, aliases
    /// and the client's own states — for the state column and detail lines.
    /// </summary>
    public sealed class NodeStateDump
    {
        public const string Ok = "ok";
        public const string Unavailable = "unavailable";

        /// <summary>
        /// Distinct from <see cref="Ok"/> and <see cref="Unavailable"/>: no state is held, or the
        /// layout is the client's.
        /// </summary>
        public const string NoneYet = "none-yet";

        /// <summary>True when the states are read from the server's layout, false for the
        /// client's own.</summary>
        public bool ServerLayout { get; set; }

        /// <summary>Whether the held states came from a replay of retained records.</summary>
        public bool Replay { get; set; }

        /// <summary>
        /// This is only read when the layout is the server's and states are held. Otherwise
        /// Availability ignores it.
        /// </summary>
        public bool StatesUnavailable { get; set; }

        /// <summary>The held states; null when none are held.</summary>
        public LayoutStateSnapshot Held { get; set; }

        /// <summary>When the held states were received, in Unix milliseconds. Distinct from
        /// <see cref="LayoutStateSnapshot.AsOfMs"/>: the dump shows both.</summary>
        public long? ReceivedMs { get; set; }

        /// <summary>
        /// Directed (caller, callee) pairs from the record. Null when unavailable.
        /// </summary>
        public IReadOnlyList<(string Caller, string Callee)> RecordEdges { get; set; }

        /// <summary>
        /// Aliases from the record (alias → canonical). Null when unavailable.
        /// </summary>
        public IReadOnlyList<(string Alias, string Canonical)> RecordAliases { get; set; }

        /// <summary>
        /// The states the client holds locally; read only under a client layout.
        /// </summary>
        public IReadOnlyList<NodeClientState> ClientStates { get; set; }

        /// <summary>
        /// "ok" / "unavailable" / "none-yet", as the dump's header reports it.
        /// </summary>
        public string Availability
        {
            get
            {
                // Availability describes the held server states only; under a client layout, or
                // with nothing held, it is "none-yet".
                if (ServerLayout && Held != null) { return StatesUnavailable ? Unavailable : Ok; }
                return NoneYet;
            }
        }
    }
}
