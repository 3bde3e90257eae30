#nullable enable

using System;
using System.Collections.Generic;
using IF.Api.Http.Abstractions;
using IF.APM.App.Http.Api.Client;
using IF.Unity.Engine.Scripts;
using Microsoft.Extensions.Logging;

namespace IF.Unity.Diagnostics.Scripts.Layout
{
    /// <summary>Serves a result rather than throwing when there is nothing to read: no grid identity, or a client that cannot be built.</summary>
    public interface IGridLayoutSourceReader
    {
        System.Threading.Tasks.Task<GridLayoutSourceRead> ReadAsync(Guid grid, System.Threading.CancellationToken cancellationToken);
    }

    /// <summary>
    /// <see cref="Succeeded"/> is the whole point: a read that gave no answer looks exactly like
    /// one that answered "no layout source", and only success may move server ownership.
    /// </summary>
    public readonly struct GridLayoutSourceRead
    {
        /// <summary>
        /// Refused reads count as succeeded with no layout source, so Succeeded alone cannot tell a
        /// refusal from an answer of "none"; RefusedStatus tells them apart.
        /// </summary>
        private GridLayoutSourceRead(bool succeeded, string? layoutSource, int? refusedStatus = null)
        {
            Succeeded = succeeded;
            LayoutSource = layoutSource;
            RefusedStatus = refusedStatus;
        }

        /// <summary>False for a read that gave no answer: it must leave ownership unchanged.</summary>
        public bool Succeeded { get; }

        public string? LayoutSource { get; }

        /// <summary>
        /// Each access builds a new value. This is cheap because the type is a readonly struct.
        /// </summary>
        public static GridLayoutSourceRead Failed => new GridLayoutSourceRead(false, null);

        /// <summary>An authoritative answer that there is no layout source — a successful read, and client-owned.</summary>
        public static GridLayoutSourceRead NoValue => new GridLayoutSourceRead(true, null);

        /// <summary>
        /// The authoritative answer for a non-success status: a missing or malformed credential
        /// and a grid the caller cannot read are both refusals. Anything else is not an answer at all
        /// and stays a failure. Keyed on the status rather than the exception's type.
        /// </summary>
        public static GridLayoutSourceRead FromFailedStatus(int status)
            => status == 401 || status == 403 || status == 404
                ? Refused(status)
                : Failed;

        /// <summary>The raw status for the log line.</summary>
        public int? RefusedStatus { get; }

        public static GridLayoutSourceRead Of(string? layoutSource) => new GridLayoutSourceRead(true, layoutSource);
        public static GridLayoutSourceRead Refused(int status) => new GridLayoutSourceRead(true, null, status);
    }

    /// <summary>
    /// <see cref="GridViewModel.LayoutSource"/> fetched over the APM client.
    /// </summary>
    public sealed class AppHttpGridLayoutSourceReader : IGridLayoutSourceReader
    {
        private readonly Func<IGeneralClient?> _client;

        /// <summary>
        /// Far above the request's normal completion time, so it bounds only a request that
        /// has stopped returning at all.
        /// </summary>
        private readonly TimeSpan _budget;

        /// <summary>
        /// Used when no budget is given to the constructor.
        /// </summary>
        public static readonly TimeSpan DefaultReadBudget = TimeSpan.FromSeconds(30);

        public AppHttpGridLayoutSourceReader(Func<IGeneralClient?> client, TimeSpan? budget = null)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _budget = budget ?? DefaultReadBudget;
        }

        public async System.Threading.Tasks.Task<GridLayoutSourceRead> ReadAsync(Guid grid, System.Threading.CancellationToken cancellationToken)
        {
            // An empty grid is a device this product never identified; a request for it
            // would name nothing.
            if (grid == Guid.Empty) return GridLayoutSourceRead.NoValue;

            try
            {
                var client = _client();
                // A client that cannot be built is reported as a failed read rather than thrown,
                // so ownership is left unchanged.
                if (client is null) return GridLayoutSourceRead.Failed;

                // Bounded because the caller awaits it; cancelling the call once it is no
                // longer needed is what ends it.
                using var read = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Task.Run means a client call that blocks synchronously still cannot hold up the
                // budget race below.
                var call = System.Threading.Tasks.Task.Run(() => client.GetGridAsync(grid, read.Token), read.Token);
                // The delay shares the linked token, so cancelling read after a win also stops the
                // timer.
                var finished = await System.Threading.Tasks.Task.WhenAny(
                    call, System.Threading.Tasks.Task.Delay(_budget, read.Token)).ConfigureAwait(false);
                if (finished != call)
                {
                    read.Cancel();
                    // Observes the late call's fault so it does not surface as an
                    // unobserved-task event.
                    _ = call.ContinueWith(
                        late => { _ = late.Exception; },
                        System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                    // If the caller cancelled, this throws instead of returning Failed, so caller
                    // cancellation always propagates.
                    cancellationToken.ThrowIfCancellationRequested();
                    return GridLayoutSourceRead.Failed;
                }

                // A null grid from the client is treated as no answer, not as "no layout source".
                var grid_ = await call.ConfigureAwait(false);
                // Cancels the linked token so the pending delay ends rather than running out its
                // full budget.
                read.Cancel();
                return grid_ is null ? GridLayoutSourceRead.Failed : GridLayoutSourceRead.Of(grid_.LayoutSource);
            }
            catch (ApiException caught)
            {
                // The ApiClient throws for every non-success status, so the status must come
                // off the exception.
                return GridLayoutSourceRead.FromFailedStatus(caught.StatusCode);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Not caller cancellation, and therefore the budget's: a failed read.
                return GridLayoutSourceRead.Failed;
            }
        }
    }

    /// <summary>
    /// The value is grid configuration read from the surface and mapped into the client's
    /// existing setting.
    ///
    /// A failed read keeps the last value; it never changes ownership.
    /// </summary>
    public sealed class GridLayoutSettingSource : ILayoutSettingSource
    {
        /// <summary>
        /// The match is ordinal and case-sensitive, so "Server" or "server " is read as
        /// client-owned.
        /// </summary>
        public const string Server = "server";
        public const string NoVersionFloor = "0.0.0";

        /// <summary>Distinct client-owned values logged at most once each, up to this many.</summary>
        public const int MaxLoggedClientValues = 16;

        public const string UnavailableLine = "[Layout] server layout unavailable: the grid names no layout source";

        private readonly IGridLayoutSourceReader _reader;
        private readonly ILogger? _logger;
        private bool _loggedUnavailable;
        /// <summary>
        /// Ordinal comparison, so values differing only in case are logged separately.
        /// </summary>
        private readonly HashSet<string> _loggedClientValues = new HashSet<string>(StringComparer.Ordinal);
        private readonly object _gate = new object();

        public GridLayoutSettingSource(IGridLayoutSourceReader reader, ILogger? logger)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
            _logger = logger;
        }

        /// <summary>
        /// No version floor.
        /// </summary>
        public static LayoutSetting Map(string? layoutSource) => new LayoutSetting
        {
            LayoutServerOwned = string.Equals(layoutSource, Server, StringComparison.Ordinal),
            MinClientVersion = NoVersionFloor
        };

        /// <summary>
        /// A null return means "keep the last value". A non-null return is authoritative and may
        /// change ownership.
        /// </summary>
        public async System.Threading.Tasks.Task<LayoutSetting?> ReadAsync(Guid grid, System.Threading.CancellationToken cancellationToken)
        {
            GridLayoutSourceRead read;
            try { read = await _reader.ReadAsync(grid, cancellationToken).ConfigureAwait(false); }
            // Never turned into an answer: a non-authoritative result must leave ownership
            // exactly where it was.
            catch (OperationCanceledException) { throw; }
            catch (Exception caught)
            {
                _logger?.LogWarning("[Layout] layoutSource read failed for grid {Grid} ({Type}); keeping the last value", grid, caught.GetType().Name);
                return null;
            }

            // Failed reads are returned as null without a log line here, unlike exceptions.
            if (!read.Succeeded) return null;

            // Refused (missing/malformed credential, or a grid the caller cannot read) is the
            // server's stated answer rather than silence, which is why it maps to client-owned.
            if (read.RefusedStatus is not null)
            {
                _logger?.LogInformation("[Layout] layoutSource read refused ({Status}) for grid {Grid}: client-owned", read.RefusedStatus.Value, grid);
                return Map(null);
            }

            var setting = Map(read.LayoutSource);
            // A missing source gives client-owned, and it is logged only once for the life of this
            // instance, however many grids it covers.
            if (read.LayoutSource is null)
            {
                LogUnavailableOnce();
            }
            else if (!setting.LayoutServerOwned)
            {
                LogClientOnce(read.LayoutSource);
            }

            return setting;
        }

        public int LoggedClientValueCount
        {
            get
            {
                lock (_gate) return _loggedClientValues.Count;
            }
        }

        private void LogUnavailableOnce()
        {
            lock (_gate)
            {
                if (_loggedUnavailable) return;
                _loggedUnavailable = true;
            }

            // The log call is made outside the lock, so the logger cannot hold up other callers.
            _logger?.LogInformation(UnavailableLine);
        }

        private void LogClientOnce(string layoutSource)
        {
            // Values are trimmed to 128 characters and made safe for rich text before storing, so
            // the dedupe key is the sanitized value.
            string value = RichTextSafe.LogValue(layoutSource, 128);
            lock (_gate)
            {
                // Once 16 distinct values have been logged, new ones are silently skipped.
                if (_loggedClientValues.Count >= MaxLoggedClientValues || !_loggedClientValues.Add(value)) return;
            }

            _logger?.LogInformation("[Layout] layoutSource {LayoutSource}: grid is client-owned", value);
        }
    }
}
