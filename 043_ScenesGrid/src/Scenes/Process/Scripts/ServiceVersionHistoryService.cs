using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.App.Http.Api.Client;
using IF.Unity.APM.ResourceAffinity.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// Makes the node panel's "Version history" section one read per grid, not one per
    /// click.
    ///
    /// The first panel a grid shows starts one read for that grid. A panel opened while it
    /// is still reading is queued for the answer. A panel opened after it finished does not
    /// read again until the answer is older than the maximum age. Switching grids does not
    /// cancel a read.
    /// </summary>
    public sealed class ServiceVersionHistoryService
    {
        /// <summary>
        /// An answer younger than this is served from the cache; a panel opened inside the window
        /// does not start a read.
        /// </summary>
        public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromSeconds(60);
        /// <summary>
        /// After a failed or refused read, the cache waits this long before the next panel may read
        /// again.
        /// </summary>
        public static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromSeconds(15);

        /// The longest one read may run; a read that passes it is reported and dropped so
        /// the next panel reads again instead of spinning forever.
        public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Reads one page of the grid's history from rangeStart; cursor carries the position
        /// between pages.
        /// </summary>
        public delegate Task<ServiceVersionListViewModel> PageReader(
            Guid grid, DateTimeOffset rangeStart, string cursor, CancellationToken cancellationToken);

        private static readonly IReadOnlyList<ServiceVersionViewModel> None =
            Array.Empty<ServiceVersionViewModel>();

        private readonly IGridAffinity _grid;
        private readonly PageReader _readPage;
        private readonly Func<DateTimeOffset> _now;
        private readonly Action<string> _logInfo;
        private readonly Action<string> _logWarning;
        private readonly ServiceVersionHistoryCache _cache;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        /// <summary>
        /// Panels waiting for the current read, answered once when it completes.
        /// </summary>
        private readonly List<Action> _waiting = new List<Action>();

        /// <summary>
        /// Reset whenever a resolved grid is seen, so the next unresolved spell logs once more.
        /// </summary>
        private bool _gridUnresolvedLogged;

        /// Naming a node with no rows is information once per answer, not once per panel.
        private int _noRowsAnswer = -1;
        /// <summary>
        /// Ordinal, so node ids differing only in case are logged separately.
        /// </summary>
        private readonly HashSet<string> _noRowsLogged = new HashSet<string>(StringComparer.Ordinal);

        public ServiceVersionHistoryService(
            IGridAffinity grid,
            PageReader readPage,
            Func<DateTimeOffset> now,
            Action<string> logInfo,
            Action<string> logWarning,
            TimeSpan? maxAge = null,
            TimeSpan? retryAfter = null,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
            _readPage = readPage ?? throw new ArgumentNullException(nameof(readPage));
            // Defaults keep the service usable with only a grid and a reader supplied.
            _now = now ?? (() => DateTimeOffset.UtcNow);
            _logInfo = logInfo ?? (_ => { });
            _logWarning = logWarning ?? (_ => { });
            _cache = new ServiceVersionHistoryCache(maxAge ?? DefaultMaxAge, retryAfter ?? DefaultRetryAfter);
            _delay = delay ?? ((wait, token) => Task.Delay(wait, token));
        }

        public ServiceVersionHistoryCache Cache => _cache;

        /// <summary>
        /// The "Version history" section the panel shows, answering right away, and marked
        /// incomplete when the grid's cached answer is.
        /// </summary>
        public string SectionFor(string nodeId, bool isApplyingReplay, Action whenRead, CancellationToken cancellationToken)
        {
            // Runs first so a read it starts is already reflected in the cache's incomplete flag
            // below.
            var versions = VersionsFor(nodeId, isApplyingReplay, whenRead, cancellationToken);
            var scope = _grid.GridSecondaryId;
            var incomplete = ServiceVersionHistory.ShouldShow(isApplyingReplay, scope, nodeId)
                             && _cache.IsIncomplete(scope);

            // Shows at most 8 versions.
            return ServiceVersionHistory.Format(versions, toDisplayTime: null, 8, incomplete);
        }

        /// <summary>
        /// The versions the panel shows for a node, with a read when the grid needs one.
        /// `whenRead` (optional) is invoked once when this read completes, for a panel to
        /// ask again then instead of polling.
        /// </summary>
        public IReadOnlyList<ServiceVersionViewModel> VersionsFor(
            string nodeId, bool isApplyingReplay, Action whenRead, CancellationToken cancellationToken)
        {
            var grid = _grid.GridSecondaryId;
            // An unresolved grid still reaches ShouldShow, which decides whether anything is shown
            // for it.
            if (grid == Guid.Empty)
            {
                // Once per grid change, not once per panel.
                if (!isApplyingReplay && !_gridUnresolvedLogged)
                {
                    _gridUnresolvedLogged = true;
                    _logInfo("Service version history: grid not resolved");
                }
            }
            else
            {
                _gridUnresolvedLogged = false;
            }

            if (!ServiceVersionHistory.ShouldShow(isApplyingReplay, grid, nodeId))
            {
                return None;
            }

            // NeedsRead is false while a read is in flight or the answer is fresh, so concurrent
            // panels share one read.
            if (_cache.NeedsRead(grid, _now()))
            {
                var generation = _cache.BeginRead(grid);
                // Not awaited; the panel gets the cached versions now and hears through whenRead
                // later.
                _ = ReadAsync(grid, generation, cancellationToken);
            }

            // Only queued while a read runs; a panel asking when idle already has the current
            // answer. Contains keeps one callback from firing twice for one read.
            if (whenRead != null && _cache.IsReading && !_waiting.Contains(whenRead))
            {
                _waiting.Add(whenRead);
            }

            var versions = _cache.VersionsFor(grid, nodeId);
            // An empty list before the first answer is not yet a "no rows" finding.
            if (versions.Count == 0 && _cache.HasAnswer)
            {
                LogNoRowsOnce(nodeId);
            }

            return versions;
        }

        private void LogNoRowsOnce(string nodeId)
        {
            // A new answer starts a fresh set, so each node is named again once per answer.
            if (_noRowsAnswer != _cache.AnswerVersion)
            {
                _noRowsAnswer = _cache.AnswerVersion;
                _noRowsLogged.Clear();
            }

            if (_noRowsLogged.Add(nodeId))
            {
                _logInfo(ServiceVersionHistory.NoRowsLogLine(nodeId, _cache.NodeCount, _cache.SampleNodeIds(ServiceVersionHistory.SampleNodeHashes)));
            }
        }

        private async Task ReadAsync(Guid grid, int generation, CancellationToken cancellationToken)
        {
            var cancelled = false;
            var soFar = new RowsSoFar();
            var startedAt = _now();
            // Linked so the timeout can cancel the page reads without cancelling the caller's
            // token.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                var rangeStart = ServiceVersionHistory.RangeStartAt(_now());
                var read = ServiceVersionHistory.ReadPagesAsync(
                    cursor => _readPage(grid, rangeStart, cursor, linked.Token),
                    onPage: rows => soFar.Rows = rows,
                    cancellationToken: linked.Token);
                var timedOut = false;
                // A read that finished synchronously skips the timeout race entirely.
                if (!read.IsCompleted)
                {
                    var timeout = _delay(ReadTimeout, linked.Token);
                    if (await Task.WhenAny(read, timeout) != read)
                    {
                        // Cancel the query, and observe the operation if one is still
                        // stuck, so its eventual failure is not left unobserved.
                        linked.Cancel();
                        _ = read.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        // A caller cancellation that coincided with the timeout is reported as
                        // cancellation, through the catch below.
                        cancellationToken.ThrowIfCancellationRequested();
                        timedOut = true;
                    }
                }

                if (timedOut)
                {
                    cancelled = Settle(
                        generation,
                        new TimeoutException(),
                        soFar.Rows,
                        cancellationToken,
                        startedAt);
                }
                else
                {
                    var pages = await read;
                    if (pages.Error == null)
                    {
                        var logLine = ServiceVersionHistory.TruncationLogLine(pages.Truncation);
                        if (logLine != null)
                        {
                            _logWarning(logLine);
                        }
                        // Completed returns false when the generation was superseded; the stale
                        // answer is then neither stored nor logged.
                        if (_cache.Completed(generation, pages.Items, _now(), pages.Truncation))
                        {
                            _logInfo(ServiceVersionHistory.ReadLogLine(
                                pages.Items.Count, _cache.NodeCount,
                                pages.PagesRead));
                        }
                    }
                    else
                    {
                        cancelled = Settle(generation, pages.Error, pages.Items, cancellationToken, startedAt);
                    }
                }
            }
            catch (Exception e)
            {
                // Keeps the rows gathered so far, so a failure mid-way can still leave partial
                // history.
                cancelled = Settle(generation, e, soFar.Rows, cancellationToken, startedAt);
            }
            finally
            {
                // Cancelling before disposing stops any page read still holding the linked token.
                linked.Cancel();
                linked.Dispose();
            }

            // A newer BeginRead means this read's result was not accepted; its waiting panels stay
            // queued for that one.
            if (_cache.IsReading)
            {
                return; // superseded: the newer generation answers the waiting panels
            }

            // Copied and cleared before invoking, so a callback that asks again queues for the
            // next read, not this one.
            var waiting = _waiting.ToArray();
            _waiting.Clear();
            if (cancelled)
            {
                return; // the panels that asked are gone with the grid; a later one asks again
            }

            foreach (var waitingPanel in waiting)
            {
                // One failing panel must not stop the others from being told.
                try
                {
                    waitingPanel();
                }
                catch (Exception e)
                {
                    _logWarning($"Service version history: a listener failed, {e.GetType().Name}");
                }
            }
        }

        /// <summary>
        /// Reports how a read the cache did not accept ended and records it: cancelled
        /// (returns true, nothing retries until the next panel asks), refused (logged at
        /// info, backed off, returns false) or failed (logged, backed off, returns false).
        /// </summary>
        private bool Settle(
            int generation,
            Exception error,
            IReadOnlyList<ServiceVersionViewModel> partialRows,
            CancellationToken ours,
            DateTimeOffset startedAt)
        {
            // Taken from the caller's token only, so the internal timeout cancel counts as a
            // failure, not a cancellation.
            var wasCancelled = ours.IsCancellationRequested;
            var elapsed = _now() - startedAt;

            switch (ServiceVersionHistory.Classify(error, wasCancelled))
            {
                case ServiceVersionReadFailure.Cancelled:
                    _cache.Cancelled(generation, _now());
                    return true;
                case ServiceVersionReadFailure.Refused:
                    // The query was refused before it ran, not a failure of the cluster:
                    // one info line naming the reason, and no warning.
                    _logInfo(ServiceVersionHistory.LogLine(error, wasCancelled, null, null));
                    _cache.Refused(generation, _now());
                    return false;
                default:
                    _logWarning(ServiceVersionHistory.LogLine(error, wasCancelled, elapsed, ReadTimeout));
                    // Partial rows are handed to the cache so a timed-out or failed read can still
                    // show what it got.
                    _cache.Failed(generation, _now(), partialRows);
                    return false;
            }
        }

        /// <summary>
        /// What the `onPage` callback hands over, kept for a read that ends before it
        /// completes; the field is volatile because the callback may run on another thread.
        /// </summary>
        private sealed class RowsSoFar
        {
            public IReadOnlyList<ServiceVersionViewModel> Rows
            {
                get => _rows;
                // Null from a callback becomes the empty list, so readers never see null.
                set => _rows = value ?? None;
            }
            private volatile IReadOnlyList<ServiceVersionViewModel> _rows = None;
        }
    }
}
