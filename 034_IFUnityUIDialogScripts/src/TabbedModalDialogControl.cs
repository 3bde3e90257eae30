using System;
using System.Collections.Generic;
using IF.Unity.Threading.Reactive.Scripts;
using IF.Unity.UI.Input.Scripts;
using UnityEngine;
using UnityEngine.UI;

namespace IF.Unity.UI.Dialog.Scripts
{
    /// <summary>
    /// A modal dialog with one or more tabs. One game object holds the whole dialog, every panel
    /// included, so the dialog opens and closes through <see cref="ModalDialogControl"/>
    /// like every other dialog. A tab is a button in a strip and a panel beside the others, and exactly
    /// one panel is active at a time.
    /// </summary>
    /// <remarks>
    /// ### Defining tabs
    ///
    /// Buttons and panels are paired by index, in the order <see cref="TabButtons"/> and
    /// <see cref="TabPanels"/> are assigned.
    ///
    /// ### Events
    ///
    /// Each button's <c>onClick</c> is connected here rather than through the inspector, and the
    /// connections are released when the dialog is destroyed.
    /// </remarks> 
    public class TabbedModalDialogControl : ModalDialogControl
    {
        #region Unity Editor

        public Button[] TabButtons;

        public GameObject[] TabPanels;

        [Header("Generated tabs (leave empty for a dialog whose tabs are authored)")]
        [Tooltip("Tab buttons are created under here.")]
        public RectTransform TabStrip;

        [Tooltip("Tab panels are created under here.")]
        public RectTransform PanelParent;

        [Tooltip("One per tab. Needs a Button, and a TMP_Text or Text somewhere beneath it.")]
        public Button TabButtonPrefab;

        [Tooltip("One per tab. If it contains a ScrollRect, content is added to the ScrollRect's " +
                 "content.")]
        public RectTransform TabPanelPrefab;

        #endregion Unity Editor

        readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        readonly List<Button> _generatedButtons = new List<Button>();
        readonly List<GameObject> _generatedPanels = new List<GameObject>();

        protected override void Awake()
        {
            base.Awake();

            Subscribe();
        }

        /// <summary>
        /// One panel is visible at a time, so whichever tab is selected on open is shown. Without this
        /// every panel begins in whatever state the prefab was saved in.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            // Tab 0 is shown first; with no tabs the loop in Show does nothing.
            Show(0);
        }

        /// <summary>
        /// Reconnects the buttons after the tabs have changed, for a dialog built through
        /// <see cref="DialogBuilder"/>, which is assigned its tabs without passing through Unity's
        /// deserialisation.
        /// </summary>
        public void BindTabs()
        {
            Subscribe();
            Show(0);
        }

        #region Building Tabs

        /// <summary>
        /// Creates a tab and a panel from the prefabs assigned above, and returns where content for it
        /// belongs. For use by <see cref="DialogBuilder"/>; prefabs assigned in the editor are used as
        /// they stand when the dialog is authored by hand.
        /// </summary>
        public Transform AddTab(string title)
        {
            if (TabButtonPrefab == null || TabPanelPrefab == null || TabStrip == null || PanelParent == null)
            {
                Debug.LogWarning("[" + nameof(TabbedModalDialogControl) + "] " + name + " was asked for a tab " +
                                 "but has no tab button prefab, panel prefab, tab strip or panel parent assigned.");
                return null;
            }

            var button = Instantiate(TabButtonPrefab, TabStrip);
            button.name = title + "Tab";

            SetLabel(button, title);

            var panel = Instantiate(TabPanelPrefab, PanelParent);
            panel.name = title + "Panel";

            _generatedButtons.Add(button);
            _generatedPanels.Add(panel.gameObject);

            // Rebuilt from the generated lists after every add, so editor-assigned tabs are
            // replaced by generated ones once any tab is added; BindTabs must follow to connect
            // the new buttons.
            TabButtons = _generatedButtons.ToArray();
            TabPanels = _generatedPanels.ToArray();

            // Content belongs in the scroll view's own content, and the scrollbar under the panel
            // needs styling too.
            var scrollRect = panel.GetComponentInChildren<ScrollRect>(true);

            DcScrollbarStyle.Apply(scrollRect);

            // A ScrollRect without a content transform falls back to the panel itself.
            return scrollRect != null && scrollRect.content != null
                ? scrollRect.content
                : panel.transform;
        }

        /// <summary>
        /// Destroys any tabs created by <see cref="AddTab"/> and releases their connections. Tabs
        /// assigned in the editor are left alone.
        /// </summary>
        public void ClearGeneratedTabs()
        {
            // Connections are released before destroying, so no handler outlives its button.
            Unsubscribe();

            for (var i = 0; i < _generatedButtons.Count; i++)
            {
                if (_generatedButtons[i] != null)
                {
                    // Destroy is deferred to the end of the frame, so the objects still exist
                    // until then even though the lists are cleared at once.
                    Destroy(_generatedButtons[i].gameObject);
                }
            }

            for (var i = 0; i < _generatedPanels.Count; i++)
            {
                if (_generatedPanels[i] != null)
                {
                    Destroy(_generatedPanels[i]);
                }
            }

            _generatedButtons.Clear();
            _generatedPanels.Clear();

            // Emptied rather than left pointing at destroyed objects; editor-assigned tabs were
            // already replaced by AddTab, so none are lost here.
            TabButtons = new Button[0];
            TabPanels = new GameObject[0];
        }

        static void SetLabel(Component button, string title)
        {
            // TextMeshPro is preferred; the legacy Text is used only when no TMP_Text exists
            // beneath the button.
            var tmp = button.GetComponentInChildren<TMPro.TMP_Text>(true);

            if (tmp != null)
            {
                tmp.text = title;
                return;
            }

            var legacy = button.GetComponentInChildren<Text>(true);

            if (legacy != null)
            {
                legacy.text = title;
                return;
            }

            Debug.LogWarning("[" + nameof(TabbedModalDialogControl) + "] The tab button prefab has no TMP_Text " +
                             "or Text beneath it, so the tab \"" + title + "\" will be unlabelled.");
        }

        #endregion Building Tabs

        protected override void OnDestroy()
        {
            // Released before the base teardown so no click reaches a half-destroyed dialog.
            Unsubscribe();

            base.OnDestroy();
        }

        void Subscribe()
        {
            // Clears earlier connections first, so calling this again from BindTabs never leaves a
            // button showing a tab twice or a stale index.
            Unsubscribe();

            // A mismatch only warns; TabCount then pairs up to the shorter list.
            WarnIfMismatched();

            var count = TabCount();

            for (var i = 0; i < count; i++)
            {
                var button = TabButtons[i];

                // A null or disabled button has nothing to show for it, which is how a button is
                // removed in the editor without leaving a hole in the strip.
                if (button == default(Button) || !button.enabled)
                {
                    continue;
                }

                // One variable per iteration, or every button would show the last panel.
                var index = i;

                _subscriptions.Add(button.onClick.Subscribe(() => Show(index)));
            }
        }

        void Unsubscribe()
        {
            for (var i = 0; i < _subscriptions.Count; i++)
            {
                _subscriptions[i].Dispose();
            }

            _subscriptions.Clear();
        }

        void Show(int selected)
        {
            var count = TabCount();

            for (var i = 0; i < count; i++)
            {
                // Null entries are skipped, so a hole in either array leaves the rest of the
                // pairing intact.
                if (TabButtons[i] != null)
                {
                    TabButtons[i].SetSelected(i == selected);
                }

                if (TabPanels[i] != null)
                {
                    TabPanels[i].SetActive(i == selected);
                }
            }
        }

        /// <summary>
        /// Pairing is by index, so when the two lists differ the extra end of the longer one does
        /// nothing.
        /// </summary>
        int TabCount()
        {
            // Null arrays count as empty, so a dialog with nothing assigned has zero tabs rather
            // than throwing.
            return Mathf.Min(TabButtons?.Length ?? 0, TabPanels?.Length ?? 0);
        }

        void WarnIfMismatched()
        {
            var buttons = TabButtons?.Length ?? 0;
            var panels = TabPanels?.Length ?? 0;

            if (buttons != panels)
            {
                Debug.LogWarning($"[{nameof(TabbedModalDialogControl)}] {name} has {buttons} tab button(s) and " +
                                 $"{panels} panel(s); they pair by index, so the extra ones do nothing.");
            }
        }
    }
}
