/*
 * Builds the lobby scene in code. It makes a camera with a Cinemachine brain, an event system and
 * one canvas, then adds the shared sky and preferences window. The lobby's dialogs come next,
 * followed by two interfaces whose buttons call into those dialogs and into the interface
 * selector. Each Interface call adds a panel to the selector's list and a Cinemachine camera under
 * the mixing camera, so the order of those calls fixes the index each interface is selected by.
 * Dialogs are built before the buttons that bind to their Open, Close or handler methods.
 */
using System.Collections.Generic;
using IF.Unity.UI.Console.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using Program.Scenes.Shared;
using Scenes.Lobby.Scripts;
using Shared.Scripts;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Program.Scenes
{
    /// <summary>
    /// Scenes/Lobby (also where sign-in lands, "world"): the lobby's interfaces (settings, main) switched by a
    /// cutscene camera, the main menu, the grid picker, and the new-version and token-refresh-failed dialogs.
    /// </summary>
    public static class LobbyScene
    {
        /// <summary>
        /// Also used by Interface to name each child camera: "Settings" gives SettingsCamera and
        /// "Main" gives MainCamera.
        /// </summary>
        public const string SettingsInterface = "Settings", MainInterface = "Main";

        public static void Build()
        {
            // The CinemachineBrain lets the Cinemachine cameras created below drive this camera,
            // and the MainCamera tag is what Camera.main looks for.
            new GameObject("Main Camera", typeof(Camera), typeof(CinemachineBrain)) { tag = "MainCamera" };
            // Without an EventSystem and input module, none of the buttons built below would
            // receive clicks.
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
            // Finds the persistent token manager, or creates it if the lobby loads first; it is
            // needed at the end to open the refresh-failed dialog.
            var tokenManager = LoginScene.TokenManager();
            SkyBuilder.Build();
            var preferences = PreferencesWindowBuilder.Build(canvas);

            // The mixing camera gets one child CinemachineCamera per interface from Interface.
            var cutscene = new GameObject("CutsceneCamera", typeof(CinemachineMixingCamera));
            // The selector sits on the canvas, and every interface panel is parented to it.
            var selector = DialogParts.Child(canvas, "Lobby", typeof(CutsceneInterfaceSelectorControl)).GetComponent<CutsceneInterfaceSelectorControl>();
            selector.CutsceneCamera = cutscene.GetComponent<CinemachineMixingCamera>();
            // Built before the main interface because its Menu and Grids buttons bind to menu.Open
            // and picker.Open.
            var menu = MainMenu(canvas);
            var picker = GridPicker(canvas);

            // Interface 0: settings; 1: the main interface (the selector's initial one).
            var settings = Interface(selector, cutscene.transform, SettingsInterface, typeof(LobbySettingsInterfaceControl));
            DialogParts.Button(settings, "Preferences", "Preferences", preferences.Open);
            // Index 1 is Main only because the settings interface is added to the list first;
            // swapping the two Interface calls would swap these indices.
            DialogParts.Button(settings, "Back", "Back", () => selector.SelectInterface(1));
            // The main panel carries three controls, and the buttons below bind to methods fetched
            // from them with GetComponent.
            var main = Interface(selector, cutscene.transform, MainInterface, typeof(LobbyMainInterfaceControl), typeof(LobbyCommonInterfaceControl), typeof(LobbyHallOfSupportersInterfaceControl));
            var common = main.GetComponent<LobbyCommonInterfaceControl>();
            DialogParts.Button(main, "HallOfSupporters", "Hall of Supporters", main.GetComponent<LobbyHallOfSupportersInterfaceControl>().EnterHallOfSupporters);
            DialogParts.Button(main, "Grids", "Choose a grid", picker.Open);
            // Index 0 is the settings interface, the first one added.
            DialogParts.Button(main, "Settings", "Settings", () => selector.SelectInterface(0));
            DialogParts.Button(main, "Menu", "Menu", menu.Open);
            DialogParts.Button(main, "Documentation", "Documentation", common.OpenDocumentationLocation);
            DialogParts.Button(main, "Download", "Download", common.OpenDownloadLocation);
            DialogParts.Button(main, "Exit", "Exit", common.Exit);

            // Nothing in Build opens this dialog or keeps its reference.
            NewVersionDialog(canvas);
            var refreshFailed = Dialog<TokenRefreshFailedModalControl>(canvas, "TokenRefreshFailed", "Your sign-in could not be renewed", out var panel);
            // Retry runs the handler first and then closes the dialog; Log out only calls its
            // handler.
            DialogParts.Button(panel, "Retry", "Sign in again", () => { refreshFailed.OnRetryLogin(); refreshFailed.Close(); });
            DialogParts.Button(panel, "LogOut", "Log out", refreshFailed.OnLogOut);
            // Added last, so the dialog and its buttons are fully wired before the token manager
            // can open it.
            tokenManager.TokenAcquireSuspended.AddListener(refreshFailed.Open);
        }

        /// <summary>
        /// Creates the panel with the given controls under the selector, hides it and appends it to
        /// selector.Interfaces, whose position is the index SelectInterface takes. It then parents
        /// a same-named camera under the cutscene object, keeping its local pose.
        /// </summary>
        private static Transform Interface(CutsceneInterfaceSelectorControl selector, Transform cutscene, string name, params System.Type[] controls)
        {
            var panel = DialogParts.Child(selector.transform, name, controls);
            // Every panel starts inactive, so no interface shows until one is selected.
            panel.SetActive(false);
            selector.Interfaces.Add(panel);
            new GameObject(name + "Camera", typeof(CinemachineCamera)).transform.SetParent(cutscene, false);
            return panel.transform;
        }

        /// <summary>
        /// Wraps DialogParts.Dialog and gives every lobby dialog a hidden "Loading..." label as its
        /// loading indicator; the out panel is where callers add their buttons.
        /// </summary>
        private static T Dialog<T>(Transform canvas, string name, string title, out Transform panel) where T : ModalDialogControl
        {
            var dialog = DialogParts.Dialog<T>(canvas, name, title, out panel);
            dialog.LoadingIndicator = DialogParts.Label(panel, "Loading", "Loading...").gameObject;
            // Hidden at build time so the indicator does not show when the dialog first opens.
            dialog.LoadingIndicator.SetActive(false);
            return dialog;
        }

        /// <summary>
        /// Six buttons, each bound directly to a method of the menu control, so the menu itself
        /// holds no click logic here.
        /// </summary>
        private static MainMenuModalControl MainMenu(Transform canvas)
        {
            var menu = Dialog<MainMenuModalControl>(canvas, "MainMenu", "Menu", out var panel);
            DialogParts.Button(panel, "Lobby", "Lobby", menu.LoadLobby);
            DialogParts.Button(panel, "Documentation", "Documentation", menu.OpenDocumentationLocation);
            DialogParts.Button(panel, "Download", "Download", menu.OpenDownloadLocation);
            DialogParts.Button(panel, "LogOut", "Log out", menu.Logout);
            DialogParts.Button(panel, "Exit", "Exit", menu.Exit);
            DialogParts.Button(panel, "Close", "Close", menu.Close);
            return menu;
        }

        private static void NewVersionDialog(Transform canvas)
        {
            var dialog = Dialog<NewVersionAvailableModalControl>(canvas, "NewVersion", "A new version is available", out var panel);
            // Created with no text and stored on the control as VersionValueLabel.
            dialog.VersionValueLabel = DialogParts.Label(panel, "Version");
            DialogParts.Button(panel, "Download", "Download", dialog.OpenDownloadLocation);
            // Records the choice before closing; Download, by contrast, leaves the dialog open.
            DialogParts.Button(panel, "NeverAsk", "Don't ask again", () => { dialog.OnNeverAskAgain(); dialog.Close(); });
            DialogParts.Button(panel, "Close", "Close", dialog.Close);
        }

        /// <summary>The grid picker: a search box, the grids by environment (a header and a card per grid), Enter.</summary>
        internal static GridSelectModalControl GridPicker(Transform canvas)
        {
            // The search box, empty-list label and scroll content are stored on the picker control
            // rather than wired to handlers here.
            var picker = Dialog<GridSelectModalControl>(canvas, "GridPicker", "Choose a grid", out var panel);
            picker.SearchInput = DialogParts.Child(panel, "Search", typeof(InputField)).GetComponent<InputField>();
            picker.NoDataLabel = DialogParts.Child(panel, "NoData", typeof(Text)).GetComponent<Text>();
            picker.NoDataLabel.text = "No grids are shared with you.";
            picker.GridListScrollRect = DialogParts.Scroll(panel, out var content);
            picker.GridListContent = content;
            // Enter gets no click handler here; it is only handed to the picker as
            // EnterGridButton.
            picker.EnterGridButton = DialogParts.Button(panel, "Enter", "Enter");
            DialogParts.Button(panel, "Refresh", "Refresh", picker.Refresh);
            DialogParts.Button(panel, "Environments", "Manage environments", picker.OpenEnvironmentAdmin);
            DialogParts.Button(panel, "GridAdmin", "Manage grids", picker.OpenGridAdmin);
            DialogParts.Button(panel, "Close", "Close", picker.Close);
            // The header and card built in this block have a null parent, so they are not under
            // the canvas; they are stored as the picker's two prefabs.
            using (Engine.Assets())
            {
                var header = DialogParts.Child(null, "EnvironmentHeader", typeof(EnvironmentHeaderControl));
                header.GetComponent<EnvironmentHeaderControl>().EnvironmentNameLabel = DialogParts.Child(header.transform, "Name", typeof(Text)).GetComponent<Text>();
                picker.EnvironmentHeaderPrefab = header;
                var card = DialogParts.Child(null, "GridCard", typeof(GridCardControl)).GetComponent<GridCardControl>();
                // The name label sits inside the card button, while the scope, node count and
                // last-used labels are siblings of that button on the card.
                card.CardButton = DialogParts.Child(card.transform, "Card", typeof(Image), typeof(Button)).GetComponent<Button>();
                card.GridNameLabel = DialogParts.Label(card.CardButton.transform, "Name");
                card.ScopeBadgeLabel = DialogParts.Label(card.transform, "Scope");
                card.NodeCountLabel = DialogParts.Label(card.transform, "Nodes");
                // Stored as a GameObject rather than a Text, so the picker receives the pill as an
                // object it can show or hide.
                card.LastUsedPill = DialogParts.Label(card.transform, "LastUsed", "Last used").gameObject;
                picker.GridCardPrefab = card.gameObject;
            }
            return picker;
        }
    }
}
