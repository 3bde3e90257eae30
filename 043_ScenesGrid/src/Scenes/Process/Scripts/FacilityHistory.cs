/*
 * FacilityHistorySegment records what one segment sees: counters, instances, an operation count,
 * the last error time, a GenAI flag, and the 50 newest error spans and logs. FacilityHistory
 * presents one or more segments as a single history. With one segment, its properties return that
 * segment's live objects. With several, each read builds a new union or merged queue, so changes
 * made to it reach no segment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IF.APM.Dto.Adx.Data;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    using Log = IF.APM.Dto.Adx.Data.Log;
    /// <summary>
    /// What one segment of one service has observed: its own counters, the instances
    /// it runs, and its recent error spans and logs.
    /// </summary>
    public sealed class FacilityHistorySegment
    {
        public const int MaxRecentItems = 50;

        /// <summary>The counters for this segment.</summary>
        public ServiceStatisticsBuffer Statistics { get; } = new ServiceStatisticsBuffer();
        public ServiceInstanceRoster Instances { get; } = new ServiceInstanceRoster();

        /// <summary>
        /// Adding through AddErrorSpan or AddLog applies the cap and updates LastErrorUtc; the
        /// queue itself is public.
        /// </summary>
        public ConcurrentQueue<Span> ErrorSpans { get; } = new ConcurrentQueue<Span>();
        public ConcurrentQueue<Log> Logs { get; } = new ConcurrentQueue<Log>();

        long _operationCount;
        volatile bool _hasGenAiActivity;

        /// <summary>
        /// Interlocked.Read keeps the 64-bit counter from being read torn on 32-bit platforms.
        /// </summary>
        public long OperationCount => Interlocked.Read(ref _operationCount);
        /// <summary>
        /// This is DateTime.MinValue until the first error, and is set from the clock at recording
        /// time, not from the span or log.
        /// </summary>
        public DateTime LastErrorUtc { get; private set; }
        public bool HasGenAiActivity => _hasGenAiActivity;

        public void CountOperation()
        {
            Interlocked.Increment(ref _operationCount);
        }

        public void AddErrorSpan(Span span)
        {
            LastErrorUtc = DateTime.UtcNow;
            Keep(ErrorSpans, span);
        }

        public void AddLog(Log log, bool isError)
        {
            if (isError)
                LastErrorUtc = DateTime.UtcNow;

            Keep(Logs, log);
        }

        public void AddGenAiUsage(double costUsd, long inputTokens, long outputTokens)
        {
            _hasGenAiActivity = true;
            Statistics.RecordGenAiUsage(costUsd, inputTokens, outputTokens);
        }

        static void Keep<T>(ConcurrentQueue<T> queue, T item)
        {
            queue.Enqueue(item);

            // Trimming happens after adding, so a 51st item evicts the oldest.
            while (queue.Count > MaxRecentItems)
                queue.TryDequeue(out _);
        }
    }

    /// <summary>
    /// The history behind one binding: the union of its segments. With a single
    /// segment it is that segment's own data.
    /// </summary>
    public sealed class FacilityHistory
    {
        readonly FacilityHistorySegment[] _segments;

        public FacilityHistory(params FacilityHistorySegment[] segments)
        {
            // A null array becomes empty; then counts are 0, LastErrorUtc is MinValue and the
            // merged queues are empty.
            _segments = segments ?? Array.Empty<FacilityHistorySegment>();
        }

        public IReadOnlyList<FacilityHistorySegment> Segments => _segments;

        public ServiceStatisticsBuffer Statistics
            => _segments.Length == 1
                ? _segments[0].Statistics
                : ServiceStatisticsBuffer.Union(_segments.Select(s => s.Statistics).ToArray());

        public ServiceInstanceRoster Instances
            => _segments.Length == 1
                ? _segments[0].Instances
                : ServiceInstanceRoster.Union(_segments.Select(s => s.Instances).ToArray());

        public ConcurrentQueue<Span> RecentErrorSpans
            => _segments.Length == 1
                ? _segments[0].ErrorSpans
                : Newest(_segments.SelectMany(s => s.ErrorSpans), span => span.EndTime);

        public ConcurrentQueue<Log> RecentLogs
            => _segments.Length == 1
                ? _segments[0].Logs
                : Newest(_segments.SelectMany(s => s.Logs), log => log.Timestamp);

        public long OperationCount
        {
            get
            {
                var count = 0L;
                // Sums the segments; counts added during the loop may or may not be included.
                foreach (var segment in _segments)
                    count += segment.OperationCount;

                return count;
            }
        }

        public DateTime LastErrorUtc
        {
            get
            {
                var last = default(DateTime);
                foreach (var segment in _segments)
                {
                    // Keeps the latest error across segments, or MinValue when none has one.
                    if (segment.LastErrorUtc > last)
                        last = segment.LastErrorUtc;
                }

                return last;
            }
        }

        public bool HasGenAiActivity
        {
            get
            {
                foreach (var segment in _segments)
                {
                    if (segment.HasGenAiActivity)
                        return true;
                }

                return false;
            }
        }

        static ConcurrentQueue<T> Newest<T, TKey>(IEnumerable<T> items, Func<T, TKey> at)
        {
            // Distinct removes items shared by segments, using their default equality. OrderBy is
            // ascending, so Skip keeps the newest 50; for example, 120 merged items skip 70.
            var merged = items.Distinct().OrderBy(at).ToList();
            return new ConcurrentQueue<T>(merged.Skip(Math.Max(0, merged.Count - FacilityHistorySegment.MaxRecentItems)));
        }
    }
}
