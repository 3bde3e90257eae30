using IF.Unity.Authentication.Scripts;
using IF.Unity.Authentication.WebView;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.XR.Scripts;
using Program.Scenes.Shared;
using Scenes.Login.Scripts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Program.Scenes
{
    /// <summary>
    /// Scenes/Login: the licence gate first; once accepted, the login modal (system or embedded browser sign-in,
    /// resuming a stored session), with the embedded browser's dialog, the preferences window and the sky. The token
    /// manager and the headset watch live on across scenes.
    /// </summary>
    public static class LoginScene
    {
        public static void Build()
        {
            new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
            TokenManager();
            XrToggle();
            SkyBuilder.Build();
            var preferences = PreferencesWindowBuilder.Build(canvas);

            // The embedded browser: a dialog whose panel holds the host the sign-in web view is put in.
            var browser = DialogParts.Child(canvas, "SignInBrowser", typeof(ModalDialogControl), typeof(EmbeddedBrowserHostControl));
            var browserDialog = browser.GetComponent<ModalDialogControl>();
            browserDialog.DefaultTitle = "Sign in";
            browserDialog.DialogPanel = DialogParts.Panel(browser.transform, out var browserTitle);
            browserDialog.Title = browserTitle;
            var host = DialogParts.Child(browserDialog.DialogPanel.transform, "Host");
            host.SetActive(false);
            browser.GetComponent<EmbeddedBrowserHostControl>().Host = (RectTransform)host.transform;
            DialogParts.Button(browserDialog.DialogPanel.transform, "Close", "Close", browserDialog.Close);

            // The login modal waits behind the licence gate.
            var login = DialogParts.Child(canvas, "LoginMenu", typeof(LoginMenuModalControl));
            login.SetActive(false);
            var modal = login.GetComponent<LoginMenuModalControl>();
            DialogParts.Label(login.transform, "Title", "Sign in to RalviTor");
            modal.Status = DialogParts.Label(login.transform, "Status");
            modal.LoadingIndicator = DialogParts.Label(login.transform, "Loading", "...").gameObject;
            modal.LoadingIndicator.SetActive(false);
            modal.UseEmbeddedBrowserToggle = DialogParts.Child(login.transform, "UseEmbeddedBrowser", typeof(Toggle)).GetComponent<Toggle>();
            DialogParts.Label(modal.UseEmbeddedBrowserToggle.transform, "Label", "Sign in inside the app");
            modal.StartButton = DialogParts.Button(login.transform, "Start", "Sign in");
            modal.CancelButton = DialogParts.Button(login.transform, "Cancel", "Cancel");
            modal.EmbeddedBrowserDialog = browserDialog;
            DialogParts.Button(login.transform, "Preferences", "Preferences", preferences.Open);
            DialogParts.Button(login.transform, "Exit", "Exit", modal.Exit);

            EulaGateBuilder.Build(canvas).OnAccepted.AddListener(() => login.SetActive(true));
        }

        /// <summary>The token manager (with its token holder), made once and kept across scenes.</summary>
        internal static TokenManagerControl TokenManager()
        {
            var manager = Object.FindFirstObjectByType<TokenManagerControl>(FindObjectsInactive.Include);
            if (manager != null) return manager;
            var go = new GameObject("TokenManager", typeof(TokenStorageControl), typeof(TokenManagerControl));
            Object.DontDestroyOnLoad(go);
            return go.GetComponent<TokenManagerControl>();
        }

        /// <summary>The headset watch (made once; it keeps itself across scenes): no headset is attached here, so it reports none.</summary>
        private static void XrToggle()
        {
            if (Object.FindFirstObjectByType<XrToggleControl>(FindObjectsInactive.Include) != null) return;
            using var wiring = Engine.Deferred();
            var xr = new GameObject("XrToggle", typeof(XrToggleControl)).GetComponent<XrToggleControl>();
            xr.HmdPositionChanged = InputActionReference.Create(new InputAction("HMD position", binding: "<XRHMD>/centerEyePosition"));
            xr.HmdRotationChanged = InputActionReference.Create(new InputAction("HMD rotation", binding: "<XRHMD>/centerEyeRotation"));
        }
    }
}
