using System;
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Diagnostics.Scripts;

namespace Scenes.Grid.Scripts.Table
{
    /// <summary>
    /// The rows behind the Senders tab: what is calling the selected node, one row
    /// per caller, ranked worst first.
    ///
    /// Kept free of Unity so the rules can be tested on their own; the provider
    /// does the throttled reading on top.
    /// </summary>
    public static class PhantomSenders
    {
        /// <summary>
        /// True when <paramref name="standing"/> describes a queue or topic. The
        /// published value wins; without one, the tags after the first are scanned
        /// for a no-consumer marker.
        /// </summary>
        public static bool IsQueue(PhantomStanding standing, string[] tags)
        {
            // A published standing decides even when the tags would say otherwise.
            if (standing != null)
                return standing.IsQueue;
            // Tag zero is the facility key, so only the tags after it are checked for a marker.
            return tags != null
                && tags.Skip(1).Any(t => t == "no-consumer" || t == "not-consuming"
                                         || t == "unread");
        }

        /// <summary>
        /// Every caller row for the selected node: its own reading (when
        /// <paramref name="includeOwn"/> is set) plus the readings of the keys it
        /// consumes. Rows for <paramref name="selfKey"/> itself are left out, rows
        /// for the same node are merged, and failed calls are listed newest first.
        /// </summary>
        public static PhantomCallers Read(
            IPhantomCallerSource source, string selfKey, System.Collections.Generic.IReadOnlyList<string> consumedKeys, bool includeOwn = true)
        {
            // A null consumedKeys list is allowed and reads as no dependencies; only the source is
            // required.
            if (source == null) throw new ArgumentNullException(nameof(source));

            // Empty keys, the node's own key and repeats are dropped, so no key is read twice.
            var dependencies = consumedKeys == null
                ? new List<string>()
                : consumedKeys.Where(k => !string.IsNullOrEmpty(k) && k != selfKey)
                              .Distinct()
                              .ToList();

            // The node's own reading is fetched only when it is asked for.
            var own = includeOwn
                ? source.Read(selfKey)
                : new PhantomCallers(true, null, null, 0, TimeSpan.Zero);

            // With nothing consumed, the own reading comes back as is, without merging or
            // re-ranking.
            if (dependencies.Count == 0)
                return own;

            var readings = dependencies.Select(source.Read).ToList();
            // A consumer key's own reading is left out of the rows, so only its dependencies name
            // its callers.
            if (includeOwn && !global::Scenes.Grid.Scenes.Process.Scripts.Phantom.PhantomPresentation.IsConsumerKey(selfKey))
                readings.Insert(0, own);

            // Rows are grouped by key with ordinal comparison, so keys differing only in case stay
            // separate.
            var rows = readings
                .SelectMany(r => r.Callers)
                .Where(c => c.NodeKey != selfKey)
                .GroupBy(c => c.NodeKey, StringComparer.Ordinal)
                .Select(Merge)
                .ToList();
            // Sorting once here gives the order that SteadyOrder may then hold still.
            rows.Sort(WorstFirst);

            // Failed calls, newest first by when the span ended.
            var errors = readings
                .SelectMany(r => r.FailedCalls)
                .Where(f => f.CallerKey != selfKey)
                .OrderByDescending(f => f.Span?.EndTime)
                .ToList();

            // Known if the own reading was known or any row survived; dropped counts add up, and
            // the widest watched window wins.
            return new PhantomCallers(
                own.Known || rows.Count > 0,
                rows,
                errors,
                readings.Sum(r => r.Dropped),
                readings.Max(r => r.Watched));
        }

        /// <summary>
        /// A service that runs twice appears twice; one row with the two added is
        /// the truer reading.
        /// </summary>
        private static PhantomCaller Merge(IGrouping<string, PhantomCaller> rows)
        {
            // The row with the most recent call gives the name and instance.
            var first = rows.OrderBy(r => r.SinceLastCall).First();
            // Rates add across instances, but the p95 wait takes the worst, since percentiles
            // cannot be summed.
            return new PhantomCaller(
                rows.Key, first.Name, first.Instance,
                rows.Sum(r => r.CallsPerMinute),
                rows.Sum(r => r.FailedPerMinute),
                rows.Max(r => r.WaitP95Ms),
                first.SinceLastCall);
        }

        /// <summary>
        /// Worst first: failures, then the slowest p95 wait, then how hot, then
        /// name and key. Otherwise the hottest caller would mask a caller whose
        /// answer is coming back wrong or slow.
        /// </summary>
        private static int WorstFirst(PhantomCaller a, PhantomCaller b)
        {
            // Each comparison takes b against a so that larger values sort first.
            int byFailures = b.FailedPerMinute.CompareTo(a.FailedPerMinute);
            if (byFailures != 0) return byFailures;
            // A missing p95 counts as -1, so rows without a wait sort below any measured wait,
            // even 0 ms.
            double aWait = a.WaitP95Ms ?? -1;
            double bWait = b.WaitP95Ms ?? -1;
            int byWait = bWait.CompareTo(aWait);
            if (byWait != 0) return byWait;
            int byCalls = b.CallsPerMinute.CompareTo(a.CallsPerMinute);
            if (byCalls != 0) return byCalls;
            // Name then key makes the order total, so equal rows never swap between refreshes.
            int byName = string.CompareOrdinal(a.Name, b.Name);
            return byName != 0 ? byName : string.CompareOrdinal(a.NodeKey, b.NodeKey);
        }
    }
}
