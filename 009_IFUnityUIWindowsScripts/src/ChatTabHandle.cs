/*
 * Read-only bundle of a chat tab's id, its DynamicPanels tab and its Canvas WebView, created and
 * indexed by id in the window manager.
 */
using DynamicPanels;
using Vuplex.WebView;

namespace IF.Unity.UI.Windows.Scripts
{
    /// <summary>
    /// Small handle wrapping a tab + its WebView.
    /// </summary>
    public sealed class ChatTabHandle
    {
        public string Id { get; }
        public PanelTab Tab { get; }
        public CanvasWebViewPrefab WebView { get; }

        /// <summary>
        /// Internal, so outside assemblies cannot build handles.
        /// </summary>
        internal ChatTabHandle(string id, PanelTab tab, CanvasWebViewPrefab webView)
        {
            Id = id;
            Tab = tab;
            WebView = webView;
        }
    }
}
