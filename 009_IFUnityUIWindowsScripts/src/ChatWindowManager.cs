using System;
using System.Collections.Generic;
using System.Reflection;
using DynamicPanels;
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView;

namespace IF.Unity.UI.Windows.Scripts
{
    /// <summary>
    /// Manages a DynamicPanels window that hosts multiple chat tabs and creates / destroys them
    /// in a data-driven manner. Also provides helpers for standalone Vuplex WebView panels that
    /// are anchored directly in the Canvas (non-DynamicPanels).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ChatWindowManager : MonoBehaviour
    {
        [SerializeField] private DynamicPanelsCanvas panelsCanvas;

        [Tooltip("Multiplier applied to the tab label's authored font size. The vendored tab is 14pt; 2 gives 28pt, which still fits the 40px header.")]
        public float TabLabelScale = 2f;

        private readonly Dictionary<string, ChatTabHandle> _tabsById = new Dictionary<string, ChatTabHandle>();

        public IReadOnlyDictionary<string, ChatTabHandle> Tabs => _tabsById;

        public DynamicPanelsCanvas PanelsCanvas => panelsCanvas;

        public event Action<ChatTabHandle> TabCreated;
        public event Action<string> TabClosed;

        private void Awake()
        {
            if (panelsCanvas == null)
            {
                // Falls back to a parent, then to a child canvas when none is set in the
                // Inspector.
                panelsCanvas = GetComponentInParent<DynamicPanelsCanvas>()
                               ?? GetComponentInChildren<DynamicPanelsCanvas>();
            }

            if (panelsCanvas == null)
            {
                Debug.LogError(
                    "[ChatWindowManager] No DynamicPanelsCanvas assigned and none found in parents/children. " +
                    "Assign one in the Inspector.");
            }
        }

        /// <summary>
        /// Creates a new chat tab containing a Vuplex WebView (Canvas WebView) that loads the specified URL.
        /// The tab is configured as a floating panel so it can be dragged/resized or pinned.
        /// </summary>
        public ChatTabHandle CreateChatTab(string title, string url, Vector2 floatingSize)
        {
            if (panelsCanvas == null)
            {
                throw new InvalidOperationException("ChatWindowManager has no DynamicPanelsCanvas reference.");
            }

            // A GUID in "N" format gives 32 hex digits with no dashes, used as the dictionary key,
            // tab ID and object name suffix.
            var id = Guid.NewGuid().ToString("N");

            var webView = CanvasWebViewPrefab.Instantiate();
            var webViewRect = (RectTransform)webView.transform;
            webViewRect.SetParent(panelsCanvas.RectTransform, false);
            webViewRect.sizeDelta = floatingSize;
            webView.gameObject.name = "ChatTab_" + id;

            // Convert that Canvas WebView panel into a DynamicPanels panel.
            var panel = PanelUtils.CreatePanelFor(webViewRect, panelsCanvas);
            if (panel == null)
            {
                // Without this the orphaned WebView object would stay under the canvas.
                Destroy(webView.gameObject);
                throw new InvalidOperationException(
                    "PanelUtils.CreatePanelFor returned null. Check that the DynamicPanelsCanvas is initialized.");
            }

            // Do NOT force Dockable; keep it floating so tabs can be pinned into dock zones.
            panel.FloatingSize = floatingSize;

            var tab = PanelUtils.GetAssociatedTab(webViewRect);
            var label = string.IsNullOrWhiteSpace(title) ? "Chat" : title;
            tab.Label = label;
            tab.ID = id;

            // Scaling comes before header growth, because the header height is derived from the
            // scaled font size.
            ScaleTabLabel(tab, label);
            GrowHeaderToFitLabel(panel, tab, label);

            // Remove the default tab icon for text-only tabs.
            tab.Icon = null;

            // Load URL when the WebView is initialized (this must be set before Start/Initialized occurs).
            if (!string.IsNullOrEmpty(url))
            {
                // Subscribed before the WebView finishes initializing, otherwise the event is
                // missed and the page never loads.
                webView.Initialized += (_, __) => webView.WebView.LoadUrl(url);
            }

            var handle = new ChatTabHandle(id, tab, webView);
            // Registered only after every setup step, so a thrown failure leaves no stale entry.
            _tabsById[id] = handle;
            TabCreated?.Invoke(handle);

            return handle;
        }

        /// <summary>
        /// Scales the tab's authored label font by TabLabelScale and turns off
        /// best-fit resizing so the scaled size takes effect.
        /// </summary>
        private void ScaleTabLabel(PanelTab tab, string label)
        {
            // A scale of exactly 1 leaves the authored font untouched, so both label scaling and
            // header growth are skipped.
            if (tab == null || Mathf.Approximately(TabLabelScale, 1f))
            {
                return;
            }

            // The label is matched by its text, so this must run after tab.Label is assigned.
            var text = FindTabLabel(tab, label);
            if (text == null)
            {
                return;
            }

            // Example: the 14pt authored size with scale 2 gives 28pt; RoundToInt keeps fractional
            // scales on whole sizes.
            text.fontSize = Mathf.RoundToInt(text.fontSize * TabLabelScale);
            // Best fit would otherwise shrink the text back to fit its rect and undo the new size.
            text.resizeTextForBestFit = false;
        }

        /// <summary>
        /// Grows the panel header so the enlarged tab title is not clipped.
        /// </summary>
        private void GrowHeaderToFitLabel(Panel panel, PanelTab tab, string label)
        {
            if (panel == null || tab == null || Mathf.Approximately(TabLabelScale, 1f))
            {
                return;
            }

            // Reads the already scaled font size, so ScaleTabLabel must run first.
            var text = FindTabLabel(tab, label);
            if (text == null)
            {
                return;
            }

            // Dynamic font line height runs past the ascent; 1.6x the font size
            // carries the descenders with a few px to spare.
            float needed = Mathf.Ceil(text.fontSize * 1.6f);
            // Includes inactive objects so a hidden header is still found.
            var header = panel.GetComponentInChildren<PanelHeader>(true);
            if (header == null)
            {
                return;
            }

            var headerRect = (RectTransform)header.transform;
            // The header only ever grows; a header already tall enough is left alone.
            if (headerRect.sizeDelta.y >= needed)
            {
                return;
            }

            headerRect.sizeDelta = new Vector2(headerRect.sizeDelta.x, needed);

            // The panel keeps its header height in a private field of the
            // vendored package; update it as well.
            typeof(Panel)
                .GetField("headerHeight", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.SetValue(panel, needed);
        }

        /// <summary>
        /// The tab's text component, found by its string so the right label is
        /// picked regardless of hierarchy order.
        /// </summary>
        private static Text FindTabLabel(PanelTab tab, string label)
        {
            var texts = tab.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null && texts[i].text == label)
                {
                    return texts[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a standalone Canvas WebView panel that is NOT managed by DynamicPanels.
        /// It is rendered as a regular UI element inside the global Canvas and simply loads the provided URL.
        /// </summary>
        public CanvasWebViewPrefab CreateDirectVuplexWindow(string name, string url, Vector2 anchoredPosition, Vector2 size)
        {
            if (panelsCanvas == null)
            {
                throw new InvalidOperationException("ChatWindowManager has no DynamicPanelsCanvas reference.");
            }

            var webView = CanvasWebViewPrefab.Instantiate();
            var rectTransform = (RectTransform)webView.transform;
            rectTransform.SetParent(panelsCanvas.RectTransform, false);
            // Anchors and pivot at the centre, so anchoredPosition is an offset from the canvas
            // centre.
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.sizeDelta = size;
            rectTransform.anchoredPosition = anchoredPosition;
            rectTransform.localScale = Vector3.one;
            rectTransform.gameObject.name = name;

            // A null or empty url leaves the view blank with no load hooked up.
            if (!string.IsNullOrEmpty(url))
            {
                webView.Initialized += (_, __) => webView.WebView.LoadUrl(url);
            }

            return webView;
        }

        /// <summary>
        /// Closes a chat tab by ID, removing it from DynamicPanels and destroying its WebView instance.
        /// </summary>
        public bool CloseChatTab(string id)
        {
            // Unknown or already closed ids return false without side effects.
            if (!_tabsById.TryGetValue(id, out var handle)) return false;

            var panel = handle.Tab.Panel;
            // A negative index means the tab is no longer in this panel, so removal is skipped but
            // the WebView is still destroyed.
            var index = panel.GetTabIndex(handle.Tab);
            if (index >= 0)
            {
                panel.RemoveTab(index);
            }

            Destroy(handle.WebView.gameObject);
            // The entry is removed before TabClosed fires, so listeners see the tab gone from
            // Tabs.
            _tabsById.Remove(id);
            TabClosed?.Invoke(id);
            return true;
        }
    }
}
