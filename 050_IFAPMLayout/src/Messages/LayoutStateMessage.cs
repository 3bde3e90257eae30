using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IF.APM.Inference;

namespace IF.APM.Layout.Messages
{
    /// <summary>
    /// The inference states of a grid's subjects as of one instant (ms), pushed beside its layout
    /// record, with the aliases that say which node a renamed subject is drawn as.
    /// </summary>
    public sealed class LayoutStateMessage
    {
        public Guid Grid { get; set; }

        public long AsOf { get; set; }

        public List<StateEntry> States { get; set; } = new List<StateEntry>();

        public List<AliasEntry> Aliases { get; set; } = new List<AliasEntry>();

        public string StateDigest { get; set; }

        public sealed class StateEntry
        {
            /// <summary>The node id; for an edge, set Caller and Callee instead.</summary>
            public string Subject { get; set; }
            public string Caller { get; set; }
            public string Callee { get; set; }

            [IgnoreDataMember]
            public bool IsEdge => Caller != null && Callee != null;

            public PlatformState State { get; set; }
            public PhantomReason? PhantomReason { get; set; }
            public IndeterminateReason? IndeterminateReason { get; set; }
            public string RuleId { get; set; }
            public long Since { get; set; }
            public long? ExpectedFrom { get; set; }
        }

        public sealed class AliasEntry
        {
            public string From { get; set; }
            public string To { get; set; }
        }

        /// <summary>
        /// The record node a subject is drawn as: itself when the record holds it, else where its
        /// aliases lead; null when neither is in the record.
        /// </summary>
        public string DrawnAs(string nodeId, ISet<string> recordNodeIds)
        {
            if (recordNodeIds == null) throw new ArgumentNullException(nameof(recordNodeIds));
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var id = nodeId; id != null && seen.Add(id); id = AliasOf(id))
            {
                if (recordNodeIds.Contains(id)) return id;
            }
            return null;
        }

        /// <summary>
        /// Refuses states that are another grid's, implausibly dated, too far ahead of the server's
        /// clock, or beyond the limits; the exception names the refused member.
        /// </summary>
        public void Verify(Guid grid, long serverUtcMillis)
        {
            if (Grid != grid) throw new ArgumentException("The states are another grid's.", nameof(Grid));
            if (AsOf < LayoutLimits.MinPlausibleUnixMs || AsOf > LayoutLimits.MaxPlausibleUnixMs || AsOf - serverUtcMillis > LayoutLimits.MaxStateAheadMs)
                throw new ArgumentException("The states are not plausibly dated.", nameof(AsOf));
            if (Aliases != null && Aliases.Count > LayoutLimits.MaxAliases)
                throw new ArgumentException("Too many aliases.", nameof(Aliases));
            foreach (var alias in Aliases ?? new List<AliasEntry>())
            {
                if (alias == null || !IsId(alias.From) || !IsId(alias.To)) throw new ArgumentException("An alias names no node.", nameof(Aliases));
            }
            foreach (var state in States ?? new List<StateEntry>())
            {
                if (state == null || !(state.IsEdge ? IsId(state.Caller) && IsId(state.Callee) : IsId(state.Subject))
                    || !Enum.IsDefined(typeof(PlatformState), state.State)
                    || state.RuleId != null && LayoutLimits.Utf8Bytes(state.RuleId) > LayoutLimits.MaxRuleIdBytes)
                    throw new ArgumentException("A state is malformed.", nameof(States));
            }
        }

        /// <summary>A pushed state replaces the held one only when it is of a later instant.</summary>
        public bool Supersedes(LayoutStateMessage held) => held == null || Grid == held.Grid && AsOf > held.AsOf;

        /// <summary>A solicited reply is the server's answer for now: it replaces states of the same instant too.</summary>
        public bool ReplacesOnReply(LayoutStateMessage held) => held == null || Grid == held.Grid && AsOf >= held.AsOf;

        private string AliasOf(string id)
        {
            if (Aliases == null) return null;
            foreach (var alias in Aliases)
            {
                if (alias != null && string.Equals(alias.From, id, StringComparison.Ordinal)) return alias.To;
            }
            return null;
        }

        private static bool IsId(string id) => !string.IsNullOrEmpty(id) && LayoutLimits.Utf8Bytes(id) <= LayoutLimits.MaxIdBytes;
    }
}
