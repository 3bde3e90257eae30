/*
 * Turns layout settings and server-sent state messages into the client's view of node and edge
 * states. LayoutFlagState turns a setting into a flag and, given the client version and a
 * launch-bound check, resolves who owns the grid. LayoutStateMapping vets a state message's enum
 * values and copies it into a LayoutStateSnapshot, which keeps the message to answer DrawnAs.
 * LayoutStateBook then checks a snapshot against its grid, size limits and per-entry rules. On
 * success it takes the snapshot as the held state, with lookups by node id and by caller–callee
 * pair.
 */
namespace IF.Unity.Diagnostics.Scripts.Layout
{
    public sealed class LayoutSetting
    {
        public bool LayoutServerOwned { get; set; }
        public string MinClientVersion { get; set; }
    }
    public sealed class LayoutFlagState
    {
        public LayoutFlag Flag { get; private set; }
        public string MinClientVersion { get; private set; }

        /// <summary>
        /// A null setting goes to ReadFailed, which changes nothing, so the previous Flag and
        /// MinClientVersion stay in force.
        /// </summary>
        public void Apply(LayoutSetting setting)
        {
            if (setting == null)
            {
                ReadFailed();
                return;
            }
            Flag = setting.LayoutServerOwned ? LayoutFlag.On : LayoutFlag.Off;
            MinClientVersion = setting.MinClientVersion;
        }

        public void ReadFailed()
        {
        }

        /// <summary>
        /// On resolves to server ownership only if the version gate passes and the client is not
        /// over the launch bound. A failing gate reports UpdateRequired before the bound is
        /// considered. Any flag other than On or Off yields Unknown.
        /// </summary>
        public LayoutGridMode Resolve(string clientVersion, bool overLaunchBound)
        {
            switch (Flag)
            {
                case LayoutFlag.Off:
                    return LayoutGridMode.ClientOwned;
                case LayoutFlag.On:
                    if (!ClientVersionGate.Allows(clientVersion, MinClientVersion))
                    {
                        return LayoutGridMode.UpdateRequired;
                    }
                    return overLaunchBound ? LayoutGridMode.ClientOwned : LayoutGridMode.ServerOwned;
                default:
                    return LayoutGridMode.Unknown;
            }
        }
    }
    public sealed class LayoutSubjectState
    {
        public string NodeId { get; set; }
        public string Caller { get; set; }
        public string Callee { get; set; }
        public LayoutPlatformState State { get; set; }
        public System.Nullable<LayoutPhantomReason> PhantomReason { get; set; }
        public System.Nullable<LayoutIndeterminateReason> IndeterminateReason { get; set; }
        public string RuleId { get; set; }
        public long SinceMs { get; set; }
        public System.Nullable<long> ExpectedFromMs { get; set; }
        /// <summary>
        /// An entry counts as an edge when either end is set, even if the other is null;
        /// LayoutStateBook rejects such half edges.
        /// </summary>
        public bool IsEdge => Caller != null || Callee != null;
    }
    public sealed class LayoutAliasEntry
    {
        public string From { get; set; }
        public string To { get; set; }
    }
    public static class LayoutStateMapping
    {
        public const string UnknownValueReason = "state_vocabulary";

        /// <summary>
        /// Refuses the whole message with the state_vocabulary reason if any entry is null or has a
        /// state or reason whose name is not defined in the local enums. This screen is what lets
        /// ToSnapshot use Enum.Parse without throwing.
        /// </summary>
        public static bool TryToSnapshot(IF.APM.Layout.Messages.LayoutStateMessage message, out LayoutStateSnapshot snapshot, out string refusal)
        {
            snapshot = null;
            refusal = null;
            if (message == null)
            {
                refusal = UnknownValueReason;
                return false;
            }
            if (message.States != null)
            {
                foreach (var entry in message.States)
                {
                    if (entry == null
                        || !IsDefinedName<LayoutPlatformState>(entry.State.ToString())
                        || entry.PhantomReason.HasValue && !IsDefinedName<LayoutPhantomReason>(entry.PhantomReason.Value.ToString())
                        || entry.IndeterminateReason.HasValue && !IsDefinedName<LayoutIndeterminateReason>(entry.IndeterminateReason.Value.ToString()))
                    {
                        refusal = UnknownValueReason;
                        return false;
                    }
                }
            }
            snapshot = ToSnapshot(message);
            return true;
        }

        /// <summary>
        /// Enum.TryParse also accepts numeric text, and ToString of a value with no named member
        /// yields digits. The IsDefined test and the first-character checks therefore refuse text
        /// such as "7" or "-1" that matches no name. Matching is by case-sensitive name, so the
        /// message enums and the local ones line up by name, not by number.
        /// </summary>
        private static bool IsDefinedName<T>(string name) where T : struct =>
            System.Enum.TryParse<T>(name, false, out var parsed)
            && System.Enum.IsDefined(typeof(T), parsed)
            && !char.IsDigit(name[0])
            && name[0] != '-';

        /// <summary>
        /// Throws on a null message and does not re-check entries: a null entry or an unknown enum
        /// name throws here, so unvetted messages should pass through TryToSnapshot first. An
        /// entry's Subject becomes NodeId unless the entry is an edge, in which case Caller and
        /// Callee are kept instead.
        /// </summary>
        public static LayoutStateSnapshot ToSnapshot(IF.APM.Layout.Messages.LayoutStateMessage message)
        {
            if (message == null)
            {
                throw new System.ArgumentNullException(nameof(message));
            }
            var states = new System.Collections.Generic.List<LayoutSubjectState>(message.States?.Count ?? 0);
            if (message.States != null)
            {
                foreach (var entry in message.States)
                {
                    states.Add(new LayoutSubjectState
                    {
                        NodeId = entry.IsEdge ? null : entry.Subject,
                        Caller = entry.IsEdge ? entry.Caller : null,
                        Callee = entry.IsEdge ? entry.Callee : null,
                        State = (LayoutPlatformState)System.Enum.Parse(typeof(LayoutPlatformState), entry.State.ToString()),
                        PhantomReason = entry.PhantomReason.HasValue
                            ? (LayoutPhantomReason)System.Enum.Parse(typeof(LayoutPhantomReason), entry.PhantomReason.Value.ToString())
                            : (LayoutPhantomReason?)null,
                        IndeterminateReason = entry.IndeterminateReason.HasValue
                            ? (LayoutIndeterminateReason)System.Enum.Parse(typeof(LayoutIndeterminateReason), entry.IndeterminateReason.Value.ToString())
                            : (LayoutIndeterminateReason?)null,
                        RuleId = entry.RuleId,
                        SinceMs = entry.Since,
                        ExpectedFromMs = entry.ExpectedFrom
                    });
                }
            }
            var aliases = new System.Collections.Generic.List<LayoutAliasEntry>(message.Aliases?.Count ?? 0);
            if (message.Aliases != null)
            {
                foreach (var alias in message.Aliases)
                {
                    aliases.Add(new LayoutAliasEntry { From = alias.From, To = alias.To });
                }
            }
            // The source message stays on the snapshot so that DrawnAs can use it directly.
            return new LayoutStateSnapshot
            {
                Grid = message.Grid,
                AsOfMs = message.AsOf,
                States = states,
                Aliases = aliases,
                StateDigest = message.StateDigest,
                Message = message
            };
        }
    }
    public sealed class LayoutStateSnapshot
    {
        public System.Guid Grid { get; set; }
        public long AsOfMs { get; set; }
        public System.Collections.Generic.IReadOnlyList<LayoutSubjectState> States { get; set; }
        public System.Collections.Generic.IReadOnlyList<LayoutAliasEntry> Aliases { get; set; }
        public IF.APM.Layout.Messages.LayoutStateMessage Message { get; set; }

        /// <summary>
        /// When no message is attached, builds one from Aliases alone, without states, and stores
        /// it in Message so later calls reuse it. The lookup itself is done by
        /// LayoutStateMessage.DrawnAs.
        /// </summary>
        public string DrawnAs(string nodeId, System.Collections.Generic.ISet<string> recordNodeIds)
        {
            if (Message == null)
            {
                var aliases = new System.Collections.Generic.List<IF.APM.Layout.Messages.LayoutStateMessage.AliasEntry>();
                if (Aliases != null)
                {
                    foreach (var alias in Aliases)
                    {
                        if (alias != null)
                        {
                            aliases.Add(new IF.APM.Layout.Messages.LayoutStateMessage.AliasEntry { From = alias.From, To = alias.To });
                        }
                    }
                }
                Message = new IF.APM.Layout.Messages.LayoutStateMessage { Grid = Grid, AsOf = AsOfMs, Aliases = aliases };
            }
            return Message.DrawnAs(nodeId, recordNodeIds);
        }

        public string StateDigest { get; set; }
    }
    /// <summary>
    /// Pairs an accepted snapshot with the time it was accepted; Grid and AsOfMs read through to
    /// the snapshot.
    /// </summary>
    public sealed class AcceptedLayoutStates
    {
        public AcceptedLayoutStates(LayoutStateSnapshot snapshot, long acceptedAtMs)
        {
            Snapshot = snapshot ?? throw new System.ArgumentNullException(nameof(snapshot));
            AcceptedAtMs = acceptedAtMs;
        }

        public LayoutStateSnapshot Snapshot { get; }
        public long AcceptedAtMs { get; }
        public System.Guid Grid => Snapshot.Grid;
        public long AsOfMs => Snapshot.AsOfMs;
    }
    /// <summary>
    /// Holds the states of one grid. Offer builds new lookups first and copies them in only once
    /// every entry passes, so a rejected snapshot leaves the held state and both lookups unchanged.
    /// </summary>
    public sealed class LayoutStateBook
    {
        public const int MaxStates = 2500;
        public const int MaxAliases = 2000;
        public const int MaxIdBytes = 256;
        public const string OverLimitReason = "state_over_limit";
        private readonly System.Collections.Generic.Dictionary<string, LayoutSubjectState> _byNode = new System.Collections.Generic.Dictionary<string, LayoutSubjectState>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.Dictionary<System.ValueTuple<string, string>, LayoutSubjectState> _byEdge = new System.Collections.Generic.Dictionary<System.ValueTuple<string, string>, LayoutSubjectState>(EdgeComparer.Instance);

        public LayoutStateBook(System.Guid grid)
        {
            Grid = grid;
        }

        public System.Guid Grid { get; }
        public LayoutStateSnapshot Held { get; private set; }

        /// <summary>
        /// Checks run in this order: missing states, wrong grid, size limits, then each entry's
        /// shape and uniqueness. A duplicate node id or caller–callee pair marks the whole snapshot
        /// Malformed.
        /// </summary>
        public LayoutStateVerdict Offer(LayoutStateSnapshot snapshot)
        {
            if (snapshot == null || snapshot.States == null)
            {
                return LayoutStateVerdict.Malformed;
            }
            if (snapshot.Grid != Grid)
            {
                return LayoutStateVerdict.WrongGrid;
            }
            if (IsOverLimit(snapshot))
            {
                return LayoutStateVerdict.OverLimit;
            }
            var byNode = new System.Collections.Generic.Dictionary<string, LayoutSubjectState>(System.StringComparer.Ordinal);
            var byEdge = new System.Collections.Generic.Dictionary<System.ValueTuple<string, string>, LayoutSubjectState>(EdgeComparer.Instance);
            foreach (var entry in snapshot.States)
            {
                if (!IsWellFormed(entry))
                {
                    return LayoutStateVerdict.Malformed;
                }
                if (entry.IsEdge)
                {
                    var key = (entry.Caller, entry.Callee);
                    if (byEdge.ContainsKey(key))
                    {
                        return LayoutStateVerdict.Malformed;
                    }
                    byEdge.Add(key, entry);
                }
                else
                {
                    if (byNode.ContainsKey(entry.NodeId))
                    {
                        return LayoutStateVerdict.Malformed;
                    }
                    byNode.Add(entry.NodeId, entry);
                }
            }
            // Held is set here and in Clear together with the lookups, so the two change in step.
            Held = snapshot;
            Replace(_byNode, byNode);
            Replace(_byEdge, byEdge);
            return LayoutStateVerdict.Accepted;
        }

        /// <summary>
        /// Returns null for a null id or an unknown node; lookups are ordinal.
        /// </summary>
        public LayoutSubjectState StateOf(string nodeId)
        {
            if (nodeId == null || !_byNode.TryGetValue(nodeId, out var state))
            {
                return null;
            }
            return state;
        }

        /// <summary>
        /// Keyed by the ordered pair, so (a, b) and (b, a) are different edges.
        /// </summary>
        public LayoutSubjectState StateOf(string caller, string callee)
        {
            if (caller == null || callee == null || !_byEdge.TryGetValue((caller, callee), out var state))
            {
                return null;
            }
            return state;
        }

        public void Clear()
        {
            Held = null;
            _byNode.Clear();
            _byEdge.Clear();
        }

        /// <summary>
        /// Over the limit means more than 2500 states, more than 2000 aliases, or any id longer
        /// than 256 UTF-8 bytes. Null states are skipped here and caught later by IsWellFormed. An
        /// id of 100 three-byte characters is 300 bytes and fails.
        /// </summary>
        private static bool IsOverLimit(LayoutStateSnapshot snapshot)
        {
            if (snapshot.States.Count > MaxStates || snapshot.Aliases != null && snapshot.Aliases.Count > MaxAliases)
            {
                return true;
            }
            foreach (var state in snapshot.States)
            {
                if (state != null && (TooLong(state.NodeId) || TooLong(state.Caller) || TooLong(state.Callee)))
                {
                    return true;
                }
            }
            if (snapshot.Aliases != null)
            {
                foreach (var alias in snapshot.Aliases)
                {
                    if (alias != null && (TooLong(alias.From) || TooLong(alias.To)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool TooLong(string id) => id != null && System.Text.Encoding.UTF8.GetByteCount(id) > MaxIdBytes;

        /// <summary>
        /// Copies into the existing dictionaries instead of swapping references, so each keeps its
        /// ordinal or edge comparer.
        /// </summary>
        private static void Replace<TKey>(System.Collections.Generic.Dictionary<TKey, LayoutSubjectState> target, System.Collections.Generic.Dictionary<TKey, LayoutSubjectState> source)
        {
            target.Clear();
            foreach (var pair in source)
            {
                target.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// An entry must be exactly a node (NodeId only) or exactly an edge (both Caller and
        /// Callee), so NodeId plus a lone Caller fails. A phantom state needs a PhantomReason and
        /// an indeterminate state an IndeterminateReason, and neither reason may appear on any
        /// other state. ExpectedFromMs is allowed only on phantom entries.
        /// </summary>
        private static bool IsWellFormed(LayoutSubjectState entry)
        {
            if (entry == null)
            {
                return false;
            }
            bool isNode = !string.IsNullOrEmpty(entry.NodeId);
            bool isEdge = !string.IsNullOrEmpty(entry.Caller) && !string.IsNullOrEmpty(entry.Callee);
            if (isNode == isEdge || !isEdge && entry.IsEdge)
            {
                return false;
            }
            bool phantom = entry.State == LayoutPlatformState.Phantom;
            bool indeterminate = entry.State == LayoutPlatformState.Indeterminate;
            if (phantom != entry.PhantomReason.HasValue || indeterminate != entry.IndeterminateReason.HasValue)
            {
                return false;
            }
            return phantom || !entry.ExpectedFromMs.HasValue;
        }

        private sealed class EdgeComparer : System.Collections.Generic.IEqualityComparer<System.ValueTuple<string, string>>
        {
            public static readonly LayoutStateBook.EdgeComparer Instance = new LayoutStateBook.EdgeComparer();

            public bool Equals(System.ValueTuple<string, string> x, System.ValueTuple<string, string> y) =>
                string.Equals(x.Item1, y.Item1, System.StringComparison.Ordinal)
                && string.Equals(x.Item2, y.Item2, System.StringComparison.Ordinal);

            /// <summary>
            /// Ordinal on both ends, with nulls hashed as empty strings. Multiplying the first hash
            /// by 397 before the XOR keeps (a, b) and (b, a) from routinely colliding.
            /// </summary>
            public int GetHashCode(System.ValueTuple<string, string> obj) =>
                System.StringComparer.Ordinal.GetHashCode(obj.Item1 ?? string.Empty) * 397
                ^ System.StringComparer.Ordinal.GetHashCode(obj.Item2 ?? string.Empty);
        }
    }
}
