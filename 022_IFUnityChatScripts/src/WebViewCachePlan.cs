using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IF.Unity.Chat.Scripts
{
    /// <summary>
    /// Which Chromium cache directory this run should use, and the directories
    /// it should first sweep away.
    ///
    /// Only one instance uses the shared cache. When another instance is
    /// running, this one takes a directory of its own, named after its
    /// process id. Such directories left by processes that have exited are
    /// swept.
    /// </summary>
    public sealed class WebViewCachePlan
    {
        WebViewCachePlan(string cachePath, bool isIsolated, IReadOnlyList<string> directoriesToDelete, string explanation)
        {
            CachePath = cachePath;
            IsIsolated = isIsolated;
            DirectoriesToDelete = directoriesToDelete;
            Explanation = explanation;
        }

        /// Directory CEF should be pointed at.
        public string CachePath { get; }

        /// True when this instance is using its own directory rather than
        /// the shared one.
        public bool IsIsolated { get; }

        /// Directories left behind by instances that have exited.
        public IReadOnlyList<string> DirectoriesToDelete { get; }

        /// What this instance reports about what it is using.
        public string Explanation { get; }

        /// <summary>
        /// Prepares the plan. The live-set lookup is injected rather than read
        /// here, so the decision can be tested without running other processes.
        /// </summary>
        /// <param name="defaultCachePath">The default cache path.</param>
        /// <param name="otherInstanceRunning">
        /// Whether another instance is already running.</param>
        /// <param name="processId">This process's id.</param>
        /// <param name="existingDirectories">
        /// Sibling directories already present. Null records "not looked for".</param>
        /// <param name="livePids">Process ids of running processes.</param>
        public static WebViewCachePlan For(
            string defaultCachePath,
            bool otherInstanceRunning,
            int processId,
            IEnumerable<string>? existingDirectories = null,
            IEnumerable<int>? livePids = null)
        {
            // With no default path there is nothing to derive a sibling name from, so nothing is
            // isolated or swept.
            if (string.IsNullOrWhiteSpace(defaultCachePath))
            {
                return new WebViewCachePlan(
                    defaultCachePath,
                    isIsolated: false,
                    directoriesToDelete: new string[0],
                    explanation: "Chromium cache: left as configured (no default path reported).");
            }

            // Trailing separators are stripped so that "cache/" gives "cache-1234" and not
            // "cache/-1234", a folder inside the shared one.
            var shared = defaultCachePath.TrimEnd('/', '\\');
            // The sweep is planned whether or not this instance is isolated; stale directories
            // from exited processes are removed either way.
            var sweep  = Abandoned(shared, processId, existingDirectories, livePids);

            if (!otherInstanceRunning)
                return new WebViewCachePlan(
                    defaultCachePath,
                    isIsolated: false,
                    directoriesToDelete: sweep,
                    explanation: "Chromium cache: " + defaultCachePath + Swept(sweep));

            // Invariant culture keeps the process id as plain digits, matching how Abandoned
            // parses the suffix back.
            var own = shared + "-" + processId.ToString(CultureInfo.InvariantCulture);

            return new WebViewCachePlan(
                own,
                isIsolated: true,
                directoriesToDelete: sweep,
                explanation:
                    "Chromium cache: another instance of this application is running, so this " +
                    "one uses " + own + " rather than fighting it for " + shared + ". Close the other instance to " +
                    "share a warm cache." + Swept(sweep));
        }

        static string Swept(IReadOnlyList<string> sweep)
        {
            return sweep.Count == 0 ? ""
                : " Removing " + sweep.Count + " directory(ies) left by processes that have exited.";
        }

        /// <summary>
        /// Sibling directories left behind by processes which have exited.
        ///
        /// Never <paramref name="processId"/>'s own, and never one whose
        /// process is still alive.
        /// </summary>
        static IReadOnlyList<string> Abandoned(
            string shared,
            int processId,
            IEnumerable<string>? existingDirectories,
            IEnumerable<int>? livePids)
        {
            // Null means the siblings were never listed, so nothing is swept and no directory is
            // assumed abandoned.
            if (existingDirectories == null) return new string[0];

            // With no live pids given, every sibling except this process's own counts as
            // abandoned.
            var live   = new HashSet<int>(livePids ?? Enumerable.Empty<int>());
            // Only the file name is compared, so the listed directories may use any parent path
            // form.
            var prefix = Path.GetFileName(shared) + "-";
            var sweep  = new List<string>();

            foreach (var directory in existingDirectories)
            {
                if (string.IsNullOrWhiteSpace(directory)) continue;

                var name = Path.GetFileName(directory.TrimEnd('/', '\\'));

                if (name == null || !name.StartsWith(prefix, StringComparison.Ordinal)) continue;

                // NumberStyles.None accepts only digits: "cache-12a" or "cache--5" are never
                // swept, which keeps unrelated folders that share the prefix.
                if (!int.TryParse(name.Substring(prefix.Length),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var owner)) continue;

                // Its own directory is never swept, even when this process id is missing from the
                // live set.
                if (owner == processId) continue;
                // A reused pid held by a live process keeps that directory, so a live instance's
                // cache is never deleted.
                if (live.Contains(owner)) continue;

                sweep.Add(directory);
            }

            return sweep;
        }
    }
}
