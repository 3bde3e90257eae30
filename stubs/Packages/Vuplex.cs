// Stand-in for the Vuplex 3D WebView package (namespace Vuplex.WebView): a web view prefab for a Canvas and its
// IWebView, with the members the program calls. No page is drawn; a loaded address is handed to the stand-in browser
// (UnityEngine.StandIn.Browser), which follows a sign-in page as its user would.
using System;
using UnityEngine;
using UnityEngine.StandIn;

namespace Vuplex.WebView
{
    public interface IWebView
    {
        string Url { get; }
        void LoadUrl(string url);
        /// <summary>Sends a message to the page's script (window.vuplex 'message' listeners).</summary>
        void PostMessage(string message);
        /// <summary>A message the page's script sent (window.vuplex.postMessage).</summary>
        event EventHandler<EventArgs<string>> MessageEmitted;
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value) { Value = value; }
        public T Value { get; }
    }

    public enum DragMode { DragToScroll, DragWithinPage, Disabled }

    public class BrowserProcessFailedEventArgs : EventArgs
    {
        public BrowserProcessFailedEventArgs(string errorMessage) { ErrorMessage = errorMessage; }
        public string ErrorMessage { get; }
    }

    /// <summary>The desktop browser process's settings: where Chromium keeps its cache.</summary>
    public static class StandaloneWebView
    {
        private static string _cachePath;

        public static string CachePath
        {
            get => _cachePath ??= System.IO.Path.Combine(Application.persistentDataPath, "Vuplex.WebView", "chromium-cache");
            set => _cachePath = value;
        }

        /// <summary>Raised when the browser process cannot start (the stand-in's never fails).</summary>
        public static event EventHandler<BrowserProcessFailedEventArgs> BrowserProcessFailed;
    }

    /// <summary>A web view in a Canvas: made by <see cref="Instantiate"/>, ready when <see cref="Initialized"/> fires.</summary>
    public class CanvasWebViewPrefab : MonoBehaviour
    {
        public bool Native2DModeEnabled;
        private readonly System.Threading.Tasks.TaskCompletionSource<bool> _initialized = new System.Threading.Tasks.TaskCompletionSource<bool>();

        public DragMode DragMode { get; set; }

        public System.Threading.Tasks.Task WaitUntilInitialized() => _initialized.Task;

        public IWebView WebView { get; private set; }

        public event EventHandler Initialized;

        public static CanvasWebViewPrefab Instantiate()
            => new GameObject("CanvasWebViewPrefab", typeof(RectTransform), typeof(CanvasWebViewPrefab)).GetComponent<CanvasWebViewPrefab>();

        // The web view comes up on the prefab's first frame, as the native one does some time after instantiation.
        private void Start()
        {
            WebView = new StandInWebView(this);
            Initialized?.Invoke(this, EventArgs.Empty);
            _initialized.TrySetResult(true);
        }

        public void Destroy()
        {
            WebView = null;
            Destroy(gameObject);
        }

        internal sealed class StandInWebView : IWebView
        {
            public StandInWebView(CanvasWebViewPrefab prefab) { Prefab = prefab; }
            public CanvasWebViewPrefab Prefab { get; }
            public string Url { get; private set; }

            public event EventHandler<EventArgs<string>> MessageEmitted;
            /// <summary>What the host posted, for the stand-in of the loaded page's script.</summary>
            public event Action<string> MessagePosted;

            public void LoadUrl(string url)
            {
                Url = url;
                Browser.Open(url);
                ChatPage.Open(this, url);
            }

            public void PostMessage(string message) => MessagePosted?.Invoke(message);

            /// <summary>The page's script sends a message to the host.</summary>
            public void Emit(string message) => MessageEmitted?.Invoke(this, new EventArgs<string>(message));
        }
    }
}
