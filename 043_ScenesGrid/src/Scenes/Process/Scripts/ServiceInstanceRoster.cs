using System;
using System.Collections.Generic;
using System.Linq;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public sealed class ServiceInstanceSummary
    {
        /// <summary>
        /// Immutable copy of one roster entry, built under the roster lock so readers never see a
        /// half-updated entry.
        /// </summary>
        public ServiceInstanceSummary(
            string instanceId,
            DateTimeOffset firstSeen,
            DateTimeOffset lastSeen,
            long spanCount,
            long errorCount,
            DateTimeOffset? lastErrorAt,
            string? lastErrorTraceId,
            bool isActive)
        {
            InstanceId = instanceId;
            FirstSeen = firstSeen;
            LastSeen = lastSeen;
            SpanCount = spanCount;
            ErrorCount = errorCount;
            LastErrorAt = lastErrorAt;
            LastErrorTraceId = lastErrorTraceId;
            IsActive = isActive;
        }

        /// <summary>The service.instance.id as reported on the wire — never normalized,
        /// hashed, or invented. A restart that keeps the id keeps it; one that drops the id
        /// lands in the unattributed count instead of minting a new "instance".</summary>
        public string InstanceId { get; }

        public DateTimeOffset FirstSeen { get; }

        public DateTimeOffset LastSeen { get; }

        public long SpanCount { get; }

        public long ErrorCount { get; }

        public DateTimeOffset? LastErrorAt { get; }

        public string? LastErrorTraceId { get; }

        /// <summary>Seen within the roster's active window, clock-relative to the roster's
        /// newest observation rather than wall time: a replay of yesterday's capture must
        /// rank its instances the way the day it was recorded did.</summary>
        public bool IsActive { get; }
    }

    public class ServiceInstanceRoster
    {
        /// <summary>
        /// Upper bound on distinct instance ids; past it the least recently seen entry is evicted.
        /// </summary>
        public const int DefaultMaxInstances = 256;

        /// <summary>An instance seen inside this window, relative to the roster's newest
        /// observation, counts as active: the panel ranks active instances above silent ones.</summary>
        public static readonly TimeSpan DefaultActiveWindow = TimeSpan.FromMinutes(5);

        /// <summary>Silent entries older than this, measured against the roster's newest
        /// observation, are dropped.</summary>
        public static readonly TimeSpan DefaultRetention = TimeSpan.FromHours(1);

        private sealed class Entry
        {
            public DateTimeOffset FirstSeen;

            public DateTimeOffset LastSeen;

            public long SpanCount;

            public long ErrorCount;

            public DateTimeOffset? LastErrorAt;

            public string? LastErrorTraceId;
        }

        private readonly object _gate = new();

        /// <summary>
        /// Ordinal comparison: ids that differ only by case or culture stay distinct instances.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

        private DateTimeOffset? _newest;

        private long _unattributedSpans;

        private DateTimeOffset? _firstSeen;

        private long _totalSpans;

        public ServiceInstanceRoster(
            TimeSpan? activeWindow = null,
            int maxInstances = DefaultMaxInstances,
            TimeSpan? retention = null)
        {
            // A cap of zero or less would make eviction loop on an empty roster, so it is
            // rejected.
            if (maxInstances <= 0) throw new ArgumentOutOfRangeException(nameof(maxInstances));
            ActiveWindow = activeWindow ?? DefaultActiveWindow;
            MaxInstances = maxInstances;
            Retention = retention ?? DefaultRetention;
            // Retention is raised to at least the active window, so an entry is never dropped
            // while still active.
            if (Retention < ActiveWindow) Retention = ActiveWindow;
        }

        public TimeSpan ActiveWindow { get; }

        /// <summary>Union roster across all live replicas: per instance id the earliest first-seen,
        /// latest last-seen, span/error totals, and most recent error; unattributed and total span
        /// counts summed. Entries older than the first roster's retention (relative to the newest
        /// observation across the sources) are dropped. A null or empty source list yields an
        /// empty roster.</summary>
        public static ServiceInstanceRoster Union(params ServiceInstanceRoster[] sources)
        {
            // Window, cap and retention come from the first source only; the others just
            // contribute data.
            var seed = sources != null && sources.Length > 0 ? sources[0] : null;
            var merged = new ServiceInstanceRoster(
                seed?.ActiveWindow, seed?.MaxInstances ?? DefaultMaxInstances, seed?.Retention);
            if (sources == null) return merged;
            foreach (var source in sources)
            {
                // Each source is locked only while read; the merged roster is local and needs no
                // lock.
                lock (source._gate) merged.AddLocked(source);
            }

            merged.ForgetSilentLocked();
            // Instance churn (autoscaling, rolling restarts) is the case the cap exists for:
            // trim the oldest *distinct* entries until it fits, upholding the documented bound.
            while (merged._entries.Count > merged.MaxInstances) merged.EvictLeastRecent();
            return merged;
        }

        private void AddLocked(ServiceInstanceRoster source)
        {
            _totalSpans += source._totalSpans;
            _unattributedSpans += source._unattributedSpans;
            if (source._firstSeen is { } sourceFirst
                && (_firstSeen is null || sourceFirst < _firstSeen)) _firstSeen = sourceFirst;
            if (source._newest is { } sourceNewest
                && (_newest is null || sourceNewest > _newest)) _newest = sourceNewest;
            foreach (var kv in source._entries)
            {
                var src = kv.Value;
                if (!_entries.TryGetValue(kv.Key, out var dest))
                {
                    dest = new Entry { FirstSeen = src.FirstSeen, LastSeen = src.LastSeen };
                    _entries.Add(kv.Key, dest);
                }

                if (src.FirstSeen < dest.FirstSeen) dest.FirstSeen = src.FirstSeen;
                if (src.LastSeen > dest.LastSeen) dest.LastSeen = src.LastSeen;
                dest.SpanCount += src.SpanCount;
                dest.ErrorCount += src.ErrorCount;
                if (src.LastErrorAt is { } srcErr &&
                    (dest.LastErrorAt is null || srcErr >= dest.LastErrorAt))
                {
                    dest.LastErrorAt = srcErr;
                    dest.LastErrorTraceId = src.LastErrorTraceId;
                }
            }
        }

        /// <summary>Silent instances older than retention, relative to the newest observation.</summary>
        public TimeSpan Retention { get; }

        public int MaxInstances { get; }

        public long UnattributedSpans
        {
            get
            {
                lock (_gate) return _unattributedSpans;
            }
        }

        public DateTimeOffset? FirstSeen
        {
            get
            {
                lock (_gate) return _firstSeen;
            }
        }

        public long TotalSpans
        {
            get
            {
                lock (_gate) return _totalSpans;
            }
        }

        public int Count
        {
            get
            {
                lock (_gate) return _entries.Count;
            }
        }

        public int ActiveCount
        {
            get
            {
                lock (_gate) return ActiveCountLocked();
            }
        }

        private int ActiveCountLocked()
        {
            // With no observation yet, nothing counts as active.
            if (_newest is not { } newest) return 0;
            var cutoff = newest - ActiveWindow;
            // Inclusive: with newest 12:05 and a 5 minute window, an entry last seen at exactly
            // 12:00 is active.
            return _entries.Values.Count(e => e.LastSeen >= cutoff);
        }

        public void Record(string? instanceId, DateTimeOffset at, bool failed, string? traceId)
        {
            lock (_gate)
            {
                // Every span counts toward the total, attributed or not.
                _totalSpans++;
                // Out-of-order spans can still lower the first-seen time.
                if (_firstSeen is null || at < _firstSeen) _firstSeen = at;
                // Retention is judged against the roster's own newest observation, not wall
                // time, so a replay of an old capture fills the roster instead of being
                // emptied the instant it ran. Silent entries past the window are forgotten
                // only when time genuinely advances.
                if (_newest is null || at > _newest)
                {
                    _newest = at;
                    ForgetSilentLocked();
                }

                // Blank or whitespace ids are counted but never create an entry.
                if (string.IsNullOrWhiteSpace(instanceId))
                {
                    _unattributedSpans++;
                    return;
                }

                if (!_entries.TryGetValue(instanceId!, out var entry))
                {
                    // Bounded: a cardinality attack cannot grow the roster past the cap.
                    if (_entries.Count >= MaxInstances) EvictLeastRecent();
                    entry = new Entry { FirstSeen = at, LastSeen = at };
                    _entries.Add(instanceId!, entry);
                }

                if (at < entry.FirstSeen) entry.FirstSeen = at;
                if (at > entry.LastSeen) entry.LastSeen = at;
                entry.SpanCount++;
                if (failed)
                {
                    entry.ErrorCount++;
                    // An error stamped earlier than the recorded one raises the count but keeps
                    // the newer trace id.
                    if (entry.LastErrorAt is null || at >= entry.LastErrorAt)
                    {
                        entry.LastErrorAt = at;
                        entry.LastErrorTraceId = traceId;
                    }
                }
            }
        }

        public IReadOnlyList<ServiceInstanceSummary> Snapshot()
        {
            lock (_gate)
            {
                // An empty roster yields a shared empty array, not a new list.
                if (_newest is not { } newest) return Array.Empty<ServiceInstanceSummary>();
                var cutoff = newest - ActiveWindow;
                return _entries
                    .Select(kv => new ServiceInstanceSummary(
                        kv.Key,
                        kv.Value.FirstSeen,
                        kv.Value.LastSeen,
                        kv.Value.SpanCount,
                        kv.Value.ErrorCount,
                        kv.Value.LastErrorAt,
                        kv.Value.LastErrorTraceId,
                        kv.Value.LastSeen >= cutoff))
                    .OrderByDescending(s => s.IsActive)
                    .ThenBy(s => s.InstanceId, StringComparer.Ordinal)
                    .ToArray();
            }
        }

        /// <summary>One line for the glance line: how many instances, how many still live.</summary>
        public string Describe()
        {
            int count, active;
            long unattributed;
            lock (_gate)
            {
                count = _entries.Count;
                unattributed = _unattributedSpans;
                active = ActiveCountLocked();
            }

            // Spans without any id show as unknown; with no spans at all the line is empty.
            if (count == 0) return unattributed > 0 ? "instances unknown" : string.Empty;
            // E.g. 5 entries with 3 active gives "3 live, 2 quiet".
            return active == count ? (active == 1 ? "1 live" : $"{active} live")
                : $"{active} live, {count - active} quiet";
        }

        /// <summary>Writes the instance label into slot 1 of a resource-tag array without an
        /// already-present label being duplicated. Returns the input unchanged for null/empty arrays.</summary>
        public static string[] WithInstanceLabel(string[] tags, string label)
        {
            if (tags == null || tags.Length == 0) return tags;
            label = label ?? string.Empty;
            // A missing slot 1 compares as empty, so an empty label on a one-slot array is already
            // a match.
            if (string.Equals(tags.Length > 1 ? tags[1] : string.Empty, label, StringComparison.Ordinal))
                return tags;
            if (tags.Length == 1 && label.Length == 0) // empty label on a one-slot array: nothing to write
                return tags;
            // Grows a one-slot array to two; the input array is never modified.
            var labelled = new string[Math.Max(2, tags.Length)];
            Array.Copy(tags, labelled, tags.Length);
            labelled[1] = label;
            return labelled;
        }

        private void ForgetSilentLocked()
        {
            if (_newest is not { } newest || _entries.Count == 0) return;
            // With newest 13:00 and one hour retention, entries last seen before 12:00 go; exactly
            // 12:00 stays.
            var cutoff = newest - Retention;
            List<string>? stale = null;
            foreach (var kv in _entries)
            {
                if (kv.Value.LastSeen >= cutoff) continue;
                (stale ??= new List<string>()).Add(kv.Key);
            }

            if (stale == null) return;
            foreach (var key in stale) _entries.Remove(key);
        }

        private void EvictLeastRecent()
        {
            string? oldest = null;
            var min = DateTimeOffset.MaxValue;
            foreach (var kv in _entries)
            {
                // Strictly smaller wins, so on equal timestamps the first entry found is evicted.
                if (kv.Value.LastSeen >= min) continue;
                min = kv.Value.LastSeen;
                oldest = kv.Key;
            }

            if (oldest != null) _entries.Remove(oldest);
        }
    }
}
