using System;
using System.Collections.Generic;
using System.Linq;
using Scenes.Grid.Scripts.Table;

namespace Scenes.Grid.Scenes.Process.Scripts;

/// <summary>
/// Every series the scene holds, one per raw workload name. Each raw name has one segment, shown on the
/// facility it was last placed on.
/// </summary>
/// <remarks>
/// <para>
/// A segment keeps the object it was given for as long as its raw name is held, so moving a workload to
/// another facility is one placement, not a rebuild of the series.
/// </para>
/// <para>
/// <b>The archive is bounded</b> to <see cref="MaxArchived"/> segments. A segment shown on a name other
/// than its own counts as archived. When the bound is exceeded, unnamed segments go first, then the least
/// recently written ones.
/// </para>
/// </remarks>
public sealed class FacilityHistoryStore
{
    /// <summary>
    /// Archived segments kept when no other bound is given.
    /// </summary>
    public const int DefaultMaxArchived = 256;

    /// <summary>
    /// LastWrite comes from a store-wide counter, not a clock, so the eviction order is exact and
    /// never tied.
    /// </summary>
    private sealed class Entry
    {
        public string ShownOn;
        public bool IsArchived;
        public bool IsNamed;
        public long LastWrite;
        public readonly FacilityHistorySegment Segment = new FacilityHistorySegment();
    }

    /// <summary>
    /// Keys are raw workload names compared ordinally; each name owns exactly one entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

    /// <summary>
    /// A cache of built views per facility key, removed whenever a placement or eviction touches
    /// that key.
    /// </summary>
    private readonly Dictionary<string, FacilityHistory> _views = new Dictionary<string, FacilityHistory>(StringComparer.Ordinal);

    private readonly object _gate = new object();

    private long _writes;
    private int _archived;

    public FacilityHistoryStore(int maxArchived = DefaultMaxArchived)
    {
        if (maxArchived <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxArchived));
        }

        MaxArchived = maxArchived;
    }

    public int MaxArchived { get; }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    /// <summary>How many archived segments are held, which is what the bound is about.</summary>
    public int ArchivedCount
    {
        get
        {
            lock (_gate)
            {
                return _archived;
            }
        }
    }

    /// <summary>
    /// The segment a raw workload's values are kept on, placed on the given facility.
    /// A raw name seen again is the same segment: a pod that keeps serving stays one series through a
    /// node change, its segment moving to where it now lives rather than the line starting over.
    /// A raw name met for the first time gets a new segment.
    /// </summary>
    public FacilityHistorySegment Write(string rawId, string facilityKey)
    {
        if (string.IsNullOrEmpty(rawId))
        {
            throw new ArgumentException("An id is needed.", nameof(rawId));
        }

        lock (_gate)
        {
            var isNew = !_entries.TryGetValue(rawId, out var entry);
            if (isNew)
            {
                entry = new Entry();
                _entries.Add(rawId, entry);
            }

            // Every write counts as use, even one that does not move the segment, so segments that
            // are still written to are the last to be evicted.
            entry.LastWrite = ++_writes;

            // A new segment or a changed facility is placed again, then the archive is held to its bound.
            if (isNew || !string.Equals(entry.ShownOn, facilityKey, StringComparison.Ordinal))
            {
                // A segment placed on its own raw name counts as live; on any other name it counts
                // as archived.
                Place(entry, facilityKey, !string.Equals(rawId, facilityKey, StringComparison.Ordinal), isNamed: true);
                // Trim runs only when something was placed, because only a placement can change
                // the archived count.
                Trim();
            }

            return entry.Segment;
        }
    }

    /// <summary>
    /// The series drawn together on a facility, ordered by raw name. The view is kept until a placement
    /// touches that facility.
    /// </summary>
    public FacilityHistory ShownOn(string facilityKey)
    {
        lock (_gate)
        {
            if (!_views.TryGetValue(facilityKey, out var view))
            {
                // Ordered by raw name, so the same set of segments always draws in the same order.
                view = new FacilityHistory(_entries
                    .Where(pair => string.Equals(pair.Value.ShownOn, facilityKey, StringComparison.Ordinal))
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => pair.Value.Segment)
                    .ToArray());

                _views.Add(facilityKey, view);
            }

            return view;
        }
    }

    /// <summary>
    /// Brings every segment onto the name it is drawn as now, then holds the archive to its bound.
    /// A segment with no name given stays on its own raw name and is left unnamed.
    /// </summary>
    /// <param name="drawnAs">The name each raw workload is drawn as, or null for none.</param>
    public void Regroup(Func<string, string> drawnAs)
    {
        if (drawnAs == null)
        {
            throw new ArgumentNullException(nameof(drawnAs));
        }

        lock (_gate)
        {
            foreach (var pair in _entries)
            {
                var shownOn = drawnAs(pair.Key);
                // With a null name, a segment stays on its own key and is not archived; it is
                // still marked unnamed, so it goes first if it is archived later.
                Place(pair.Value, shownOn ?? pair.Key, shownOn != null && !string.Equals(shownOn, pair.Key, StringComparison.Ordinal), shownOn != null);
            }

            Trim();
        }
    }

    /// <summary>
    /// Puts a segment on a facility, forgetting only the two views that change. The archived count is kept
    /// in step here because every path that takes a segment in or out comes through this, and it is what
    /// the bound is applied to.
    /// </summary>
    private void Place(Entry entry, string facilityKey, bool isArchived, bool isNamed)
    {
        if (entry.IsArchived != isArchived)
        {
            // _archived changes only on a real change of state, which keeps it equal to the number
            // of entries marked archived.
            _archived += isArchived ? 1 : -1;
        }

        if (entry.ShownOn != null)
        {
            // Both the view the segment leaves and the view it joins are now out of date.
            _views.Remove(entry.ShownOn);
        }

        _views.Remove(facilityKey);

        entry.ShownOn = facilityKey;
        entry.IsArchived = isArchived;
        entry.IsNamed = isNamed;
    }

    /// <summary>
    /// Forgets archived segments beyond the bound, unnamed ones first, then the least recently written.
    /// Live segments are never in consideration.
    /// </summary>
    private void Trim()
    {
        // For example, with a bound of 256 and 260 archived segments, the excess is 4 and four
        // segments are evicted.
        var excess = _archived - MaxArchived;
        if (excess <= 0)
        {
            return;
        }

        var evicted = _entries
            .Where(pair => pair.Value.IsArchived)
            .OrderBy(pair => pair.Value.IsNamed)
            .ThenBy(pair => pair.Value.LastWrite)
            .Take(excess)
            .Select(pair => pair.Key)
            .ToList();

        foreach (var id in evicted)
        {
            // The view on the evicted segment's facility is dropped, so it is not drawn again.
            _views.Remove(_entries[id].ShownOn);
            _entries.Remove(id);
        }

        _archived -= evicted.Count;
    }
}
