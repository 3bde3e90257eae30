using System;
using System.Threading;
using System.Threading.Tasks;

using IF.Auth.Abstractions;
using IF.Unity.Authentication.Scripts;
using IF.Unity.Threading.Tasks.Scripts;

using UnityEngine;

using Vuplex.WebView;

namespace IF.Unity.Authentication.WebView
{
    /// <summary>
    /// <see cref="IAuthChallengeHandler"/> that completes the authorize challenge inside an
    /// in-app Vuplex WebView hosted in a RectTransform container. The final loopback redirect
    /// is captured by <see cref="LoopbackRedirectListener"/> and returned to the caller.
    ///
    /// Wiring (Unity editor):
    /// 1. Add an <see cref="EmbeddedBrowserHostControl"/> to a GameObject and assign its <c>Host</c> —
    ///    any (inactive) RectTransform container: full-screen modal or a panel in your UI.
    /// 2. Construct this handler with that control's Host + a <see cref="UIThreadRunner"/>.
    /// </summary>
    public class EmbeddedBrowserChallengeHandler : IAuthChallengeHandler
    {
        readonly UIThreadRunner _ui;
        readonly RectTransform _host;
        readonly Action<string> _log;

        public EmbeddedBrowserChallengeHandler(UIThreadRunner ui, RectTransform host, Action<string> log = null)
        {
            // Unity objects overload the bool conversion, so this also rejects a destroyed runner,
            // not just null.
            if (!ui)
                throw new InvalidOperationException("Embedded browser sign-in requires a UIThreadRunner in the scene.");
            _ui = ui;

            if (!host)
                throw new InvalidOperationException("Embedded browser sign-in requires a host container (EmbeddedBrowserHostControl.Host).");
            _host = host;
            _log = log;
        }

        public async Task<Uri> HandleChallengeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        {
            _log?.Invoke(authorizationUri.ToString());

            // Declared outside the try so the finally block can destroy whatever the UI callback
            // created, even when capture fails or is cancelled.
            CanvasWebViewPrefab prefab = null;
            try
            {
                return await LoopbackRedirectListener.CaptureAsync(
                    redirectUri,
                    () => RunOnUiAsync(() =>
                    {
                        // The container is expected to start inactive; the browser stays hidden
                        // until sign-in begins.
                        _host.gameObject.SetActive(true);
                        prefab = CanvasWebViewPrefab.Instantiate();
                        // Native 2D mode renders the page as a native overlay positioned over the
                        // panel's rect.
                        prefab.Native2DModeEnabled = true;
                        var panel = (RectTransform)prefab.transform;
                        panel.SetParent(_host, worldPositionStays: false);
                        // Stretch anchors with zero offsets make the panel fill the host exactly.
                        panel.anchorMin = Vector2.zero;
                        panel.anchorMax = Vector2.one;
                        panel.offsetMin = Vector2.zero;
                        panel.offsetMax = Vector2.zero;
                        panel.localScale = Vector3.one;
                        panel.gameObject.name = "EmbeddedSignInWebView";
                        // The web view is not usable until Initialized fires, so the page load
                        // waits for that event.
                        prefab.Initialized += (_, __) => prefab.WebView.LoadUrl(authorizationUri.ToString());
                    }),
                    cancellationToken);
            }
            finally
            {
                // Tear the WebView down on the UI thread.
                await RunOnUiAsync(() =>
                {
                    // Null when capture ended before the UI callback ran.
                    if (prefab != null)
                    {
                        try { prefab.Destroy(); } catch { /* already torn down — fine */ }
                    }
                });
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the Unity main thread. The returned <see cref="Task"/>
        /// completes once the action has finished; exceptions thrown by the action propagate to it.
        /// </summary>
        Task RunOnUiAsync(Action action)
        {
            // Continuations run asynchronously so awaiting code does not resume inline on the
            // Unity main thread inside Execute.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            _ui.Execute(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }
    }
}
