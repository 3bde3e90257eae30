using System;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    ///     Decides whether the grid should currently be server-owned: a session grid is known, the mode is
    ///     server-owned, the queue is open, a record is displayed, and the displayed record is not the one
    ///     that was dropped.
    /// </summary>
    public sealed class ServerGridActivation
    {
        public Guid Grid { get; private set; }

        public bool ModeServerOwned { get; private set; }

        public bool QueueOpen { get; private set; }

        public bool RecordReady { get; private set; }

        public string? DisplayedDigest { get; private set; }

        public string? DroppedDigest { get; private set; }

        /// <summary>
        /// A dropped digest blocks only while it equals the displayed one; with a null dropped
        /// digest nothing blocks.
        /// </summary>
        public bool ShouldBeServerOwned =>
            Grid != Guid.Empty && ModeServerOwned && QueueOpen && RecordReady &&
            (DroppedDigest == null || !string.Equals(DroppedDigest, DisplayedDigest, StringComparison.Ordinal));

        public void OnRecordDropped(string? digest)
        {
            DroppedDigest = digest;
        }

        /// <summary>Starts a new session and resets all state. Returns true when the grid changed.</summary>
        public bool OnSession(Guid grid)
        {
            // Every field is reset even when the grid is unchanged; only the return value tells
            // whether it changed.
            var changed = grid != Grid;
            Grid = grid;
            ModeServerOwned = false;
            QueueOpen = false;
            RecordReady = false;
            DisplayedDigest = null;
            DroppedDigest = null;
            return changed;
        }

        public void OnMode(bool serverOwned)
        {
            ModeServerOwned = serverOwned;
        }

        public void OnQueue(bool open)
        {
            QueueOpen = open;
        }

        public void OnDisplayed(bool hasRecord, string? digest = null)
        {
            RecordReady = hasRecord;
            // With no record, a supplied digest is ignored so that stale digests never match
            // DroppedDigest.
            DisplayedDigest = hasRecord ? digest : null;
            // A different record being displayed clears the dropped one.
            if (hasRecord && DroppedDigest != null && !string.Equals(DroppedDigest, digest, StringComparison.Ordinal))
                DroppedDigest = null;
        }
    }
}
