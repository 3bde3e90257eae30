using System;
using System.Threading.Tasks;

namespace IF.Unity.Chat.Scripts
{
    /// <summary>
    /// Bridge between the host and the browser page running the chat shell.
    /// </summary>
    public interface IBrowserBridge : IDisposable
    {
        /// <summary>
        /// Open the browser at <paramref name="url"/>.
        /// </summary>
        Task InitializeAsync(string url);

        /// <summary>
        /// Send an envelope to the JS shell (host → page direction).
        /// </summary>
        void Send(ChatEvent chatEvent);

        /// <summary>
        /// Observable stream of events arriving from the browser page
        /// (page → host direction).
        /// </summary>
        IObservable<ChatEvent> Received { get; }

        /// <summary>
        /// True once the page is ready to receive events.
        /// </summary>
        bool IsReady { get; }
    }
}
