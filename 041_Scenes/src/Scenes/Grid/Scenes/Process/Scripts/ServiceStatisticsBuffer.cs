/*
 * Keeps one minute of span and GenAI statistics in a ring of per-second buckets indexed by Unix
 * second modulo 60. Each record call finds the bucket for the current second and clears it first
 * if it still holds an older second. GetSnapshot walks back over recent seconds and takes only
 * buckets whose stored second matches the one it expects. It then merges their counts and sampled
 * latencies into totals, per-second rates and percentiles. Each bucket keeps at most 100
 * latencies, chosen by reservoir sampling.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IF.APM.Dto.Adx.Data;
using IF.Unity.APM.App;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ServiceStatisticsBuffer
    {
        /// <summary>
        /// One bucket per second, so a snapshot can never cover more than 60 seconds.
        /// </summary>
        private const int BucketCount = 60;
        private const int MaxLatencySamplesPerBucket = 100;

        private readonly Bucket[] _buckets;
        /// <summary>
        /// Shared by all buckets to pick the reservoir slots that get replaced.
        /// </summary>
        private readonly Random _random = new();

        public ServiceStatisticsBuffer()
        {
            _buckets = new Bucket[BucketCount];
            for (var i = 0; i < BucketCount; i++)
            {
                _buckets[i] = new Bucket();
            }
        }

        public void RecordSpan(Span span)
        {
            // May wipe the bucket if its last writes came from an earlier second.
            var bucket = GetCurrentBucket();
            bucket.IncrementSpan();

            if (SpanExtensions.HasError(span))
            {
                bucket.IncrementError();
            }

            // Zero or negative durations still count as spans but add no latency sample.
            if (span.DurationMs > 0)
            {
                bucket.AddLatency(span.DurationMs, MaxLatencySamplesPerBucket, _random);
            }
        }

        public void RecordGenAiUsage(double costUsd, long inputTokens, long outputTokens)
        {
            var bucket = GetCurrentBucket();
            bucket.AddGenAiUsage(costUsd, inputTokens, outputTokens);
        }

        /// <summary>
        /// Rates divide by lastSeconds, including seconds with no data. For example, 30 spans in a
        /// 60-second window give 0.5 per second. Zero or a negative value runs no loop and yields
        /// zero rates.
        /// </summary>
        public Snapshot GetSnapshot(int lastSeconds = 60)
        {
            var now = GetEpochSecond();
            var totalSpans = 0L;
            var totalErrors = 0L;
            var allLatencies = new List<double>();
            var totalCost = 0d;
            var totalInputTokens = 0L;
            var totalOutputTokens = 0L;
            
            for (var i = 0; i < Math.Min(lastSeconds, BucketCount); i++)
            {
                var epoch = now - i;
                // The double modulo keeps the index between 0 and 59 even for a negative epoch.
                // For example, epoch 125 maps to 5.
                var index = (int) ((epoch % BucketCount) + BucketCount) % BucketCount;
                var bucket = _buckets[index];
                
                // Only include if epoch matches (bucket wasn't overwritten)
                if (bucket.Epoch == epoch)
                {
                    totalSpans += bucket.SpanCount;
                    totalErrors += bucket.ErrorCount;
                    allLatencies.AddRange(bucket.GetLatencies());
                    totalCost += bucket.GenAiCostUsd;
                    totalInputTokens += bucket.GenAiInputTokens;
                    totalOutputTokens += bucket.GenAiOutputTokens;
                }
            }
            
            // Percentile reads ranks by position, so the merged samples must be in ascending
            // order.
            allLatencies.Sort();
            
            return new Snapshot(){
                TotalSpans = totalSpans,
                TotalErrors = totalErrors,
                SpansPerSecond = lastSeconds > 0 ? (double) totalSpans / lastSeconds : 0,
                ErrorsPerSecond = lastSeconds > 0 ? (double) totalErrors / lastSeconds : 0,
                P50 = Percentile(allLatencies, 0.50),
                P95 = Percentile(allLatencies, 0.95),
                P99 = Percentile(allLatencies, 0.99),
                GenAiCostUsd = totalCost,
                GenAiCostPerSecond = lastSeconds > 0 ? totalCost / lastSeconds : 0,
                GenAiInputTokens = totalInputTokens,
                GenAiOutputTokens = totalOutputTokens
            };
        }
        
        private Bucket GetCurrentBucket()
        {
            var now = GetEpochSecond();
            // Uses the same index formula as GetSnapshot, so writers and readers agree on the slot
            // for each second.
            var index = (int) ((now % BucketCount) + BucketCount) % BucketCount;
            var bucket = _buckets[index];
            
            if (bucket.Epoch != now)
            {
                bucket.Reset(now);
            }
            
            return bucket;
        }
        
        private static long GetEpochSecond() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        
        /// <summary>
        /// Nearest-rank percentile. With 10 samples, p 0.95 gives index ceil(9.5) - 1 = 9, the
        /// largest, and p 0.5 gives index 4, the fifth smallest. With no samples the result is 0.
        /// </summary>
        private static double Percentile(List<double> sorted, double p)
        {
            if (sorted.Count == 0) return 0;
            var index = (int) Math.Ceiling(p * sorted.Count) - 1;
            return sorted[Math.Max(0, Math.Min(index, sorted.Count - 1))];
        }
        
        public struct Snapshot
        {
            public long TotalSpans;
            public long TotalErrors;
            public double SpansPerSecond;
            public double ErrorsPerSecond;
            public double P50, P95, P99;
            public double GenAiCostUsd;
            public double GenAiCostPerSecond;
            public long GenAiInputTokens;
            public long GenAiOutputTokens;

            /// <summary>
            /// Zero when no spans were seen, which avoids dividing by zero.
            /// </summary>
            public double ErrorRate => TotalSpans > 0 ? (double) TotalErrors / TotalSpans : 0;
            public long GenAiTotalTokens => GenAiInputTokens + GenAiOutputTokens;
        }
        
        private class Bucket
        {
            /// <summary>
            /// The Unix second this bucket holds. It stays 0 until the first Reset, so a fresh
            /// bucket never matches a current second.
            /// </summary>
            public long Epoch;
            private int _spanCount;
            private int _errorCount;
            private readonly double[] _latencies = new double[MaxLatencySamplesPerBucket];
            private int _latencyCount;
            private int _totalSeen;
            private double _genAiCostUsd;
            private long _genAiInputTokens;
            private long _genAiOutputTokens;

            public int SpanCount => _spanCount;
            public int ErrorCount => _errorCount;
            public double GenAiCostUsd => _genAiCostUsd;
            public long GenAiInputTokens => _genAiInputTokens;
            public long GenAiOutputTokens => _genAiOutputTokens;
            
            public void IncrementSpan() => Interlocked.Increment(ref _spanCount);
            public void IncrementError() => Interlocked.Increment(ref _errorCount);
            public void AddLatency(double durationMs, int maxSamples, Random random)
            {
                // Reservoir sampling. The first maxSamples values fill the array in order. After
                // that, the nth value replaces a random slot with a chance of maxSamples/n. At
                // seen 200 that is a draw from 0 to 199, with a one-in-two chance of replacing.
                var seen = Interlocked.Increment(ref _totalSeen);
                if (seen <= maxSamples)
                {
                    _latencies[seen - 1] = durationMs;
                    Interlocked.Increment(ref _latencyCount);
                }
                else
                {
                    var r = random.Next(seen);
                    if (r < maxSamples)
                    {
                        _latencies[r] = durationMs;
                    }
                }
            }
            
            public double[] GetLatencies()
            {
                // The count is capped at the array size, and only the filled front part is copied.
                var count = Math.Min(_latencyCount, MaxLatencySamplesPerBucket);
                var result = new double[count];
                Array.Copy(_latencies, result, count);
                return result;
            }

            public void AddGenAiUsage(double costUsd, long inputTokens, long outputTokens)
            {
                _genAiCostUsd += costUsd;
                Interlocked.Add(ref _genAiInputTokens, inputTokens);
                Interlocked.Add(ref _genAiOutputTokens, outputTokens);
            }

            /// <summary>
            /// The latency array is not cleared. With the count back at zero, GetLatencies skips
            /// the old values and new samples overwrite them from index 0.
            /// </summary>
            public void Reset(long newEpoch)
            {
                Epoch = newEpoch;
                _spanCount = 0;
                _errorCount = 0;
                _latencyCount = 0;
                _totalSeen = 0;
                _genAiCostUsd = 0;
                _genAiInputTokens = 0;
                _genAiOutputTokens = 0;
            }
        }
    }
}
