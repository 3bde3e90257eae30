using System;
using System.Threading.Tasks;
using DynamicPanels;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Chat.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.UI.Windows.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace IF.Unity.Chat.VuplexBridge.Scripts
{
    /// <summary>
    /// Hosts the chat page in a Vuplex WebView tab.
    ///
    /// Owns both the <see cref="VuplexBrowserBridge"/> and the tab that shows
    /// it. The floating tab is restored to its last saved placement, can be
    /// collapsed to its title bar by a double-click or the collapse button,
    /// and its placement is saved when it is moved or resized.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ChatWindowManager))]
    public sealed class ChatWindowHost : ChatSurfaceLauncher
    {
        [Tooltip("Window manager that owns tab creation.")]
        public ChatWindowManager WindowManager;

        [Tooltip("Register the tab so a result routed to a specific train can find it.")]
        public bool RegisterInSessionRegistry = true;

        [Tooltip("Assistant to bind the chat tab to.")]
        public AssistantController Controller;

        [Tooltip("Initial floating size of the chat tab.")]
        public Vector2 FloatingSize = new Vector2(720f, 900f);

        private IBrowserBridge _bridge;
        private ChatTabHandle _tab;
        private IDisposable _receivedSubscription;
        private ILogger _logger;
        private ChatWindowPlacement _lastSavedPlacement;
        private Coroutine _pendingSave;
        private ChatWindowHeaderClicks _headerClicks;
        private Button _collapseButton;
        private Vector2 _sizeBeforeCollapse;
        private Vector2 _tabMinSizeBeforeCollapse;
        private const float DefaultHeaderHeight = 50f;

        /// <summary>Quiet time after the last resize before the placement is saved.</summary>
        private const float SaveQuietSeconds = 0.4f;
        private PreferencesManagerControl _preferences;
        private OpenUrlModalControl _urlPrompt;
        private ChatWindowResizeWatcher _resizeWatcher;
        private readonly SingleOpen _opening = new SingleOpen();

        /// <summary>Whether the panel is rolled up to its title bar.</summary>
        public bool IsCollapsed { get; private set; }

        protected override void OnEnable()
        {
            base.OnEnable();

            _logger = this.GetLogger<ChatWindowHost>();
            PanelNotificationCenter.OnPanelClosed += OnPanelCloseRequested;
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            PanelNotificationCenter.OnPanelClosed -= OnPanelCloseRequested;
            SavePlacement();
            StopWatchingForMoves();

            if (Controller != null)
            {
                Controller.SessionIdentityChanged -= OnSessionIdentityChanged;
            }
        }

        public event Action ComposerFocused;
        public event Action ComposerBlurred;
        public event Action PointerEntered;
        public event Action PointerExited;
        public event Action TabOpened;
        public event Action TabClosed;

        public IChatSessionRegistry SessionRegistry { get; set; } = new ChatSessionRegistry();

        /// <summary>The browser bridge while the tab is open, otherwise null.</summary>
        public IBrowserBridge Bridge => _bridge;

        /// <summary>The open tab, or null when closed.</summary>
        public ChatTabHandle Tab => _tab;

        /// <summary>Opens the chat tab.</summary>
        public void OpenChatTab()
        {
            OpenChatTabAsync();
        }

        /// <summary>
        /// A second call while a tab is open returns at once; a call during loading joins the
        /// attempt already running.
        /// </summary>
        public override Task OpenChatTabAsync()
        {
            if (_bridge != null)
            {
                _logger.LogDebug("Chat tab already open; ignoring.");
                return Task.CompletedTask;
            }

            // Concurrent requests share a single open attempt.
            return _opening.Join(OpenNewTabAsync);
        }

        private async Task OpenNewTabAsync()
        {
            _logger.LogInformation("Opening chat tab.");

            if (WindowManager == null)
            {
                _logger.LogError("{Field} is not assigned; chat tab not opened.", nameof(WindowManager));
                return;
            }

            if (Controller == null)
            {
                _logger.LogError("{Field} is not assigned; chat tab not opened.", nameof(Controller));
                return;
            }

            ChatTabHandle tab = null;
            VuplexBrowserBridge bridge = null;

            try
            {
                tab = WindowManager.CreateChatTab(TabLabel, url: null, floatingSize: FloatingSize);
                // Stored before the page loads so a close during loading can be detected by
                // comparing _tab afterwards.
                _tab = tab;
                // Unsubscribed in CloseChatTab and OnDisable, so every open must pass through one
                // of them to avoid a doubled handler.
                Controller.SessionIdentityChanged += OnSessionIdentityChanged;
                // Placement runs before the bridge exists, so a saved placement is restored even
                // when the page fails to load.
                PlacePanel(tab);

                bridge = new VuplexBrowserBridge(tab.WebView, _logger);
                await bridge.InitializeAsync(ChatUiLocation.GetUrl());

                // Closed while loading: the tab is gone, so its bridge is disposed.
                if (!ReferenceEquals(_tab, tab))
                {
                    bridge.Dispose();
                    return;
                }

                _bridge = bridge;
                // The subscription is owned here and disposed before the bridge, so no chat event
                // arrives after the bridge is released.
                _receivedSubscription = bridge.Received.Subscribe(new UiActionObserver(OnUiAction));
                Controller.SetBridge(bridge);

                if (RegisterInSessionRegistry)
                {
                    SessionRegistry?.Register(_tab.Id, bridge);
                }

                TabOpened?.Invoke();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to open the chat tab.");

                // A bridge already stored in _bridge is released by CloseChatTab below; disposing
                // it here too would dispose it twice.
                if (!ReferenceEquals(_bridge, bridge))
                {
                    bridge?.Dispose();
                }

                // Closes only the tab this attempt created, so a failure cannot close a tab opened
                // later.
                if (tab != null && ReferenceEquals(_tab, tab))
                {
                    CloseChatTab();
                }
            }
        }

        /// <summary>The assistant's display name, for the tab title.</summary>
        private string TabLabel
        {
            get
            {
                var identity = Controller?.SessionIdentity?.DisplayName;
                if (!string.IsNullOrWhiteSpace(identity))
                {
                    return identity;
                }

                // Falls back to the controller's name, then to a fixed label when both are blank.
                return string.IsNullOrWhiteSpace(Controller?.Name) ? "Assistant" : Controller.Name;
            }
        }

        private void OnSessionIdentityChanged(ChatSessionIdentity identity)
        {
            var tab = _tab?.Tab;
            if (tab == null)
            {
                return;
            }

            var label = identity?.DisplayName;
            // A blank display name keeps the current label rather than clearing the title.
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            tab.Label = label;
        }

        private void OnPanelCloseRequested(Panel panel)
        {
            // The close notification is global, so panels other than this tab's are ignored.
            if (_tab == null || panel == null || panel != _tab.Tab?.Panel)
            {
                return;
            }
            CloseChatTab();
        }

        /// <summary>
        /// Closes the chat tab, saving its placement and releasing its bridge.
        /// </summary>
        public void CloseChatTab()
        {
            if (_tab == null)
            {
                return;
            }

            _logger.LogInformation("Closing chat tab.");

            // Saved first, while _tab still points at the panel; SavePlacement does nothing once
            // _tab is null.
            SavePlacement();
            StopWatchingForMoves();

            if (Controller != null)
            {
                Controller.SessionIdentityChanged -= OnSessionIdentityChanged;
            }

            var id = _tab.Id;

            _receivedSubscription?.Dispose();
            _receivedSubscription = null;

            // Unregistered before the bridge is disposed, so the registry never hands out a
            // disposed bridge.
            SessionRegistry?.Unregister(id);

            _bridge?.Dispose();
            _bridge = null;
            _tab = null;
            IsCollapsed = false;
            // Lets the next OpenChatTabAsync start a fresh attempt instead of joining the finished
            // one.
            _opening.Release();

            if (WindowManager != null && !WindowManager.CloseChatTab(id))
            {
                _logger.LogWarning("Window manager had no tab {TabId} to close.", id);
            }

            TabClosed?.Invoke();
        }

        /// <summary>
        /// Handles events raised by the chat page: link requests and UI actions.
        /// </summary>
        private void OnUiAction(ChatEvent evt)
        {
            if (evt == null)
            {
                return;
            }

            // The chat page asks over the bridge to open a link.
            if (evt.Type == "OpenUrl")
            {
                OpenLink(evt.PayloadAs<OpenUrlPayload>()?.Url);
                return;
            }

            if (evt.Type != "UIAction")
            {
                return;
            }

            var action = evt.PayloadAs<UIActionPayload>()?.Action;

            // Unknown actions are ignored.
            if (action == "inputFocus")
            {
                ComposerFocused?.Invoke();
            }
            else if (action == "inputBlur")
            {
                ComposerBlurred?.Invoke();
            }
            else if (action == "panelEnter")
            {
                PointerEntered?.Invoke();
            }
            else if (action == "panelLeave")
            {
                PointerExited?.Invoke();
            }
        }

        /// <summary>
        /// Restores the panel's saved placement, or centres it, then brings it
        /// forward and starts watching it for clicks, moves and resizes.
        /// </summary>
        private void PlacePanel(ChatTabHandle handle)
        {
            var panel = handle?.Tab?.Panel;
            if (panel == null)
            {
                return;
            }

            // A docked panel keeps its layout position. A saved floating
            // placement is clamped to the canvas it comes back to.
            var saved = LoadPlacement();
            if (saved != null && !panel.IsDocked)
            {
                // A zero or missing canvas size skips clamping and uses the saved values as they
                // are.
                var view = panel.Canvas != null ? panel.Canvas.Size : Vector2.zero;
                var placement = view.x > 0f && view.y > 0f
                    ? saved.ClampTo(view.x, view.y)
                    : saved;

                // Growing right and down keeps the top-left corner fixed, so anchoredPosition set
                // next is not shifted by the resize.
                panel.ResizeTo(new Vector2(placement.Width, placement.Height),
                    Direction.Right,
                    Direction.Bottom);
                panel.RectTransform.anchoredPosition = new Vector2(placement.X, placement.Y);
                // Recording the restored placement stops the first save from writing back the same
                // values.
                _lastSavedPlacement = placement;
            }
            else
            {
                // With no saved placement, the centre of the screen is used; for 1920x1080 that is
                // (960, 540).
                panel.MoveTo(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
                _lastSavedPlacement = null;
            }

            panel.BringForward();

            // Make sure the panel is on the UI layer so it can receive pointer events.
            PutPanelOnTheInterfaceLayer(panel);
            WatchForHeaderClicks(panel);
            WatchForMoves(panel);
        }

        /// <summary>
        /// Moves the panel and everything under it onto the <c>UI</c> layer.
        /// Does nothing when that layer is missing.
        /// </summary>
        private static void PutPanelOnTheInterfaceLayer(Panel panel)
        {
            if (panel == null)
            {
                return;
            }

            // NameToLayer returns -1 for a missing layer, and assigning -1 would throw.
            int layer = LayerMask.NameToLayer("UI");
            if (layer < 0)
            {
                return;
            }

            // Inactive children are included so that parts shown later are on the same layer.
            var transforms = panel.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
            {
                transforms[i].gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Listens for double-clicks on the panel's title bar, alongside
        /// DynamicPanels' own header handling.
        /// </summary>
        private void WatchForHeaderClicks(Panel panel)
        {
            var header = panel == null ? null : panel.GetComponentInChildren<PanelHeader>(true);
            if (header == null)
            {
                return;
            }

            // An existing component is reused, so reopening does not stack listeners on new
            // components.
            _headerClicks = header.gameObject.GetComponent<ChatWindowHeaderClicks>()
                         ?? header.gameObject.AddComponent<ChatWindowHeaderClicks>();
            _headerClicks.DoubleClicked += ToggleCollapsed;

            WatchForCollapseButton(panel);
        }

        /// <summary>
        /// Finds the panel's collapse button and toggles the panel when it is clicked.
        /// </summary>
        private void WatchForCollapseButton(Panel panel)
        {
            var marker = panel.GetComponentInChildren<ChatWindowCollapseButton>(true);
            _collapseButton = marker == null ? null : marker.GetComponent<Button>();
            if (_collapseButton != null)
            {
                _collapseButton.onClick.AddListener(ToggleCollapsed);
            }
        }

        private void StopWatchingForHeaderClicks()
        {
            if (_headerClicks != null)
            {
                _headerClicks.DoubleClicked -= ToggleCollapsed;
            }
            _headerClicks = null;

            if (_collapseButton != null)
            {
                _collapseButton.onClick.RemoveListener(ToggleCollapsed);
            }
            _collapseButton = null;
        }

        /// <summary>
        /// Rolls the floating panel up to its title bar, or back to its previous size.
        /// </summary>
        public void ToggleCollapsed()
        {
            var panel = _tab?.Tab?.Panel;
            if (panel == null || panel.IsDocked)
            {
                return;
            }

            if (IsCollapsed)
            {
                Expand(panel);
            }
            else
            {
                Collapse(panel);
            }
        }

        private void Collapse(Panel panel)
        {
            var tab = _tab?.Tab;
            if (tab == null)
            {
                return;
            }

            // Saved before MinSize is lowered, so Expand restores both the size and the floor.
            _sizeBeforeCollapse = panel.Size;
            _tabMinSizeBeforeCollapse = tab.MinSize;

            // DynamicPanels will not resize a tab below its MinSize, so the
            // height floor is lowered first.
            tab.MinSize = new Vector2(tab.MinSize.x, 0f);

            IsCollapsed = true;

            // Collapsed height is the header's own height, or 50 when it cannot be measured.
            panel.ResizeTo(new Vector2(panel.Size.x, HeaderHeightOf(panel)),
                Direction.Right,
                Direction.Bottom);
        }

        /// <summary>
        /// Height of the panel's header, or a default when it cannot be measured.
        /// </summary>
        private static float HeaderHeightOf(Panel panel)
        {
            var header = panel.GetComponentInChildren<PanelHeader>(true);
            var rect = header == null ? null : header.transform as RectTransform;
            return rect == null || rect.rect.height <= 0f ? DefaultHeaderHeight : rect.rect.height;
        }

        private void Expand(Panel panel)
        {
            var tab = _tab?.Tab;
            if (tab == null)
            {
                return;
            }

            // The floor is restored before resizing so the expanded size respects the original
            // minimum.
            tab.MinSize = _tabMinSizeBeforeCollapse;
            IsCollapsed = false;

            // A zero height means no size was recorded, and resizing to it would leave the panel
            // collapsed.
            if (_sizeBeforeCollapse.y > 0f)
            {
                panel.ResizeTo(_sizeBeforeCollapse,
                    Direction.Right,
                    Direction.Bottom);
            }
        }

        /// <summary>
        /// Saves the panel's placement when the tab stops being dragged or the panel is resized.
        /// </summary>
        private void WatchForMoves(Panel panel)
        {
            // Paired with the removal in StopWatchingForMoves; each open adds this handler once.
            PanelNotificationCenter.OnStoppedDraggingTab += OnStoppedDraggingTab;

            // RectTransform messages reach only components on the rect's own
            // GameObject, so the watcher sits on the panel itself.
            _resizeWatcher = panel.gameObject.GetComponent<ChatWindowResizeWatcher>()
                          ?? panel.gameObject.AddComponent<ChatWindowResizeWatcher>();
            _resizeWatcher.Resized += SavePlacementWhenStill;
        }

        private void StopWatchingForMoves()
        {
            PanelNotificationCenter.OnStoppedDraggingTab -= OnStoppedDraggingTab;
            StopWatchingForHeaderClicks();

            if (_resizeWatcher != null)
            {
                _resizeWatcher.Resized -= SavePlacementWhenStill;
            }
            _resizeWatcher = null;
        }

        private void OnStoppedDraggingTab(PanelTab tab)
        {
            if (_tab == null || tab == null || tab != _tab.Tab)
            {
                return;
            }

            SavePlacement();
        }

        /// <summary>
        /// Writes the placement once resizing has been quiet for a moment, rather
        /// than on every change; saves at once when this component is inactive.
        /// </summary>
        private void SavePlacementWhenStill()
        {
            // StartCoroutine fails on an inactive component, so the save happens immediately
            // instead.
            if (!isActiveAndEnabled)
            {
                SavePlacement();
                return;
            }

            // Each resize restarts the timer, so a drag-resize writes once, 0.4 s after the last
            // change.
            if (_pendingSave != null)
            {
                StopCoroutine(_pendingSave);
            }

            _pendingSave = StartCoroutine(SaveAfterQuietPeriod());
        }

        private System.Collections.IEnumerator SaveAfterQuietPeriod()
        {
            yield return new WaitForSecondsRealtime(SaveQuietSeconds);
            // Cleared before saving so a resize during the save starts a fresh timer.
            _pendingSave = null;
            SavePlacement();
        }

        /// <summary>
        /// Saves the floating panel's position and size.
        /// No-ops when there is no open tab, or when nothing has actually changed.
        /// </summary>
        private void SavePlacement()
        {
            var panel = _tab?.Tab?.Panel;
            if (panel == null)
            {
                return;
            }

            // A docked panel's position belongs to the layout.
            if (panel.IsDocked)
            {
                return;
            }

            var placement = new ChatWindowPlacement(panel.Position.x, panel.Position.y, panel.Size.x, panel.Size.y);
            // An unchanged placement is not written, so repeated close and disable calls cost no
            // disk write.
            if (placement.Matches(_lastSavedPlacement))
            {
                return;
            }

            // A collapsed panel's height is only its header's.
            if (IsCollapsed)
            {
                return;
            }

            // Recorded before the preferences check, so a missing preferences store warns once per
            // change, not on every call.
            _lastSavedPlacement = placement;

            var preferences = Preferences;
            if (preferences == null)
            {
                Debug.LogWarning("[ChatWindowHost] No preferences available, so the window position was not saved.");
                return;
            }

            preferences.ChatWindowPlacement = placement.ToString();
            _preferences.Save();
        }

        private ChatWindowPlacement LoadPlacement()
        {
            // An absent or unparsable stored value gives null, which PlacePanel treats as no
            // placement.
            return ChatWindowPlacement.TryParse(Preferences?.ChatWindowPlacement, out var placement)
                ? placement
                : null;
        }

        private PreferencesConfiguration Preferences
        {
            get
            {
                if (_preferences == null)
                {
                    // The lookup is retried on each access until found, so a preferences manager
                    // created later is still picked up.
                    _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>(true, true);
                }

                return _preferences != null ? _preferences.Value : null;
            }
        }

        /// <summary>
        /// Opens a link requested by the chat page through the URL prompt,
        /// refusing anything that is not an http(s) address.
        /// </summary>
        private void OpenLink(string url)
        {
            if (LinkRoute.ForPrompt(url) == null)
            {
                _logger.LogWarning("Chat link refused: not an http(s) address.");
                return;
            }

            if (_urlPrompt == null)
            {
                _urlPrompt = this.GetSingleInstanceComponent<OpenUrlModalControl>(false, false);
            }

            if (_urlPrompt == null)
            {
                _logger.LogError("No OpenUrlModalControl in this scene; chat link not opened: {Url}", url);
                return;
            }

            _urlPrompt.UrlPrompt(url);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Disposing here covers a destroy without CloseChatTab; the window manager's tab is
            // left as it is.
            _receivedSubscription?.Dispose();
            _receivedSubscription = null;

            if (_tab != null)
            {
                SessionRegistry?.Unregister(_tab.Id);
            }

            _bridge?.Dispose();
            _bridge = null;
        }

        private sealed class UiActionObserver : IObserver<ChatEvent>
        {
            private readonly Action<ChatEvent> _onNext;

            public UiActionObserver(Action<ChatEvent> onNext)
            {
                _onNext = onNext;
            }

            public void OnNext(ChatEvent value) => _onNext(value);

            /// <summary>
            /// Errors and completion from the bridge are ignored, so a failing stream simply stops
            /// delivering events.
            /// </summary>
            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }
    }
}
