/*
 * Drives a radial menu for manual testing. On start it finds an IMenu, hides it, attaches logging
 * handlers to its open, close and selection events, and fills it with one of two option sets. A
 * bound input action toggles the menu: it opens the menu two units in front of the main camera, or
 * hides it if it is already open. The _useLargeSet flag picks between a small tree with two
 * top-level entries and a tree with twelve top-level entries that have six to eight children each.
 * Repopulate rebuilds the menu from the current flag, and every use of _menu first checks that it
 * has been resolved.
 */
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UI.Canvas.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Test script for IMenu radial menu.
/// Assign the RadialMenuControl to the menu component field and a controller trigger to the toggle action.
/// </summary>
public class RadialMenuTestControl : MonoBehaviour
{
    /// <summary>
    /// Typed as MonoBehaviour because Unity does not serialize interface-typed fields. Start casts
    /// it to IMenu, so a component assigned here that does not implement IMenu is treated as if
    /// nothing were assigned.
    /// </summary>
    [SerializeField] private MonoBehaviour _menuComponent;
    /// <summary>
    /// Its performed event toggles the menu. If the reference is missing or its action is null,
    /// both OnEnable and OnDisable skip it, and the menu then has no toggle.
    /// </summary>
    [SerializeField] private InputActionReference _toggleAction;

    /// <summary>
    /// Read only when the menu is populated, so changing it at runtime has no effect until
    /// Repopulate is called.
    /// </summary>
    [Header("Menu Size")]
    [Tooltip("When true, populates the menu with the large stress-test set (12 options x 7-8 sub-options).")]
    [SerializeField] private bool _useLargeSet;

    /// <summary>
    /// Resolved once in Start and left null if no menu is found; the other methods that use it
    /// check for null first.
    /// </summary>
    private IMenu _menu;

    /// <summary>
    /// Resolution order is the assigned component first, then the first RadialMenuControl in the
    /// scene. The error is logged and setup abandoned only when both fail.
    /// </summary>
    void Start()
    {
        // The as-cast yields null instead of throwing when the field is empty or holds another
        // component type, and that null is what lets the scene search below act as a fallback.
        _menu = _menuComponent as IMenu;
        if (_menu == null)
        {
            // The result is assigned straight to an IMenu field, so RadialMenuControl must
            // implement IMenu for this to compile.
            _menu = FindFirstObjectByType<RadialMenuControl>();
        }

        if (_menu == null)
        {
            Debug.LogError("RadialMenuTestControl: No IMenu found!");
            // Returning here leaves _menu null, so later toggle presses and Repopulate calls
            // return without doing anything.
            return;
        }

        // Hide runs before the logging handlers are attached, so anything it raises is not logged
        // by them. The menu starts closed, and the first toggle press opens it.
        _menu.Hide();

        // These lambdas only write to the console, and they are the only listeners this class
        // attaches to the menu itself.
        _menu.OnOpened += () => Debug.Log("[Test] Menu opened");
        _menu.OnClosed += () => Debug.Log("[Test] Menu closed");
        _menu.OnOptionSelected += (key) => Debug.Log($"[Test] Option selected: {key}");

        // Population happens after the handlers are attached and while the menu is hidden.
        PopulateMainMenu();
    }

    /// <summary>
    /// On the first activation Unity calls OnEnable before Start, so the action can fire while
    /// _menu is still null. OnTogglePerformed guards against that case.
    /// </summary>
    void OnEnable()
    {
        if (_toggleAction != null && _toggleAction.action != null)
        {
            _toggleAction.action.performed += OnTogglePerformed;
            // The action is enabled here because an Input System action does not raise performed
            // while it is disabled.
            _toggleAction.action.Enable();
        }
    }

    /// <summary>
    /// Removing the handler pairs with the subscription in OnEnable. Without it, disabling and
    /// re-enabling the component would attach a second copy, and one press would show the menu and
    /// then hide it at once.
    /// </summary>
    void OnDisable()
    {
        if (_toggleAction != null && _toggleAction.action != null)
        {
            _toggleAction.action.performed -= OnTogglePerformed;
        }
    }

    /// <summary>
    /// A press closes an open menu and otherwise opens it; a menu that is already open is never
    /// moved.
    /// </summary>
    private void OnTogglePerformed(InputAction.CallbackContext ctx)
    {
        if (_menu == null)
        {
            return;
        }

        if (_menu.IsOpen)
        {
            _menu.Hide();
            return;
        }

        // Camera.main is looked up on every press, so the menu opens in front of whichever camera
        // is the main camera at that moment.
        var cam = Camera.main;
        // transform.forward is a unit vector, so the menu centre is placed exactly two world units
        // ahead. For example, a camera at (0, 1.6, 0) facing +Z gives (0, 1.6, 2).
        var pos = cam.transform.position + cam.transform.forward * 2f;
        _menu.Show(pos);
    }

    /// <summary>
    /// ContextMenu adds this method to the component's menu in the inspector, so after switching
    /// _useLargeSet the menu can be rebuilt without restarting. Before Start has resolved a menu,
    /// the call does nothing.
    /// </summary>
    [ContextMenu("Repopulate Menu")]
    public void Repopulate()
    {
        if (_menu == null)
        {
            return;
        }

        PopulateMainMenu();
    }

    /// <summary>
    /// Clears the menu and then adds one of the two sets. ClearOptions is called before any
    /// AddOption, so a repeated call from Repopulate starts from a cleared menu instead of adding
    /// to the earlier entries.
    /// </summary>
    private void PopulateMainMenu()
    {
        _menu.ClearOptions();

        if (_useLargeSet)
        {
            PopulateLargeSet();
        }
        else
        {
            PopulateSmallSet();
        }

        // The message reports the value the flag had during this call.
        Debug.Log($"[Test] Radial menu populated with {(_useLargeSet ? "large" : "small")} set.");
    }

    /// <summary>
    /// Two top-level entries, with three and four children. Each AddSubOption names its parent by
    /// the key passed earlier to AddOption, so its first argument must match a top-level key
    /// exactly, for example "help".
    /// </summary>
    private void PopulateSmallSet()
    {
        // Level 0 - two main entries
        _menu.AddOption("help", "Help", null, () => Debug.Log("[Test] Help clicked"));
        // The third argument is null for every entry in both sets. The final lambda is the entry's
        // callback, and here it only logs.
        _menu.AddOption("context", "Context", null, () => Debug.Log("[Test] Context clicked"));

        // Help sub-options
        _menu.AddSubOption("help", "where-am-i", "Where am I?", null, () => Debug.Log("[Test] Where am I?"));
        _menu.AddSubOption("help", "what-is-this", "What is this?", null, () => Debug.Log("[Test] What is this?"));
        _menu.AddSubOption("help", "talk-to-tessa", "Talk to Tessa", null, () => Debug.Log("[Test] Talk to Tessa"));

        // Context sub-options
        _menu.AddSubOption("context", "teleport", "Teleport", null, () => Debug.Log("[Test] Teleport"));
        _menu.AddSubOption("context", "skin", "Skin", null, () => Debug.Log("[Test] Skin"));
        _menu.AddSubOption("context", "distance", "Distance", null, () => Debug.Log("[Test] Distance"));
        _menu.AddSubOption("context", "proximity", "Proximity", null, () => Debug.Log("[Test] Proximity"));
    }

    /// <summary>
    /// Twelve top-level entries are added first, and then their children grouped by parent. That
    /// makes 89 sub-options in total: Exit has six, and every other group has seven or eight.
    /// </summary>
    private void PopulateLargeSet()
    {
        // ============================================================
        // LEVEL 0 - 12 MAIN OPTIONS (stress test for label placement)
        // ============================================================
        _menu.AddOption("help", "Help", null, () => Debug.Log("[Test] Help clicked"));
        _menu.AddOption("context", "Context", null, () => Debug.Log("[Test] Context clicked"));
        // The key and the visible label differ here ("navigate" and "Go"); the sub-options below
        // refer to the key, not the label.
        _menu.AddOption("navigate", "Go", null, () => Debug.Log("[Test] Navigate clicked"));
        _menu.AddOption("view", "View", null, () => Debug.Log("[Test] View clicked"));
        _menu.AddOption("tools", "Tools", null, () => Debug.Log("[Test] Tools clicked"));
        _menu.AddOption("settings", "Settings", null, () => Debug.Log("[Test] Settings clicked"));
        _menu.AddOption("avatar", "Avatar", null, () => Debug.Log("[Test] Avatar clicked"));
        _menu.AddOption("alerts", "Alerts", null, () => Debug.Log("[Test] Alerts clicked"));
        _menu.AddOption("search", "Search", null, () => Debug.Log("[Test] Search clicked"));
        // The key "filter" is used again as a child key under tools, so this set does not keep
        // top-level keys and child keys distinct.
        _menu.AddOption("filter", "Filter", null, () => Debug.Log("[Test] Filter clicked"));
        _menu.AddOption("share", "Share", null, () => Debug.Log("[Test] Share clicked"));
        _menu.AddOption("exit", "Exit", null, () => Debug.Log("[Test] Exit clicked"));

        // ============================================================
        // LEVEL 1 - HELP (8 sub-options)
        // ============================================================
        _menu.AddSubOption("help", "where-am-i", "Tell me where I am right now", null, () => Debug.Log("[Test] Where am I?"));
        // Sub-option labels here are whole phrases instead of the one- to three-word labels of the
        // small set, so switching the flag lets both label lengths be compared.
        _menu.AddSubOption("help", "what-is-this", "Explain what this object or space is", null, () => Debug.Log("[Test] What is this?"));
        _menu.AddSubOption("help", "talk-to-tessa", "Open a voice chat with Tessa", null, () => Debug.Log("[Test] Talk to Tessa"));
        _menu.AddSubOption("help", "tutorial", "Start the interactive tutorial from beginning", null, () => Debug.Log("[Test] Tutorial"));
        _menu.AddSubOption("help", "shortcuts", "Show all keyboard and gamepad shortcuts", null, () => Debug.Log("[Test] Shortcuts"));
        _menu.AddSubOption("help", "docs", "Open the online documentation in browser", null, () => Debug.Log("[Test] Docs"));
        _menu.AddSubOption("help", "support", "Contact support and file a ticket", null, () => Debug.Log("[Test] Support"));
        _menu.AddSubOption("help", "whats-new", "See what is new in this release", null, () => Debug.Log("[Test] Whats New"));

        // ============================================================
        // LEVEL 1 - CONTEXT (8 sub-options)
        // ============================================================
        _menu.AddSubOption("context", "teleport", "Teleport to the currently selected location", null, () => Debug.Log("[Test] Teleport"));
        _menu.AddSubOption("context", "skin", "Change the avatar skin and appearance", null, () => Debug.Log("[Test] Skin"));
        _menu.AddSubOption("context", "distance", "Adjust visible distance and fog settings", null, () => Debug.Log("[Test] Distance"));
        _menu.AddSubOption("context", "proximity", "Enable proximity fade for nearby objects", null, () => Debug.Log("[Test] Proximity"));
        _menu.AddSubOption("context", "scale", "Resize the world scale around you", null, () => Debug.Log("[Test] Scale"));
        _menu.AddSubOption("context", "anchor", "Set a spatial anchor at this point", null, () => Debug.Log("[Test] Anchor"));
        _menu.AddSubOption("context", "lighting", "Adjust the scene lighting and ambience", null, () => Debug.Log("[Test] Lighting"));
        _menu.AddSubOption("context", "weather", "Change the ambient weather effects here", null, () => Debug.Log("[Test] Weather"));

        // ============================================================
        // LEVEL 1 - NAVIGATE (8 sub-options)
        // ============================================================
        _menu.AddSubOption("navigate", "grid", "Return to the main Grid overview", null, () => Debug.Log("[Test] Grid"));
        _menu.AddSubOption("navigate", "traces", "Open the distributed traces analysis room", null, () => Debug.Log("[Test] Traces"));
        // The keys "traces", "services" and "logs" appear again under search, so child keys in
        // this set are distinct only within a single parent.
        _menu.AddSubOption("navigate", "services", "Jump into the services topology room", null, () => Debug.Log("[Test] Services"));
        _menu.AddSubOption("navigate", "logs", "Open the aggregated logs viewer room", null, () => Debug.Log("[Test] Logs"));
        _menu.AddSubOption("navigate", "home", "Return to your personal home space", null, () => Debug.Log("[Test] Home"));
        _menu.AddSubOption("navigate", "bookmarks", "Jump to a saved bookmarked location", null, () => Debug.Log("[Test] Bookmarks"));
        _menu.AddSubOption("navigate", "recent", "Open recently visited rooms and spaces", null, () => Debug.Log("[Test] Recent"));
        _menu.AddSubOption("navigate", "back", "Go back to the previous location", null, () => Debug.Log("[Test] Back"));

        // ============================================================
        // LEVEL 1 - VIEW (7 sub-options)
        // ============================================================
        _menu.AddSubOption("view", "first-person", "Switch to immersive first person view", null, () => Debug.Log("[Test] First Person"));
        _menu.AddSubOption("view", "third-person", "Switch to over the shoulder view", null, () => Debug.Log("[Test] Third Person"));
        _menu.AddSubOption("view", "top-down", "Switch to a top down tactical view", null, () => Debug.Log("[Test] Top Down"));
        _menu.AddSubOption("view", "orbit", "Orbit the camera around the focus point", null, () => Debug.Log("[Test] Orbit"));
        _menu.AddSubOption("view", "cinematic", "Enable cinematic camera with smooth easing", null, () => Debug.Log("[Test] Cinematic"));
        _menu.AddSubOption("view", "split", "Open a split view with two cameras", null, () => Debug.Log("[Test] Split"));
        _menu.AddSubOption("view", "reset-view", "Reset the camera to default position", null, () => Debug.Log("[Test] Reset View"));

        // ============================================================
        // LEVEL 1 - TOOLS (8 sub-options)
        // ============================================================
        _menu.AddSubOption("tools", "measure", "Measure distance between two world points", null, () => Debug.Log("[Test] Measure"));
        _menu.AddSubOption("tools", "annotate", "Drop a labeled annotation at this location", null, () => Debug.Log("[Test] Annotate"));
        _menu.AddSubOption("tools", "screenshot", "Capture a screenshot of current view", null, () => Debug.Log("[Test] Screenshot"));
        _menu.AddSubOption("tools", "record", "Start recording the current session video", null, () => Debug.Log("[Test] Record"));
        _menu.AddSubOption("tools", "filter", "Filter which telemetry signals are visible", null, () => Debug.Log("[Test] Filter"));
        _menu.AddSubOption("tools", "ruler", "Pin a persistent ruler between points", null, () => Debug.Log("[Test] Ruler"));
        _menu.AddSubOption("tools", "mirror", "Mirror your view to a teammate", null, () => Debug.Log("[Test] Mirror"));
        _menu.AddSubOption("tools", "inspector", "Open the live object inspector panel", null, () => Debug.Log("[Test] Inspector"));

        // ============================================================
        // LEVEL 1 - SETTINGS (8 sub-options)
        // ============================================================
        _menu.AddSubOption("settings", "audio", "Adjust audio volume and spatial sound", null, () => Debug.Log("[Test] Audio"));
        _menu.AddSubOption("settings", "graphics", "Change graphics quality and rendering settings", null, () => Debug.Log("[Test] Graphics"));
        _menu.AddSubOption("settings", "controls", "Rebind keyboard and gamepad control mappings", null, () => Debug.Log("[Test] Controls"));
        _menu.AddSubOption("settings", "account", "Manage your account and sign out options", null, () => Debug.Log("[Test] Account"));
        _menu.AddSubOption("settings", "privacy", "Review privacy and data sharing preferences", null, () => Debug.Log("[Test] Privacy"));
        _menu.AddSubOption("settings", "network", "Configure network endpoint and proxy settings", null, () => Debug.Log("[Test] Network"));
        _menu.AddSubOption("settings", "accessibility", "Adjust accessibility and comfort options now", null, () => Debug.Log("[Test] Accessibility"));
        _menu.AddSubOption("settings", "language", "Change the display language and locale", null, () => Debug.Log("[Test] Language"));

        // ============================================================
        // LEVEL 1 - AVATAR (7 sub-options)
        // ============================================================
        _menu.AddSubOption("avatar", "appearance", "Customize your avatar skin and outfit", null, () => Debug.Log("[Test] Appearance"));
        _menu.AddSubOption("avatar", "height", "Adjust your avatar height and scale", null, () => Debug.Log("[Test] Height"));
        _menu.AddSubOption("avatar", "gestures", "Configure hand gestures and emote bindings", null, () => Debug.Log("[Test] Gestures"));
        _menu.AddSubOption("avatar", "voice", "Change voice effects and chat settings", null, () => Debug.Log("[Test] Voice"));
        _menu.AddSubOption("avatar", "nameplate", "Edit your name badge and title", null, () => Debug.Log("[Test] Nameplate"));
        _menu.AddSubOption("avatar", "presets", "Switch between saved avatar appearance presets", null, () => Debug.Log("[Test] Presets"));
        _menu.AddSubOption("avatar", "status", "Set your current availability and status", null, () => Debug.Log("[Test] Status"));

        // ============================================================
        // LEVEL 1 - ALERTS (8 sub-options)
        // ============================================================
        _menu.AddSubOption("alerts", "active", "View all currently active system alerts", null, () => Debug.Log("[Test] Active"));
        _menu.AddSubOption("alerts", "history", "Browse the recent alert history log", null, () => Debug.Log("[Test] History"));
        _menu.AddSubOption("alerts", "mute", "Temporarily mute non critical alert notifications", null, () => Debug.Log("[Test] Mute"));
        _menu.AddSubOption("alerts", "rules", "Configure alert rules and severity thresholds", null, () => Debug.Log("[Test] Rules"));
        _menu.AddSubOption("alerts", "acknowledge", "Acknowledge all outstanding alerts at once", null, () => Debug.Log("[Test] Acknowledge"));
        _menu.AddSubOption("alerts", "escalate", "Escalate this alert to on call", null, () => Debug.Log("[Test] Escalate"));
        _menu.AddSubOption("alerts", "snooze", "Snooze this alert for one hour", null, () => Debug.Log("[Test] Snooze"));
        _menu.AddSubOption("alerts", "subscribe", "Subscribe to this alert notification stream", null, () => Debug.Log("[Test] Subscribe"));

        // ============================================================
        // LEVEL 1 - SEARCH (7 sub-options)
        // ============================================================
        _menu.AddSubOption("search", "services", "Search across all registered service names", null, () => Debug.Log("[Test] Search Services"));
        // These keys repeat the ones under navigate, but the logged text differs ("Search Traces"
        // against "Traces"), which tells the two callbacks apart in the console.
        _menu.AddSubOption("search", "traces", "Search traces by ID or attributes", null, () => Debug.Log("[Test] Search Traces"));
        _menu.AddSubOption("search", "logs", "Search logs across all active streams", null, () => Debug.Log("[Test] Search Logs"));
        _menu.AddSubOption("search", "metrics", "Search metrics by name or label", null, () => Debug.Log("[Test] Search Metrics"));
        _menu.AddSubOption("search", "people", "Find teammates and collaborators by name", null, () => Debug.Log("[Test] People"));
        _menu.AddSubOption("search", "rooms", "Find a room or space by name", null, () => Debug.Log("[Test] Rooms"));
        _menu.AddSubOption("search", "commands", "Open the fuzzy command palette here", null, () => Debug.Log("[Test] Commands"));

        // ============================================================
        // LEVEL 1 - FILTER (7 sub-options)
        // ============================================================
        _menu.AddSubOption("filter", "severity", "Filter by severity level and status", null, () => Debug.Log("[Test] Severity"));
        _menu.AddSubOption("filter", "time", "Set the active time range window", null, () => Debug.Log("[Test] Time"));
        _menu.AddSubOption("filter", "tags", "Filter visible items by tag match", null, () => Debug.Log("[Test] Tags"));
        _menu.AddSubOption("filter", "environment", "Show only items in selected environment", null, () => Debug.Log("[Test] Environment"));
        _menu.AddSubOption("filter", "clear", "Clear all active filters and reset", null, () => Debug.Log("[Test] Clear"));
        _menu.AddSubOption("filter", "owner", "Show only items for this owner", null, () => Debug.Log("[Test] Owner"));
        _menu.AddSubOption("filter", "saved", "Apply one of your saved filter sets", null, () => Debug.Log("[Test] Saved"));

        // ============================================================
        // LEVEL 1 - SHARE (7 sub-options)
        // ============================================================
        _menu.AddSubOption("share", "link", "Copy a shareable link to clipboard", null, () => Debug.Log("[Test] Link"));
        _menu.AddSubOption("share", "invite", "Invite a teammate into this space", null, () => Debug.Log("[Test] Invite"));
        _menu.AddSubOption("share", "export", "Export this view as a report", null, () => Debug.Log("[Test] Export"));
        _menu.AddSubOption("share", "broadcast", "Broadcast your current view to team", null, () => Debug.Log("[Test] Broadcast"));
        _menu.AddSubOption("share", "slack", "Share this view into a Slack channel", null, () => Debug.Log("[Test] Slack"));
        _menu.AddSubOption("share", "teams", "Share this view into Microsoft Teams", null, () => Debug.Log("[Test] Teams"));
        _menu.AddSubOption("share", "embed", "Copy an embed snippet for dashboards", null, () => Debug.Log("[Test] Embed"));

        // ============================================================
        // LEVEL 1 - EXIT (6 sub-options)
        // ============================================================
        _menu.AddSubOption("exit", "lobby", "Return to the main lobby room", null, () => Debug.Log("[Test] Lobby"));
        _menu.AddSubOption("exit", "desktop", "Switch to the desktop companion app", null, () => Debug.Log("[Test] Desktop"));
        _menu.AddSubOption("exit", "quit", "Quit the application and sign out", null, () => Debug.Log("[Test] Quit"));
        _menu.AddSubOption("exit", "logout", "Sign out but keep the app open", null, () => Debug.Log("[Test] Logout"));
        _menu.AddSubOption("exit", "restart", "Restart the session from a clean state", null, () => Debug.Log("[Test] Restart"));
        _menu.AddSubOption("exit", "sleep", "Put the session into sleep mode", null, () => Debug.Log("[Test] Sleep"));
    }
}
