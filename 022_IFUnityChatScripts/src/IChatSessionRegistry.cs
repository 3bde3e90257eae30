/*
 * Contract for tracking which browser bridge serves each train id; ChatSessionRegistry implements
 * it.
 */
using System.Collections.Generic;

namespace IF.Unity.Chat.Scripts
{
    public interface IChatSessionRegistry
    {
        IReadOnlyCollection<string> ActiveTrainIds { get; }
        void Register(string trainId, IBrowserBridge bridge);
        bool Unregister(string trainId);
        bool TryGet(string trainId, out IBrowserBridge bridge);
    }
}
