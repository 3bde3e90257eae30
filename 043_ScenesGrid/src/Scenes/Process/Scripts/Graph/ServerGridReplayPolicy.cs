namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     What the server-owned grid does while replaying: records are not applied, nodes show no state
    ///     yet, and spans without a facility are dropped (replay ones counted).
    /// </summary>
    public sealed class ServerGridReplayPolicy
    {
        public bool IsReplaying { get; private set; }

        public long DroppedReplaySpans { get; private set; }

        /// <summary>True when the replay state actually changed.</summary>
        public bool SetReplaying(bool replaying)
        {
            if (replaying == IsReplaying)
                return false;
            IsReplaying = replaying;
            return true;
        }

        public bool AppliesRecord => !IsReplaying;

        /// <summary>
        /// While replaying, every node shows no state whatever its live look is.
        /// </summary>
        public ServerNodeLook LookFor(ServerNodeLook live)
        {
            if (!IsReplaying)
                return live;
            return ServerNodeLook.NoStateYet;
        }

        /// <summary>
        /// Spans with a facility key are always admitted; only replay spans without one are counted
        /// as dropped.
        /// </summary>
        public bool AdmitSpan(bool isReplay, string? facilityKey)
        {
            if (facilityKey != null)
                return true;
            if (isReplay)
                DroppedReplaySpans++;
            return false;
        }
    }
}
