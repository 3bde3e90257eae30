/*
 * Builds test windows in the scene once, at Start, driven by inspector flags and counts. Chat tabs
 * and direct windows come from the sibling ChatWindowManager, while the colored dummy panels are
 * built here and wrapped through PanelUtils on the manager's PanelsCanvas. The scenario blocks run
 * in a fixed order inside one try, so an exception in any block skips every later block and is
 * logged rather than rethrown. URLs and colors are picked by index modulo their arrays, so counts
 * larger than an array reuse its entries.
 */
using System;
using DynamicPanels;
using IF.Unity.UI.Windows.Scripts;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Dev-only harness that runs one or more ChatWindowManager scenarios on Start.
/// Each scenario is independent and toggled by its own inspector flag — flip
/// them on, enter Play, look at the scene, flip them off, repeat. Keep the
/// flags off in the default test configuration so we don't spam the scene.
/// Point the ChatWindowManager at whatever URL you want before toggling this on.
/// </summary>
[RequireComponent(typeof(ChatWindowManager))]
[DisallowMultipleComponent]
public sealed class ChatWindowTestSurface : MonoBehaviour
{
    /// <summary>
    /// Read only through PickUrl; if the array is null or empty, every scenario passes a null url
    /// to the manager.
    /// </summary>
    [Header("Shared")]
    [Tooltip("URLs cycled for Vuplex scenarios.")]
    [SerializeField]

    #pragma warning disable SA1000
    private string[] testUrls =
    {
        "https://example.com",
        "https://www.google.com",
        "https://webview-demo.example",
        "https://news.ycombinator.com",
    };
    #pragma warning restore SA1000

    /// <summary>
    /// Used as the size of every chat tab and direct window, and as the cell size for GridPosition.
    /// </summary>
    [Tooltip("Logical size for Vuplex panels (in DynamicPanelsCanvas coordinate space).")]
    [SerializeField]
    private Vector2 vuplexPanelSize = new Vector2(1600f, 1000f);

    [Header("Vuplex-backed scenarios")]
    [Tooltip("Spawn one Vuplex tab as a smoke test (uses the first entry in Test Urls).")]
    [SerializeField]
    private bool spawnSmokeTab;

    /// <summary>
    /// Zero or negative counts skip their scenario, because each loop runs zero times.
    /// </summary>
    [Tooltip("Number of Vuplex tabs grouped into a single panel.")]
    [SerializeField]
    private int tabsInOnePanel;

    [Tooltip("Number of independent Vuplex panels (each its own draggable panel).")]
    [SerializeField]
    private int independentPanels;

    /// <summary>
    /// Direct windows are laid out two per row by GridPosition, then lifted 800 units in Start.
    /// </summary>
    [Tooltip("Number of direct-child Vuplex windows (bypass Dynamic Panels). 2-column grid.")]
    [SerializeField]
    private int directVuplexWindows;

    /// <summary>
    /// Dummy panels are set in one horizontal row centered on their spawn position.
    /// </summary>
    [Header("Dummy panels (no Vuplex — pure Dynamic Panels isolation)")]
    [Tooltip("Number of dummy DP panels to spawn. Each holds a colored Image + a Button that logs on click.")]
    [SerializeField]
    private int dummyPanels;

    [Tooltip("Logical size for each spawned dummy panel (in DynamicPanelsCanvas coordinate space).")]
    [SerializeField]
    private Vector2 dummyPanelSize = new Vector2(1200f, 800f);

    /// <summary>
    /// The x component spaces the row of dummy panels in Start; the y component is read only by
    /// DummyGridPosition.
    /// </summary>
    [Tooltip("Spacing between spawned dummy panels (in canvas coordinate space).")]
    [SerializeField]
    private Vector2 dummyPanelSpacing = new Vector2(80f, 60f);

    /// <summary>
    /// Cycled by PickColor; if the array is null or empty, every dummy gets gray.
    /// </summary>
    [Tooltip("Background colors cycled for dummy panels.")]
    [SerializeField]

    private Color[] dummyColors = new Color[]
    {
        new Color(0.85f, 0.30f, 0.30f),
        new Color(0.30f, 0.65f, 0.85f),
        new Color(0.30f, 0.75f, 0.40f),
        new Color(0.85f, 0.75f, 0.30f),
        new Color(0.70f, 0.40f, 0.80f),
        new Color(0.95f, 0.55f, 0.20f),
    };

    [Tooltip("Number of dummy tabs grouped into a single panel.")]
    [SerializeField]
    private int dummyTabsInOnePanel;

    /// <summary>
    /// Assigned in Start, and SpawnDummyPanel reads its PanelsCanvas, so dummy content can only be
    /// built after Start has set it.
    /// </summary>
    private ChatWindowManager _manager;

    private void Start()
    {
        _manager = GetComponent<ChatWindowManager>();
        // Without a manager the harness logs once and runs no scenario.
        if (_manager == null)
        {
            UnityEngine.Debug.LogError("[ChatWindowTestSurface] No ChatWindowManager on this GameObject.");
            return;
        }
        // A single try wraps all scenarios, so anything created before an exception stays in the
        // scene.
        try
        {
            if (spawnSmokeTab)
            {
                var handle = _manager.CreateChatTab("Smoke Test", PickUrl(0), vuplexPanelSize);
                UnityEngine.Debug.Log($"[ChatWindowTestSurface] Smoke tab {handle.Id}");
            }

            for (var i = 0; i < directVuplexWindows; i++)
            {
                var url = PickUrl(i);
                var name = $"DirectWeb-{i + 1}";
                // With the default 1600x1000 size, i=0 gives (-825, 525) and i=1 gives (825, 525).
                // i=2 starts the next row at (-825, -525). After the lift below, these become
                // y=1325 and y=275.
                var pos = GridPosition(i, vuplexPanelSize);
                pos.y += 800f;
                _manager.CreateDirectVuplexWindow(name, url, pos, vuplexPanelSize);
                UnityEngine.Debug.Log($"[ChatWindowTestSurface] {name} url={url} at {pos}");
            }

            if (tabsInOnePanel > 0)
            {
                // The first handle hosts the group, and each later tab is moved into its panel, so
                // one panel ends up holding all the tabs.
                ChatTabHandle firstTab = null;
                for (var i = 0; i < tabsInOnePanel; i++)
                {
                    var handle = _manager.CreateChatTab($"Tab-{i + 1}", PickUrl(i), vuplexPanelSize);
                    if (firstTab == null)
                    {
                        firstTab = handle;
                        // Only the host panel is shifted, 1000 units left, and tabs added later
                        // travel with it.
                        OffsetPanel(handle, new Vector2(-1000f, 0f));
                    }
                    else
                    {
                        firstTab.Tab.Panel.AddTab(handle.Tab);
                    }
                    UnityEngine.Debug.Log($"[ChatWindowTestSurface] Grouped Tab-{i + 1}");
                }
            }

            for (var i = 0; i < independentPanels; i++)
            {
                var handle = _manager.CreateChatTab($"Panel-{i + 1}", PickUrl(i), vuplexPanelSize);
                // Panels cascade right and down; i=0 lands at (1000, 0) and i=2 at (1160, -160).
                OffsetPanel(handle, new Vector2(1000f + (i * 80f), -i * 80f));
                UnityEngine.Debug.Log($"[ChatWindowTestSurface] Independent Panel-{i + 1}");
            }

            for (var i = 0; i < dummyPanels; i++)
            {
                var color = PickColor(i);
                var panel = SpawnDummyPanel($"Dummy-{i + 1}", color);
                if (panel != null)
                {
                    // The row is centered on index (count-1)/2. With 3 panels, 1200 width and 80
                    // spacing, the step is 1280, giving offsets -1280, 0 and 1280.
                    var offset = new Vector2((i - ((dummyPanels - 1) * 0.5f)) * (dummyPanelSize.x + dummyPanelSpacing.x), 0f);
                    panel.RectTransform.anchoredPosition += offset;
                    var lossy = panel.RectTransform.lossyScale;
                    // Collects each transform's name and local x scale from the panel up to the
                    // root, to show where the logged lossyScale comes from.
                    var chain = new System.Text.StringBuilder();
                    for (Transform t = panel.RectTransform.transform; t != null; t = t.parent)
                    {
                        chain.Append(t.name).Append('(').Append(t.localScale.x.ToString("F2")).Append(") <- ");
                    }
                    UnityEngine.Debug.Log($"[ChatWindowTestSurface] Dummy panel {i + 1} anchoredPos={panel.RectTransform.anchoredPosition} size={panel.RectTransform.sizeDelta} floating={panel.FloatingSize} lossyScale={lossy}\n  chain: {chain}");
                }
            }

            if (dummyTabsInOnePanel > 0)
            {
                // If CreatePanelFor yields null, firstPanel stays null and the next iteration
                // tries again with its own content as host.
                Panel firstPanel = null;
                for (var i = 0; i < dummyTabsInOnePanel; i++)
                {
                    var color = PickColor(i);
                    var content = CreateDummyContent($"DummyTab-{i + 1}", color);
                    // Content is parented to the canvas before it is either wrapped or added,
                    // matching SpawnDummyPanel.
                    content.SetParent(_manager.PanelsCanvas.RectTransform, false);
                    if (firstPanel == null)
                    {
                        firstPanel = PanelUtils.CreatePanelFor(content, _manager.PanelsCanvas);
                        if (firstPanel != null)
                        {
                            // Only the host panel gets the floating size; tabs added later share
                            // that panel.
                            firstPanel.FloatingSize = dummyPanelSize;
                            var t = PanelUtils.GetAssociatedTab(content);
                            if (t != null)
                            {
                                t.Label = $"DummyTab-{i + 1}";
                            }
                            UnityEngine.Debug.Log($"[ChatWindowTestSurface] Grouped first panel anchoredPos={firstPanel.RectTransform.anchoredPosition} size={firstPanel.RectTransform.sizeDelta} floating={firstPanel.FloatingSize}");
                        }
                    }
                    else
                    {
                        // Unlike the chat-tab group, which passes a tab, this passes the content
                        // RectTransform directly.
                        firstPanel.AddTab(content);
                        var t = PanelUtils.GetAssociatedTab(content);
                        if (t != null)
                        {
                            t.Label = $"DummyTab-{i + 1}";
                        }
                    }
                    UnityEngine.Debug.Log($"[ChatWindowTestSurface] Grouped DummyTab-{i + 1}");
                }
            }
        }
        catch (Exception ex)
        {
            // The full exception, including its stack trace, goes to the console.
            UnityEngine.Debug.LogError($"[ChatWindowTestSurface] threw: {ex}");
        }
    }

    /// <summary>
    /// For example, with four URLs, i=5 selects index 1.
    /// </summary>
    private string PickUrl(int i)
    {
        return testUrls != null && testUrls.Length > 0
            ? testUrls[i % testUrls.Length]
            : null;
    }

    /// <summary>
    /// Two columns centered on x=0 with a 50-unit gap, and rows stepping downward from half a cell
    /// above the origin.
    /// </summary>
    private static Vector2 GridPosition(int i, Vector2 size)
    {
        var col = i % 2;
        var row = i / 2;
        var x = (col - 0.5f) * (size.x + 50f);
        var y = (0.5f - row) * (size.y + 50f);
        return new Vector2(x, y);
    }

    /// <summary>
    /// Three columns centered on the middle one, with rows going down from y=0. With the defaults,
    /// i=4 gives (0, -860).
    /// </summary>
    private Vector2 DummyGridPosition(int i)
    {
        var col = i % 3;
        var row = i / 3;
        var x = (col - 1f) * (dummyPanelSize.x + dummyPanelSpacing.x);
        var y = -row * (dummyPanelSize.y + dummyPanelSpacing.y);
        return new Vector2(x, y);
    }

    /// <summary>
    /// Returns silently when the handle, its tab or its panel is missing; otherwise it moves the
    /// whole panel, so all its tabs move too.
    /// </summary>
    private static void OffsetPanel(ChatTabHandle handle, Vector2 offset)
    {
        if (handle == null || handle.Tab == null || handle.Tab.Panel == null)
        {
            return;
        }
        handle.Tab.Panel.RectTransform.anchoredPosition += offset;
    }

    /// <summary>
    /// Uses the same modulo cycling as PickUrl, falling back to gray.
    /// </summary>
    private Color PickColor(int i)
    {
        return dummyColors != null && dummyColors.Length > 0
            ? dummyColors[i % dummyColors.Length]
            : Color.gray;
    }

    /// <summary>
    /// Returns an unparented hierarchy: a colored background the size of dummyPanelSize, a black
    /// centered button half as wide and 40% as tall (600x320 at the defaults), and a white label
    /// filling the button. The caller must parent it.
    /// </summary>
    private RectTransform CreateDummyContent(string name, Color color)
    {
        var go = new GameObject(
            name,
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image));
        // The cast holds because creating the GameObject with RectTransform replaces its plain
        // Transform.
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = dummyPanelSize;

        var image = go.GetComponent<Image>();
        image.color = color;
        // With no sprite, the Image draws a solid rectangle in its color.
        image.sprite = null;
        image.type = Image.Type.Simple;
        // Lets the background itself be hit by pointer raycasts.
        image.raycastTarget = true;

        var btnGo = new GameObject(
            "CenterButton",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(UnityEngine.UI.Button));
        var btnRt = (RectTransform)btnGo.transform;
        // Passing false keeps the local anchors and size instead of preserving the world position.
        btnRt.SetParent(rt, false);
        btnRt.anchorMin = new Vector2(0.5f, 0.5f);
        btnRt.anchorMax = new Vector2(0.5f, 0.5f);
        btnRt.pivot = new Vector2(0.5f, 0.5f);
        btnRt.sizeDelta = new Vector2(dummyPanelSize.x * 0.5f, dummyPanelSize.y * 0.4f);
        btnRt.anchoredPosition = Vector2.zero;

        var btnImage = btnGo.GetComponent<Image>();
        btnImage.color = Color.black;
        btnImage.sprite = null;
        btnImage.type = Image.Type.Simple;

        var btn = btnGo.GetComponent<UnityEngine.UI.Button>();
        // The lambda captures the name parameter, so each button logs the name of its own content.
        btn.onClick.AddListener(() => UnityEngine.Debug.Log($"[ChatWindowTestSurface] DUMMY BUTTON CLICKED: {name}"));

        // Label as a child Text so it is visually tied to the panel contents.
        var labelGo = new GameObject(
            "Label",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(UnityEngine.UI.Text));
        var labelRt = (RectTransform)labelGo.transform;
        labelRt.SetParent(btnRt, false);
        // Full-stretch anchors with zero offsets make the label exactly cover the button.
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        labelRt.offsetMin = Vector2.zero;
        labelRt.offsetMax = Vector2.zero;

        var text = labelGo.GetComponent<UnityEngine.UI.Text>();
        text.text = name;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = Color.white;
        // The Text draws nothing without a font, so the built-in runtime font is loaded.
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = 72;
        // Pointer raycasts then hit the button's image rather than the label.
        text.raycastTarget = false;

        return rt;
    }

    /// <summary>
    /// Creates a plain RectTransform+Image dummy panel: colored rect, a smaller
    /// center button with black bg, and a text label. Wraps it in a DP panel via
    /// PanelUtils.CreatePanelFor so it becomes a draggable/resizable tab.
    /// </summary>
    private Panel SpawnDummyPanel(string name, Color color)
    {
        // The content goes under the canvas first, and is then handed to CreatePanelFor with that
        // same canvas.
        var content = CreateDummyContent(name, color);
        content.SetParent(_manager.PanelsCanvas.RectTransform, false);

        var panel = PanelUtils.CreatePanelFor(content, _manager.PanelsCanvas);
        if (panel != null)
        {
            // Overrides whatever floating size the new panel started with, so every dummy panel
            // gets the configured size.
            panel.FloatingSize = dummyPanelSize;
            var tab = PanelUtils.GetAssociatedTab(content);
            if (tab != null)
            {
                tab.Label = name;
            }
        }
        // May be null, and the caller in Start skips positioning in that case.
        return panel;
    }
}
