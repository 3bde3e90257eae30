using System.Collections.Generic;

namespace IF.Unity.Chat.Scripts
{
    /// <summary>
    /// Process-wide registry of active chat sessions, keyed by train_id.
    /// </summary>
    public interface IChatSessionRegistry
    {
        /// <summary>
        /// Register a bridge under the given train_id.
        /// </summary>
        void Register(string trainId, IBrowserBridge bridge);

        /// <summary>
        /// Unregister a session. Returns true if a session under that ID
        /// was registered.
        /// </summary>
        bool Unregister(string trainId);

        /// <summary>
        /// Standard Try-pattern lookup. Out parameter is null when no
        /// session is registered under that ID.
        /// </summary>
        bool TryGet(string trainId, out IBrowserBridge? bridge);

        /// <summary>
        /// Snapshot of the currently-registered train IDs.
        /// </summary>
        IReadOnlyCollection<string> ActiveTrainIds { get; }
    }
}
