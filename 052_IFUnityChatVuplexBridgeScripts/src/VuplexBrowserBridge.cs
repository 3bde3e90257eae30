using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using IF.Unity.Chat.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;
using Vuplex.WebView;

namespace IF.Unity.Chat.VuplexBridge.Scripts
{
    /// <summary>
    ///   <para>
    ///     A <see cref="IBrowserBridge"/> over Vuplex WebView, showing the chat page in a
    ///     <see cref="CanvasWebViewPrefab"/>.
    ///   </para>
    ///   <list type="bullet">
    ///     <item><description>
    ///       Outgoing events are serialized and queued; a pump flushes the queue to the page once the
    ///       page has said it is ready, or once <see cref="PageGate"/> has given up waiting for that.
    ///     </description></item>
    ///     <item><description>
    ///       Messages from the page arrive as raw strings: <see cref="ChatEventSerializer.Deserialize"/>
    ///       decides whether a string is a <see cref="ChatEvent"/>.
    ///     </description></item>
    ///     <item><description>
    ///       An exception escaping the <c>MessageEmitted</c> handler would end up in Vuplex's runtime, so
    ///       the deserialization is wrapped in a try/catch and a malformed message is logged and
    ///       discarded. Anything later, in a subscriber, is the subscriber's exception.
    ///     </description></item>
    ///   </list>
    /// </summary>
    public sealed class VuplexBrowserBridge : IBrowserBridge, IDisposable
    {
        /// <summary>
        ///   How long <see cref="InitializeAsync"/> waits for the web view to initialize before it
        ///   stops waiting.
        /// </summary>
        public static readonly TimeSpan InitializeTimeout = TimeSpan.FromSeconds(15);

        private readonly CanvasWebViewPrefab _prefab;
        private readonly ILogger _logger;
        private readonly Subject<ChatEvent> _received = new();
        private readonly MainThreadDispatchBuffer<string> _outbound = new();
        private readonly PageGate _pageGate = new();

        private IWebView? _webView;
        private BridgePump? _pump;
        private volatile bool _isReady;
        private volatile bool _pageSaidReady;
        private bool _toldGaveUp;
        private bool _disposed;

        public VuplexBrowserBridge(CanvasWebViewPrefab prefab, ILogger logger)
        {
            if (prefab == null)
                throw new ArgumentNullException(nameof(prefab));
            _prefab = prefab;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _prefab.DragMode = DragMode.DragWithinPage;
        }

        /// <inheritdoc/>
        public IObservable<ChatEvent> Received => _received;

        /// <inheritdoc/>
        public bool IsReady => _isReady;

        /// <inheritdoc/>
        public async Task InitializeAsync(string url)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(VuplexBrowserBridge));

            // The pump exists before the web view does, so FlushOutbound must tolerate a null
            // _webView until the initialize wait succeeds.
            _pump = BridgePump.Create(FlushOutbound);

            Task initialized = _prefab.WaitUntilInitialized();
            Task completed = await Task.WhenAny(initialized, Task.Delay(InitializeTimeout));
            // WhenAny returns whichever finishes first, so on timeout the init task keeps running
            // but nothing is wired: _webView stays null, IsReady stays false, and the pump finds
            // nothing to flush. Disposal during the wait also returns here.
            if (completed != initialized || _disposed)
                return;

            _webView = _prefab.WebView;
            // Subscribed before LoadUrl so a Ready sent early by the page is not missed.
            _webView.MessageEmitted += OnMessageEmitted;
            _pageGate.LoadStarted(Time.realtimeSinceStartupAsDouble);
            _webView.LoadUrl(url);
            // Set last, so IsReady true implies the handler is attached and the page load has been
            // requested.
            _isReady = true;
        }

        /// <inheritdoc/>
        public void Send(ChatEvent chatEvent)
        {
            if (chatEvent is null)
                throw new ArgumentNullException(nameof(chatEvent));
            if (_disposed)
                return;

            // Stamped here rather than at every call site.
            if (chatEvent.Timestamp == 0)
                chatEvent.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Serializing at Send time means later changes to the ChatEvent object do not alter
            // what is posted.
            _outbound.Enqueue(ChatEventSerializer.Serialize(chatEvent));
        }

        /// <summary>
        ///   Sends what is queued for the page, once the page has said it is ready or the gate has
        ///   given up waiting for it.
        /// </summary>
        private void FlushOutbound()
        {
            if (_webView is null)
                return;

            // The flag is set on the message thread and only read here, so the gate itself is
            // touched only on the main thread (here and when the load starts).
            if (_pageSaidReady)
                _pageGate.PageReady();

            // Until the page says Ready or the patience runs out, events stay queued rather than
            // being posted to a page that may not be listening.
            if (!_pageGate.CanDeliver(Time.realtimeSinceStartupAsDouble))
                return;

            if (_pageGate.GaveUpWaiting && !_toldGaveUp)
            {
                _toldGaveUp = true; // once, not every frame
                _logger.LogWarning(
                    "The chat page did not say Ready within {Seconds:0}s; sending to it anyway, and it may not hear.",
                    PageGate.Patience.TotalSeconds);
            }

            // Each flush empties the whole queue, so events are posted in the order Send queued
            // them.
            _outbound.DrainTo(json => _webView.PostMessage(json));
        }

        private void OnMessageEmitted(object? sender, EventArgs<string> e)
        {
            // Keeps a malformed page message from escaping into Vuplex's runtime.
            ChatEvent? chatEvent;
            try
            {
                chatEvent = ChatEventSerializer.Deserialize(e.Value);
            }
            catch (Exception ex)
            {
                // The raw string is logged so a malformed message can be traced back to what the
                // page sent.
                _logger.LogError(ex, "Discarding a malformed message from the chat page: {Message}", e.Value);
                return;
            }

            if (chatEvent is null)
                return; // not a chat event

            // The page's end of the handshake.
            if (chatEvent.Type == "Ready")
                _pageSaidReady = true;

            // The Ready event is still forwarded, so subscribers see the handshake too.
            _received.OnNext(chatEvent);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Set first, so a repeated Dispose and any Send or InitializeAsync still in flight see
            // the bridge as finished.
            _disposed = true;

            // Null when initialization timed out or never ran, in which case no handler was
            // attached.
            if (_webView is not null)
                _webView.MessageEmitted -= OnMessageEmitted;

            // OnCompleted before Dispose, so subscribers see the stream finish.
            _received.OnCompleted();
            _received.Dispose();

            // The prefab is the caller's; the pump was made by this bridge and stops with it.
            if (_pump != null)
                UnityEngine.Object.Destroy(_pump);
        }
    }
}
