using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IF.Unity.Chat.Scripts;
using UnityEngine;
using Vuplex.WebView;
using Debug = UnityEngine.Debug;

namespace IF.Unity.Chat.VuplexBridge.Scripts
{
    /// <summary>
    /// Configures the Vuplex WebView browser process before it starts.
    ///
    /// Reports a browser process that fails to start, removes cache
    /// directories left behind by earlier runs, and moves the Chromium cache
    /// to a directory of its own when the plan calls for isolation, such as
    /// when another instance of this application is running.
    /// </summary>
    public static class VuplexBrowserBootstrap
    {
        /// <summary>
        /// Runs before the first scene loads, so the cache path is set before any WebView starts
        /// the browser process.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Configure()
        {
            // Subscribed before the cache work, so a start failure is reported even when planning
            // throws.
            StandaloneWebView.BrowserProcessFailed += (_, args) => Debug.LogError("[3D WebView] The chat browser failed to start, so the chat window will be empty. The usual cause is another instance of this application holding the Chromium cache directory. Message: " + args.ErrorMessage);

            try
            {
                var process = Process.GetCurrentProcess();
                // Deciding what to delete and where to cache is left to WebViewCachePlan; this
                // method only carries the plan out.
                var plan = WebViewCachePlan.For(
                    StandaloneWebView.CachePath,
                    OtherInstanceRunning(process),
                    process.Id,
                    SiblingDirectories(StandaloneWebView.CachePath),
                    Process.GetProcesses().Select(p => p.Id)
                );

                // Best effort: a directory still in use stays behind.
                foreach (var directory in plan.DirectoriesToDelete)
                {
                    try
                    {
                        // A delete failure on one directory is logged and the rest are still
                        // tried.
                        Directory.Delete(directory, recursive: true);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[3D WebView] Could not remove abandoned cache " + directory + ": " + e.Message);
                    }
                }

                if (plan.IsIsolated)
                {
                    StandaloneWebView.CachePath = plan.CachePath;
                    Debug.LogWarning("<color=#888888>[3D WebView]</color> " + plan.Explanation);
                }
                else
                {
                    Debug.Log("<color=#888888>[3D WebView]</color> " + plan.Explanation);
                }
            }
            catch (Exception e)
            {
                // Any failure keeps the default cache path, so the browser still starts, possibly
                // into the conflict reported above.
                Debug.LogWarning("[3D WebView] Could not settle the Chromium cache directory, continuing with the default: " + e.Message);
            }
        }

        /// <summary>
        /// Whether any other copy of this process is running.
        ///
        /// Errs towards isolating: an unreadable answer is treated as another
        /// instance present.
        /// </summary>
        private static bool OtherInstanceRunning(Process me)
        {
            try
            {
                // Matching by process name finds other copies of this executable; the current
                // process is excluded by id.
                return Process.GetProcessesByName(me.ProcessName).Any(p => p.Id != me.Id);
            }
            catch
            {
                // Reading other processes can throw, for example for lack of rights; isolating
                // then is the safer choice.
                return true;
            }
        }

        /// <summary>
        /// The directories sitting next to the preferred cache directory.
        /// </summary>
        private static string[] SiblingDirectories(string cachePath)
        {
            if (string.IsNullOrWhiteSpace(cachePath))
            {
                return new string[0];
            }

            // Trailing separators are trimmed first, as GetDirectoryName of a path ending in a
            // slash returns the path itself.
            var parent = Path.GetDirectoryName(cachePath.TrimEnd('/', '\\'));
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
            {
                return new string[0];
            }

            return Directory.GetDirectories(parent);
        }
    }
}
