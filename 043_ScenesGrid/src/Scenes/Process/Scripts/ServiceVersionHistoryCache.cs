using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.App.Http.Api.Client;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    ///     The service-version answer for one grid: its rows per node, whether a read is out, and
    ///     when the grid should be read again.
    /// </summary>
    public sealed class ServiceVersionHistoryCache
    {
        /// <summary>Nothing shown: nothing read for this grid yet, or a node the answer lacks.</summary>
        private static readonly IReadOnlyList<ServiceVersionViewModel> None
            = Array.Empty<ServiceVersionViewModel>();

        /// <summary>The lookup for an answer without rows.</summary>
        private static readonly IReadOnlyDictionary<string, IReadOnlyList<ServiceVersionViewModel>> NoNodes
            = new Dictionary<string, IReadOnlyList<ServiceVersionViewModel>>();

        /// <summary>
        /// Null until the first read, so any grid at first differs from it.
        /// </summary>
        private Guid? _grid;
        /// <summary>
        /// Only the newest read's generation may settle state; an older read that ends later is
        /// ignored.
        /// </summary>
        private int _generation;
        private IReadOnlyDictionary<string, IReadOnlyList<ServiceVersionViewModel>> _nodes = NoNodes;
        private DateTimeOffset _nextReadAt = DateTimeOffset.MinValue;

        public ServiceVersionHistoryCache(TimeSpan maxAge, TimeSpan retryAfter)
        {
            MaxAge = maxAge;
            RetryAfter = retryAfter;
        }

        /// <summary>How long a read stands before the grid is read again.</summary>
        public TimeSpan MaxAge { get; }

        /// <summary>How soon a read that gave no answer is asked again.</summary>
        public TimeSpan RetryAfter { get; }

        /// <summary>Whether a read is out for the grid shown now.</summary>
        public bool IsReading { get; private set; }

        /// <summary>Whether the grid shown now has an answer at all, even an empty one.</summary>
        public bool HasAnswer { get; private set; }

        /// <summary>How the read that is shown was cut off - none otherwise.</summary>
        public ServiceVersionTruncation Truncation { get; private set; }

        /// <summary>Whether what is shown are the rows of a read that failed part way.</summary>
        public bool IsPartial { get; private set; }

        /// <summary>Whether a build for this grid should ask for a read.</summary>
        public bool NeedsRead(Guid grid, DateTimeOffset now)
        {
            if (_grid != grid)
            {
                return true;
            }
            // A read already out blocks another for the same grid until it settles.
            return !IsReading && now >= _nextReadAt;
        }

        /// <summary>Marks a read out for this grid and returns its generation.</summary>
        public int BeginRead(Guid grid)
        {
            if (_grid != grid)
            {
                _grid = grid;
                // A new grid drops the old grid's rows at once, so they are never shown at the new
                // grid's nodes.
                Show(None, ServiceVersionTruncation.None, false, false);
                _nextReadAt = DateTimeOffset.MinValue;
            }
            IsReading = true;
            // Raised even for the same grid, so the read just begun replaces any read still out.
            return ++_generation;
        }

        /// <summary>Stores a read's rows. False when a newer read has replaced it.</summary>
        public bool Completed(
            int generation,
            IReadOnlyList<ServiceVersionViewModel> all,
            DateTimeOffset now,
            ServiceVersionTruncation truncation = ServiceVersionTruncation.None)
        {
            if (generation != _generation)
            {
                return false;
            }

            // A null rows list counts as an empty answer; HasAnswer becomes true even with no
            // rows.
            Show(all ?? None, truncation, false, true);
            IsReading = false;
            _nextReadAt = now + MaxAge;
            return true;
        }

        /// <summary>
        /// Settles a read the server refused: it is shown as an empty answer, and the grid is read
        /// again after <see cref="MaxAge"/>.
        /// </summary>
        public bool Refused(int generation, DateTimeOffset now)
        {
            // Passes no truncation, so a refusal also clears any earlier truncation.
            return Completed(generation, None, now);
        }

        /// <summary>
        /// Settles a read that failed. Keeps what is shown; the partial rows are shown only when
        /// the grid has no answer yet. The grid is tried again after <see cref="RetryAfter"/>.
        /// </summary>
        public bool Failed(int generation, DateTimeOffset now,
            IReadOnlyList<ServiceVersionViewModel> partialRows = null)
        {
            if (generation != _generation)
            {
                return false;
            }

            // A full answer already shown is kept over partial rows, which could hide versions it
            // had.
            if (!HasAnswer && partialRows != null && partialRows.Count > 0)
            {
                Show(partialRows, ServiceVersionTruncation.None, true, true);
            }

            IsReading = false;
            _nextReadAt = now + RetryAfter;
            return true;
        }

        /// <summary>Settles a read that was cancelled. The grid is tried again after <see cref="RetryAfter"/>.</summary>
        public bool Cancelled(int generation, DateTimeOffset now)
        {
            if (generation != _generation)
            {
                return false;
            }

            IsReading = false;
            _nextReadAt = now + RetryAfter;
            return true;
        }

        /// <summary>Whether what is shown for this grid may be missing versions the grid really has.</summary>
        public bool IsIncomplete(Guid grid)
        {
            return _grid == grid && HasAnswer && (Truncation != ServiceVersionTruncation.None || IsPartial);
        }

        /// <summary>What is shown at a node of this grid - nothing for one that is not shown.</summary>
        public IReadOnlyList<ServiceVersionViewModel> VersionsFor(Guid grid, string nodeId)
        {
            return _grid != grid || nodeId == null
                   || !_nodes.TryGetValue(nodeId, out IReadOnlyList<ServiceVersionViewModel> forNode)
                ? None
                : forNode;
        }

        /// <summary>How many nodes the shown answer covers - for the log line, not the overlay.</summary>
        public int NodeCount => _nodes.Count;

        /// <summary>
        /// Bumped each time the shown history changes, so the overlay knows to rewrite its tags.
        /// </summary>
        public int AnswerVersion { get; private set; }

        /// <summary>The ids of up to <paramref name="count"/> nodes in the answer - for the log line's hashes.</summary>
        public IReadOnlyList<string> SampleNodeIds(int count)
        {
            // Sorted so the sample is the same set of ids each time for the same answer.
            return _nodes.Keys.OrderBy(k => k, StringComparer.Ordinal).Take(Math.Max(0, count)).ToList();
        }

        private void Show(
            IReadOnlyList<ServiceVersionViewModel> all,
            ServiceVersionTruncation truncation,
            bool partial,
            bool answered)
        {
            // An empty answer reuses one shared empty lookup instead of grouping nothing.
            _nodes = all.Count == 0 ? NoNodes : ServiceVersionHistory.GroupByNode(all);
            Truncation = truncation;
            IsPartial = partial;
            HasAnswer = answered;
            // Raised on every call, even one that shows the same rows again, so tags are
            // rewritten.
            AnswerVersion++;
        }
    }
}
