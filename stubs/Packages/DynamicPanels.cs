// Stand-in for the DynamicPanels asset (yasirkula, namespace DynamicPanels): floating panels on a panels canvas, each
// with a header (its tab with a text label, and a close button) and the content. Geometry as the asset keeps it: a
// panel's anchors and pivot are its bottom-left corner, Position is its anchoredPosition, Size its sizeDelta. The close
// button and the end of a tab drag are announced through PanelNotificationCenter. Panels are not docked (no docking).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DynamicPanels
{
    public enum Direction { None = -1, Left = 0, Top = 1, Right = 2, Bottom = 3 }

    public static class PanelNotificationCenter
    {
        public delegate void PanelDelegate(Panel panel);
        public delegate void TabDelegate(PanelTab tab);

        public static event PanelDelegate OnPanelClosed;
        public static event TabDelegate OnStoppedDraggingTab;

        internal static void PanelClosed(Panel panel) => OnPanelClosed?.Invoke(panel);
        internal static void StoppedDraggingTab(PanelTab tab) => OnStoppedDraggingTab?.Invoke(tab);
    }

    public class DynamicPanelsCanvas : MonoBehaviour
    {
        public RectTransform RectTransform => (RectTransform)transform;
        public Vector2 Size => RectTransform.rect.size;
    }

    public class PanelHeader : MonoBehaviour { }

    public class Panel : MonoBehaviour
    {
        private float headerHeight = 50f;

        public DynamicPanelsCanvas Canvas { get; internal set; }
        public RectTransform RectTransform => (RectTransform)transform;
        public Vector2 FloatingSize { get; set; }
        public bool IsDocked => false;
        public Vector2 Position => RectTransform.anchoredPosition;
        public Vector2 Size => RectTransform.sizeDelta;
        internal PanelTab Tab { get; set; }

        public int GetTabIndex(PanelTab tab) => tab != null && tab == Tab ? 0 : -1;

        public void RemoveTab(int index)
        {
            if (index != 0 || Tab == null) return;
            Tab = null;
            Destroy(gameObject);
        }

        /// <summary>Resizes (not below the tab's MinSize plus the header), keeping the edges opposite the directions.</summary>
        public void ResizeTo(Vector2 newSize, Direction horizontalDir = Direction.Right, Direction verticalDir = Direction.Bottom)
        {
            var min = Tab != null ? Tab.MinSize + new Vector2(0f, headerHeight) : Vector2.zero;
            newSize = new Vector2(Mathf.Max(newSize.x, min.x), Mathf.Max(newSize.y, min.y));
            var delta = newSize - Size;
            var pos = Position;
            if (horizontalDir == Direction.Left) pos.x -= delta.x;
            if (verticalDir == Direction.Bottom) pos.y -= delta.y;
            RectTransform.sizeDelta = newSize;
            RectTransform.anchoredPosition = pos;
        }

        /// <summary>Centres the panel on the screen point.</summary>
        public void MoveTo(Vector2 screenPoint) => RectTransform.anchoredPosition = screenPoint - Size * 0.5f;

        public void BringForward() => transform.SetAsLastSibling();
    }

    public class PanelTab : MonoBehaviour, IEndDragHandler
    {
        private Text _label;
        public Panel Panel { get; internal set; }
        public string ID { get; set; }
        public Sprite Icon { get; set; }
        public Vector2 MinSize { get; set; } = new Vector2(100f, 100f);

        public string Label
        {
            get => _label != null ? _label.text : "";
            set { if (_label == null) _label = GetComponentInChildren<Text>(true); _label.text = value; }
        }

        public void OnEndDrag(PointerEventData eventData) => PanelNotificationCenter.StoppedDraggingTab(this);
    }

    public static class PanelUtils
    {
        /// <summary>Makes a floating panel on the canvas holding the content: header (tab, close button) and content.</summary>
        public static Panel CreatePanelFor(RectTransform content, DynamicPanelsCanvas canvas)
        {
            if (content == null || canvas == null) return null;
            var go = new GameObject("DynamicPanel", typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(canvas.RectTransform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            var panel = go.AddComponent<Panel>();
            panel.Canvas = canvas;
            var header = new GameObject("PanelHeader", typeof(RectTransform), typeof(PanelHeader));
            header.transform.SetParent(rect, false);
            ((RectTransform)header.transform).sizeDelta = new Vector2(0f, 50f);
            var tabObject = new GameObject("PanelTab", typeof(RectTransform), typeof(Image));
            tabObject.transform.SetParent(header.transform, false);
            new GameObject("Text", typeof(RectTransform), typeof(Text)).transform.SetParent(tabObject.transform, false);
            var tab = tabObject.AddComponent<PanelTab>();
            tab.Panel = panel;
            panel.Tab = tab;
            var close = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button));
            close.transform.SetParent(header.transform, false);
            close.GetComponent<Button>().onClick.AddListener(() => PanelNotificationCenter.PanelClosed(panel));
            content.SetParent(rect, false);
            rect.sizeDelta = content.sizeDelta + new Vector2(0f, 50f);
            return panel;
        }

        public static PanelTab GetAssociatedTab(RectTransform content)
            => content == null ? null : content.GetComponentsInParent<Panel>(true).Select(p => p.Tab).FirstOrDefault(t => t != null);
    }
}
