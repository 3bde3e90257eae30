using System;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.FileSystem;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// One completed room change, handed from the window that changed to the panel
    /// that still owns the conversation.
    /// </summary>
    public sealed class ConversationSwitch
    {
        /// <summary>
        /// Everything except trainId must be non-null. A null trainId becomes the empty string, so
        /// TrainId is never null.
        /// </summary>
        public ConversationSwitch(
            IAssistant train,
            UnifiedWorkspace workspace,
            string? trainId,
            bool spawned,
            Func<bool> stillOpen,
            Action switched,
            Action dropped)
        {
            Train = train ?? throw new ArgumentNullException(nameof(train));
            Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            TrainId = trainId ?? string.Empty;
            Spawned = spawned;
            _stillOpen = stillOpen ?? throw new ArgumentNullException(nameof(stillOpen));
            _switched = switched ?? throw new ArgumentNullException(nameof(switched));
            _dropped = dropped ?? throw new ArgumentNullException(nameof(dropped));
        }

        public IAssistant Train { get; }
        public UnifiedWorkspace Workspace { get; }
        public string TrainId { get; }

        /// <summary>
        /// Whether the destination had to be spawned for this switch.
        /// </summary>
        public bool Spawned { get; }

        /// <summary>
        /// Whether the switch still applies.
        /// </summary>
        public bool StillOpen => _stillOpen();

        /// <summary>
        /// The handover completed.
        /// </summary>
        public void Switched() => _switched();

        /// <summary>
        /// The user moved elsewhere before the switch was applied.
        /// </summary>
        public void Dropped() => _dropped();

        /// <summary>
        /// The callbacks belong to the window that made the switch. This class only forwards to
        /// them and keeps no state of its own.
        /// </summary>
        private readonly Func<bool> _stillOpen;
        private readonly Action _switched;
        private readonly Action _dropped;
    }
}
