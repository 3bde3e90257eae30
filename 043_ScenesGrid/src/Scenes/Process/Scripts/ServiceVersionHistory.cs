using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Api.Http.Abstractions;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Pure helpers for the per-node service-version history: how the list endpoint is paged,
    /// how its rows are grouped per node and rendered, and how a read that did not finish
    /// becomes one log line. No Unity, network, or grid state lives here.
    /// </summary>
    public static class ServiceVersionHistory
    {
        /// <summary>
        /// How far back a read looks.
        /// </summary>
        public static readonly TimeSpan ReadWindow = TimeSpan.FromDays(14);

        /// <summary>
        /// How many rows are kept from each page; rows past it mark the read as overfull.
        /// </summary>
        public const int PageSize = 100;

        /// <summary>
        /// Most pages one read asks for. Past this the read stops and
        /// <see cref="ServiceVersionTruncation.MaxPages"/> says so.
        /// </summary>
        public const int MaxPages = 50;

        /// <summary>
        /// Most rows kept from one read. Past this the read stops and
        /// <see cref="ServiceVersionTruncation.MaxEntries"/> says so.
        /// </summary>
        public const int MaxEntries = 5000;

        /// <summary>
        /// How many rows of a node the tag lists before it says "and N more".
        /// </summary>
        public const int MaxRowsShown = 8;

        /// <summary>
        /// Longest a version may be in the tag.
        /// </summary>
        public const int MaxVersionLength = 64;

        /// <summary>
        /// What is appended to a version that was cut short.
        /// </summary>
        public const string Ellipsis = "...";

        /// <summary>
        /// How many times <see cref="MaxVersionLength"/> of text the sanitising reads before it
        /// stops.
        /// </summary>
        public const int ScanFactor = 4;

        /// <summary>
        /// The order the server is asked for: newest first by when a version was first seen.
        /// </summary>
        public const string ServerSort = "-firstSeenAt";

        /// <summary>
        /// The zero-width space the sanitiser writes after every <c>&lt;</c> and every backslash.
        /// </summary>
        private const char TagBreaker = '\u200B';

        /// <summary>The line logged when no grid could be resolved for a read.</summary>
        public const string GridNotResolvedLogLine = "Service version history: grid not resolved";

        /// <summary>How many answer node ids the no-rows line names by hash.</summary>
        public const int SampleNodeHashes = 3;

        /// <summary>The timestamp the read filters on, measured back from <paramref name="now"/>.</summary>
        public static DateTimeOffset RangeStartAt(DateTimeOffset now)
        {
            // With now at noon on a day, the range starts at noon fourteen days earlier; the
            // window is fixed, not a parameter.
            return now - ReadWindow;
        }

        /// <summary>
        /// Every row of the read, or an exception for it.
        /// </summary>
        /// <remarks>
        /// For a caller that wants the read to be all or nothing. Whatever stopped the read is
        /// rethrown with its original stack.
        /// </remarks>
        public static async Task<IReadOnlyList<ServiceVersionViewModel>> ReadAllAsync(
            Func<string, Task<ServiceVersionListViewModel>> readPage,
            int maxPages = MaxPages,
            int maxEntries = MaxEntries)
        {
            // No progress callback and no cancellation token, so every failure, a cancellation
            // included, ends up in pages.Error and is rethrown below.
            ServiceVersionPages pages = await ReadPagesAsync(readPage, maxPages, maxEntries, PageSize, null, default);
            if (pages.Error != null)
            {
                // Capture keeps the stack from inside readPage instead of starting a new one here.
                ExceptionDispatchInfo.Capture(pages.Error).Throw();
            }
            return pages.Items;
        }

        /// <summary>
        /// Reads the listing page by page, following each page's continuation.
        /// </summary>
        /// <remarks>
        /// <paramref name="readPage"/> is given the cursor a page is asked with (<c>null</c> for the
        /// first page). A page without a continuation ends the read, and so does one whose
        /// continuation is a cursor already asked for.
        /// </remarks>
        /// <param name="maxPages">Most pages read before <see cref="ServiceVersionTruncation.MaxPages"/>.</param>
        /// <param name="maxEntries">Most rows kept before <see cref="ServiceVersionTruncation.MaxEntries"/>.</param>
        /// <param name="pageSize">Most rows kept from each page; past it the read is overfull.</param>
        /// <param name="onPage">Called with the rows after each page, so a caller can show what has
        /// arrived while the rest still reads. Never given a row past <paramref name="maxEntries"/>.</param>
        public static async Task<ServiceVersionPages> ReadPagesAsync(
            Func<string, Task<ServiceVersionListViewModel>> readPage,
            int maxPages = MaxPages,
            int maxEntries = MaxEntries,
            int pageSize = PageSize,
            Action<IReadOnlyList<ServiceVersionViewModel>> onPage = null,
            CancellationToken cancellationToken = default)
        {
            if (readPage == null)
            {
                throw new ArgumentNullException(nameof(readPage));
            }

            List<ServiceVersionViewModel> all = new List<ServiceVersionViewModel>();
            // Holds every continuation cursor already followed, so a server that points back to an
            // earlier page ends the read instead of looping until maxPages.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            bool overfull = false;
            string cursor = null;
            // A maxPages of zero or less skips the loop and reports MaxPages with no rows read.
            for (int page = 0; page < maxPages; page++)
            {
                ServiceVersionListViewModel listing;
                try
                {
                    // A null cursor asks for the first page; later pages get the continuation
                    // taken from the page before.
                    listing = await readPage(cursor);
                }
                catch (Exception failure)
                    when (Classify(failure, cancellationToken.IsCancellationRequested) !=
                          ServiceVersionReadFailure.Cancelled)
                {
                    // A cancellation the caller asked for propagates; anything else ends the read
                    // with the rows found so far and what it ran into.
                    return new ServiceVersionPages(all, Overfull(overfull), failure, page);
                }

                // A null listing or null item list counts as an empty page, not a failure; the
                // read still looks for a continuation.
                if (listing?.Items != null)
                {
                    int taken = 0;
                    foreach (ServiceVersionViewModel item in listing.Items)
                    {
                        // Null rows are skipped and do not count toward pageSize.
                        if (item == null)
                        {
                            continue;
                        }
                        // Checked before adding, so with pageSize 100 a page of 150 keeps 100 rows
                        // and sets overfull; a later MaxEntries or MaxPages result replaces that
                        // flag.
                        if (taken == pageSize)
                        {
                            // The page carried more rows than a page may hold; the rest are dropped.
                            overfull = true;
                            break;
                        }
                        all.Add(item);
                        taken++;
                    }
                }

                // Reported before the next page is asked for, so rows are on screen while the rest
                // still reads, and never past maxEntries.
                if (onPage != null)
                {
                    // A copy is handed out each time, so the callback never holds the list this
                    // loop keeps adding to; with maxEntries 5000 and 5040 rows it gets the first
                    // 5000.
                    onPage(all.Count > maxEntries ? all.GetRange(0, maxEntries) : (IReadOnlyList<ServiceVersionViewModel>)all.ToArray());
                }

                // The cursor of the next page, or null once the server has no more.
                string next = RenameSuggestionPanelControl.CursorOf(listing?.NextLink);

                // At the cap with rows still to come, or already past it: the rows are cut to
                // exactly maxEntries and the read is handed back as truncated.
                if (all.Count >= maxEntries && (next != null || all.Count > maxEntries))
                {
                    // With maxEntries 5000 and 5040 rows, the last 40 are removed; page + 1 is the
                    // count of pages read.
                    all.RemoveRange(maxEntries, all.Count - maxEntries);
                    return new ServiceVersionPages(
                        all, ServiceVersionTruncation.MaxEntries, null, page + 1);
                }

                // No continuation, or one already asked for, ends the read.
                if (next == null || !seen.Add(next))
                {
                    // Reaching here with exactly maxEntries rows and no continuation is a complete
                    // read, not a truncated one.
                    return new ServiceVersionPages(all, Overfull(overfull), null, page + 1);
                }
                cursor = next;
            }

            // The page cap was reached and more pages were waiting.
            return new ServiceVersionPages(all, ServiceVersionTruncation.MaxPages, null, Math.Max(0, maxPages));
        }

        /// <summary>
        /// Turns the dropped-rows flag into the truncation reported when the read ends for any
        /// reason other than a cap.
        /// </summary>
        private static ServiceVersionTruncation Overfull(bool overfull)
        {
            return overfull
                ? ServiceVersionTruncation.PageItems
                : ServiceVersionTruncation.None;
        }

        /// <summary>The single line a finished read is reported on, so the size of a read is never lost.</summary>
        public static string ReadLogLine(int rows, int nodes, int pages)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "Service version history: read {0} rows for {1} nodes in {2} pages",
                rows, nodes, pages);
        }

        /// <summary>
        /// The line that says a read which answered had no rows for the node that was shown.
        /// </summary>
        /// <remarks>
        /// Names the node by <see cref="NodeIdHash"/> only, and, when the answer carried node ids,
        /// the hashes of the first few of them, so a mismatch between ids can be seen without
        /// quoting any id.
        /// </remarks>
        public static string NoRowsLogLine(string nodeId, int nodes, IEnumerable<string> answerNodeIds)
        {
            // Only the first SampleNodeHashes ids are hashed, so a large answer adds at most three
            // hashes to the line.
            List<string> probed = (answerNodeIds ?? Enumerable.Empty<string>())
                .Take(SampleNodeHashes)
                .Select(NodeIdHash)
                .ToList();
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "Service version history: no rows for this node ({0} nodes in the answer); node id hash {1}",
                nodes, NodeIdHash(nodeId));
            return probed.Count == 0
                ? line
                : line + "; answer node id hashes " + string.Join(", ", probed);
        }

        /// <summary>
        /// How a grid node id is recorded in the log - its first four SHA-256 bytes, lower-case
        /// hex, so two lines about the same node hash to the same value.
        /// </summary>
        public static string NodeIdHash(string nodeId)
        {
            // A null id hashes like an empty one, so both log the same value.
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(Encoding.UTF8.GetBytes(nodeId ?? string.Empty));
                var hex = new StringBuilder(8);
                // Four bytes give eight hex characters; short enough for a log line, and the same
                // id always gives the same text.
                for (int i = 0; i < 4; i++)
                {
                    hex.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// The line for a read that hit one of its caps. Null for none - a finished read is
        /// reported by <see cref="ReadLogLine"/>.
        /// </summary>
        public static string TruncationLogLine(ServiceVersionTruncation truncation)
        {
            switch (truncation)
            {
                case ServiceVersionTruncation.MaxPages:
                    // The line names the default cap, not whatever maxPages a caller passed to
                    // ReadPagesAsync.
                    return "Service version history: read stopped at the " + MaxPages
                        .ToString(CultureInfo.InvariantCulture) + "-page cap";
                case ServiceVersionTruncation.MaxEntries:
                    return "Service version history: read stopped at the " + MaxEntries
                        .ToString(CultureInfo.InvariantCulture) + "-entry cap";
                case ServiceVersionTruncation.PageItems:
                    return "Service version history: read dropped rows past the " + PageSize
                        .ToString(CultureInfo.InvariantCulture) + "-per-page cap";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether versions may be shown at all - not while a replay is being applied, and not
        /// without a grid or a node.
        /// </summary>
        public static bool ShouldShow(bool isApplyingReplay, Guid grid, string nodeId)
        {
            // Guid.Empty counts as no grid.
            return !isApplyingReplay && grid != Guid.Empty && !string.IsNullOrEmpty(nodeId);
        }

        /// <summary>
        /// Node id to that node's versions, in the order <see cref="ForNode"/> gives them.
        /// </summary>
        /// <remarks>
        /// Ids are matched exactly. No rows is an empty lookup, never an error.
        /// </remarks>
        public static IReadOnlyDictionary<string, IReadOnlyList<ServiceVersionViewModel>> GroupByNode(
            IEnumerable<ServiceVersionViewModel> all)
        {
            var grouped = new Dictionary<string, IReadOnlyList<ServiceVersionViewModel>>(StringComparer.Ordinal);
            if (all == null)
            {
                return grouped;
            }

            foreach (IGrouping<string, ServiceVersionViewModel> byNode
                     in all.Where(v => v != null && !string.IsNullOrEmpty(NodeOf(v))).GroupBy(NodeOf, StringComparer.Ordinal))
            {
                grouped[byNode.Key] = ForNode(byNode, byNode.Key);
            }
            return grouped;
        }

        public static string NodeOf(ServiceVersionViewModel v)
        {
            return v?.NodeId;
        }

        /// <summary>
        /// Whether the row is marked as the version its node runs now.
        /// </summary>
        public static bool IsCurrent(ServiceVersionViewModel v)
        {
            return v?.Current == true;
        }

        /// <summary>
        /// One node's rows in the order the tag prints them: rows with a first-seen time first,
        /// newest first seen, then newest last seen.
        /// </summary>
        public static IReadOnlyList<ServiceVersionViewModel> ForNode(
            IEnumerable<ServiceVersionViewModel> all,
            string nodeId)
        {
            if (all == null || string.IsNullOrEmpty(nodeId))
            {
                return Array.Empty<ServiceVersionViewModel>();
            }

            return all
                .Where(v => v != null && string.Equals(NodeOf(v), nodeId, StringComparison.Ordinal))
                .OrderBy(v => v.FirstSeenAt.HasValue ? 0 : 1)
                .ThenByDescending(v => v.FirstSeenAt ?? DateTimeOffset.MinValue)
                .ThenByDescending(v => v.LastSeenAt ?? DateTimeOffset.MinValue)
                .ToList();
        }

        /// <summary>
        /// The body written into a grid node's tag - a header, up to <paramref name="maxRows"/>
        /// versions, a count of the rest, and a note when the history may be incomplete.
        /// </summary>
        public static string Format(
            IReadOnlyList<ServiceVersionViewModel> versions,
            Func<DateTimeOffset, DateTimeOffset> toDisplayTime = null,
            int maxRows = MaxRowsShown,
            bool incomplete = false)
        {
            int count = versions != null ? versions.Count : 0;
            // An empty list still gets a header and the missing-versions note when the read was
            // incomplete, so a truncated read never looks blank.
            if (count == 0 && !incomplete)
            {
                return string.Empty;
            }

            toDisplayTime = toDisplayTime ?? (t => t.ToLocalTime());
            var lines = new StringBuilder();
            lines.AppendLine("<b>Versions</b>");

            // A negative maxRows shows no rows, and every row is then counted in "and N more".
            int shown = Math.Min(count, Math.Max(0, maxRows));
            for (int i = 0; i < shown; i++)
            {
                lines.AppendLine("  " + Row(versions[i], toDisplayTime));
            }

            if (count > shown)
            {
                lines.AppendLine("  " + string.Format(CultureInfo.InvariantCulture, "... and {0} more", count - shown));
            }

            if (incomplete)
            {
                lines.AppendLine("  Older versions may be missing");
            }
            return lines.ToString();
        }

        public static string Row(ServiceVersionViewModel v, Func<DateTimeOffset, DateTimeOffset> toDisplayTime)
        {
            string version = SafeText(v?.Version);
            // Checked after sanitising, so a version made only of control characters or spaces
            // also shows as "(no version)".
            var line = new StringBuilder(version.Length == 0 ? "(no version)" : version);
            if (v != null)
            {
                if (v.FirstSeenAt.HasValue)
                {
                    line.Append("  ");
                    // Marks a first-seen time that was clamped to the start of the read window, so
                    // the version may be older than the date shown.
                    if (v.FirstSeenAtRangeStart == true)
                    {
                        line.Append("on or before ");
                    }
                    // The format uses the invariant culture, so the date reads the same under
                    // every locale.
                    line.Append(toDisplayTime(v.FirstSeenAt.Value).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                }
            }

            if (IsCurrent(v))
            {
                line.Append("  ").Append("(current)");
            }
            return line.ToString();
        }

        /// <summary>
        /// A version made safe to write into the tag: control, format and line or paragraph
        /// separator characters removed, length capped with <see cref="Ellipsis"/>, and a
        /// zero-width space written after every <c>&lt;</c> and every backslash so neither is read
        /// as markup or an escape.
        /// </summary>
        public static string SafeText(string text, int maxLength = MaxVersionLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Only as much input as could fill the cap is read.
            int scanLimit = Math.Max(0, maxLength) * ScanFactor;
            bool truncated = text.Length > scanLimit;
            if (truncated)
            {
                int cut = scanLimit;
                // Cutting between a surrogate pair would leave half a character, so the cut moves
                // back one.
                if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
                {
                    cut--;
                }
                text = text.Substring(0, cut);
            }

            var cleaned = new StringBuilder(Math.Min(text.Length, scanLimit));
            foreach (char c in text)
            {
                UnicodeCategory category = char.GetUnicodeCategory(c);
                if (category == UnicodeCategory.Control
                    || category == UnicodeCategory.Format
                    || category == UnicodeCategory.LineSeparator
                    || category == UnicodeCategory.ParagraphSeparator)
                {
                    continue;
                }
                cleaned.Append(c);
            }

            string safe = cleaned.ToString().Trim();
            // Input cut by the scan limit always gets the ellipsis, even when cleaning shrank it
            // below maxLength.
            if (safe.Length > maxLength || truncated)
            {
                // With a cap of 64 this keeps 61 characters plus the three-character ellipsis; a
                // cap of three or less leaves only the ellipsis.
                int keep = Math.Min(safe.Length, Math.Max(0, maxLength - Ellipsis.Length));
                if (keep > 0 && char.IsHighSurrogate(safe[keep - 1]))
                {
                    keep--;
                }
                safe = safe.Substring(0, keep).TrimEnd() + Ellipsis;
            }

            // Each replacement writes the breaker after the character it guards, so neither pass
            // produces input for the other.
            return safe.Replace("<", "<" + TagBreaker).Replace("\\", "\\" + TagBreaker);
        }

        /// <summary>
        /// Classifies one read's failure - a cancellation the caller asked for, a refusal by the
        /// server, or any other failure. A cancellation the caller did not ask for is a failure.
        /// </summary>
        public static ServiceVersionReadFailure Classify(Exception error, bool cancelledByUs = false)
        {
            if (error == null)
            {
                return ServiceVersionReadFailure.None;
            }
            if (IsCancellation(error))
            {
                // The same cancellation is Cancelled or Failed depending only on whether the
                // caller's token was set.
                return cancelledByUs ? ServiceVersionReadFailure.Cancelled : ServiceVersionReadFailure.Failed;
            }
            int? status = StatusOf(error);
            // 401, 403 and 404 mean the server refused; every other status, or none, is a failure.
            return status is 401 or 403 or 404 ? ServiceVersionReadFailure.Refused : ServiceVersionReadFailure.Failed;
        }

        /// <summary>
        /// The log line for a read that was refused or failed, or null for one that finished or
        /// was cancelled by the caller.
        /// </summary>
        /// <remarks>
        /// For a timeout or an unasked-for cancellation, <paramref name="elapsed"/> and
        /// <paramref name="readTimeout"/> are added to the line when given.
        /// </remarks>
        public static string LogLine(
            Exception error,
            bool cancelledByUs = false,
            TimeSpan? elapsed = default,
            TimeSpan? readTimeout = default)
        {
            ServiceVersionReadFailure kind = Classify(error, cancelledByUs);
            if (kind == ServiceVersionReadFailure.None || kind == ServiceVersionReadFailure.Cancelled)
            {
                return null;
            }

            string what = kind == ServiceVersionReadFailure.Refused ? "refused" : "failed";
            int? status = StatusOf(error);
            string detail;
            if (status != null)
            {
                // A status code takes priority over a timeout when an error carries both.
                detail = "status " + status.Value.ToString(CultureInfo.InvariantCulture);
            }
            else if (IsCancellation(error) || IsTimeout(error))
            {
                // A cancellation the caller did not ask for is reported as a timeout, with how long
                // the read ran and what it was allowed.
                detail = "timeout (" + Outermost(error).GetType().Name + ")";
                if (elapsed != null)
                {
                    detail += " after " + Seconds(elapsed.Value) + " s";
                }
                if (readTimeout != null)
                {
                    detail += ", read timeout " + Seconds(readTimeout.Value) + " s";
                }
            }
            else
            {
                // Names the deepest cause, since wrappers such as an aggregate with one member say
                // little.
                detail = Innermost(error).GetType().Name;
            }
            return "Service version history: read " + what + ", " + detail;
        }

        /// <summary>Whole seconds, never negative.</summary>
        private static string Seconds(TimeSpan span)
        {
            // Rounds half away from zero, so 2.5 s logs as 3.
            return Math.Round(Math.Max(0d, span.TotalSeconds), MidpointRounding.AwayFromZero)
                .ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether the error is a <see cref="TimeoutException"/>, or wraps one through its inner
        /// exceptions; an aggregate counts only when all of its members do.
        /// </summary>
        private static bool IsTimeout(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current is TimeoutException)
                {
                    return true;
                }
                if (current is AggregateException aggregate)
                {
                    // An aggregate ends the walk, since an aggregate's InnerException is only its
                    // first member.
                    return aggregate.InnerExceptions.Count > 0
                        && aggregate.InnerExceptions.All(IsTimeout);
                }
            }
            return false;
        }

        /// <summary>
        /// The error with single-member <c>AggregateException</c> wrappers taken off. A wrapper
        /// with several inner exceptions is named as what it is.
        /// </summary>
        private static Exception Outermost(Exception error)
        {
            Exception current = error;
            while (current is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
            {
                current = aggregate.InnerExceptions[0];
            }
            return current;
        }

        /// <summary>
        /// The status code of the first <see cref="ApiException"/> in the error's chain, searched
        /// depth first through every member of an aggregate; null when there is none.
        /// </summary>
        public static int? StatusOf(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current is AggregateException aggregate)
                {
                    foreach (Exception member in aggregate.InnerExceptions)
                    {
                        int? status = StatusOf(member);
                        if (status != null)
                        {
                            return status;
                        }
                    }
                    // An aggregate ends the search whether or not a member had a status; its
                    // InnerException is not followed again.
                    return null;
                }
                if (current is ApiException api)
                {
                    return api.StatusCode;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the error is a cancellation, or an aggregate whose members all are.
        /// </summary>
        private static bool IsCancellation(Exception error)
        {
            if (error is OperationCanceledException)
            {
                return true;
            }
            return error is AggregateException aggregate
                && aggregate.InnerExceptions.Count > 0
                && aggregate.InnerExceptions.All(IsCancellation);
        }

        private static Exception Innermost(Exception error)
        {
            Exception current = error;
            while (true)
            {
                if (current is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
                {
                    current = aggregate.InnerExceptions[0];
                }
                else if (current is AggregateException || current.InnerException == null)
                {
                    return current;
                }
                else
                {
                    current = current.InnerException;
                }
            }
        }
    }
}
