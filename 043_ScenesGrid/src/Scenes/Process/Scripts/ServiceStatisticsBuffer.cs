/*
 * Counts spans, errors, latencies and GenAI usage in a ring of one-second buckets indexed by the
 * Unix second. The write methods go into the bucket for the current second, and a bucket left over
 * from a full minute earlier is reset on its first write. GetSnapshot sums only the buckets whose
 * stored second falls in the requested window, then derives rates and latency percentiles. Union
 * builds a read-only view that sums the buckets of other buffers; any write to it throws.
 */
using System;
using System.Threading;
using IF.Unity.Diagnostics.Scripts;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ServiceStatisticsBuffer
    {
        /// <summary>
        /// One bucket per second, so at most the last 60 seconds can be read back.
        /// </summary>
        private const int BucketCount = 60;
        /// <summary>
        /// Caps the latency samples kept per bucket; extra spans are reservoir-sampled into these
        /// slots.
        /// </summary>
        private const int MaxLatencySamplesPerBucket = 100;

        private readonly Bucket[] _buckets;
        /// <summary>
        /// A non-null value marks a union. A union has no buckets of its own, so _buckets stays
        /// null.
        /// </summary>
        private readonly ServiceStatisticsBuffer[] _sources;
        private readonly Random _random = new();

        private ServiceStatisticsBuffer(ServiceStatisticsBuffer[] sources)
        {
            _sources = sources;
        }

        /// <summary>
        /// A null argument becomes an empty array, so the union sums nothing and returns a zero
        /// snapshot instead of reading itself.
        /// </summary>
        public static ServiceStatisticsBuffer Union(params ServiceStatisticsBuffer[] sources)
        {
            return new ServiceStatisticsBuffer(sources ?? Array.Empty<ServiceStatisticsBuffer>());
        }

        public ServiceStatisticsBuffer()
        {
            _buckets = new Bucket[BucketCount];

            for (int i = 0; i < BucketCount; i++)
            {
                _buckets[i] = new Bucket();
            }
        }

        /// <summary>
        /// Latency is only sampled for positive durations, but every span is counted. On a union
        /// this throws.
        /// </summary>
        public void RecordSpan(IF.APM.Dto.Adx.Data.Span span)
        {
            Bucket bucket = GetCurrentBucket();
            bucket.IncrementSpan();

            if (span.HasError())
            {
                bucket.IncrementError();
            }

            if (span.DurationMs > 0)
            {
                bucket.AddLatency(span.DurationMs, MaxLatencySamplesPerBucket, _random);
            }
        }

        public void RecordGenAiUsage(double costUsd, long inputTokens, long outputTokens)
        {
            GetCurrentBucket().AddGenAiUsage(costUsd, inputTokens, outputTokens);
        }

        /// <summary>
        /// Walks back from the current second over at most 60 seconds. A bucket only counts if its
        /// Epoch equals the checked second, which skips data left from an earlier lap of the ring.
        /// Rates divide by lastSeconds as given: lastSeconds = 120 with 600 spans gives 5 per
        /// second. A value of 0 or less reads nothing and gives zero rates.
        /// </summary>
        public Snapshot GetSnapshot(int lastSeconds = 60)
        {
            long now = GetEpochSecond();
            long spans = 0;
            long errors = 0;
            var latencies = new System.Collections.Generic.List<double>();
            double genAiCost = 0;
            long genAiInput = 0, genAiOutput = 0, genAiCalls = 0;

            foreach (var buffer in _sources ?? new[] { this })
            {
                for (int i = 0; i < Math.Min(lastSeconds, BucketCount); i++)
                {
                    long epochToCheck = now - i;
                    // Adding BucketCount before the second modulo keeps the index within 0 to 59
                    // even for a negative epoch.
                    Bucket bucket = buffer._buckets[(int)(epochToCheck % BucketCount + BucketCount) % BucketCount];

                    if (bucket.Epoch == epochToCheck)
                    {
                        spans += bucket.SpanCount;
                        errors += bucket.ErrorCount;
                        latencies.AddRange(bucket.GetLatencies());
                        genAiCost += bucket.GenAiCostUsd;
                        genAiInput += bucket.GenAiInputTokens;
                        genAiOutput += bucket.GenAiOutputTokens;
                        genAiCalls += bucket.GenAiCalls;
                    }
                }
            }

            // Percentile reads by position, so the samples from every bucket and source must be
            // sorted first.
            latencies.Sort();

            return new Snapshot
            {
                TotalSpans = spans,
                TotalErrors = errors,
                SpansPerSecond = lastSeconds > 0 ? (double)spans / lastSeconds : 0,
                ErrorsPerSecond = lastSeconds > 0 ? (double)errors / lastSeconds : 0,
                P50 = Percentile(latencies, 0.5),
                P95 = Percentile(latencies, 0.95),
                P99 = Percentile(latencies, 0.99),
                GenAiCostUsd = genAiCost,
                GenAiCostPerSecond = lastSeconds > 0 ? genAiCost / lastSeconds : 0,
                GenAiInputTokens = genAiInput,
                GenAiOutputTokens = genAiOutput,
                GenAiCalls = genAiCalls
            };
        }

        /// <summary>
        /// Resets the slot when its stored second is stale. This is how old data from 60 seconds
        /// earlier is cleared.
        /// </summary>
        private Bucket GetCurrentBucket()
        {
            if (_sources != null)
            {
                throw new System.InvalidOperationException("A union of buffers is read-only.");
            }

            long epoch = GetEpochSecond();
            int index = (int)(epoch % BucketCount + BucketCount) % BucketCount;
            Bucket bucket = _buckets[index];

            if (bucket.Epoch != epoch)
            {
                bucket.Reset(epoch);
            }

            return bucket;
        }

        private static long GetEpochSecond()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Nearest rank: index = ceil(p·n) − 1, clamped to the list. With n = 10, p = 0.95 gives
        /// index 9 and p = 0.5 gives index 4. An empty list gives 0.
        /// </summary>
        private static double Percentile(System.Collections.Generic.List<double> sorted, double p)
        {
            if (sorted.Count == 0)
            {
                return 0;
            }

            int index = (int)Math.Ceiling(p * sorted.Count) - 1;
            index = Math.Max(0, Math.Min(index, sorted.Count - 1));
            return sorted[index];
        }

        public struct Snapshot
        {
            public long TotalSpans;
            public long TotalErrors;
            public double SpansPerSecond;
            public double ErrorsPerSecond;
            public double P50;
            public double P95;
            public double P99;
            public double GenAiCostUsd;
            public double GenAiCostPerSecond;
            public long GenAiInputTokens;
            public long GenAiOutputTokens;
            public long GenAiCalls;

            /// <summary>
            /// Is 0 when no spans were seen, which avoids dividing by zero.
            /// </summary>
            public double ErrorRate => TotalSpans > 0 ? (double)TotalErrors / TotalSpans : 0;
            public long GenAiTotalTokens => GenAiInputTokens + GenAiOutputTokens;
        }

        private class Bucket
        {
            private readonly double[] _latencies = new double[MaxLatencySamplesPerBucket];
            private int _spanCount;
            private int _errorCount;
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
            public int GenAiCalls => _genAiCalls;
            private int _genAiCalls;

            public Bucket()
            {
            }

            public long Epoch;

            public void IncrementSpan()
            {
                Interlocked.Increment(ref _spanCount);
            }

            public void IncrementError()
            {
                Interlocked.Increment(ref _errorCount);
            }

            /// <summary>
            /// Reservoir sampling. The first maxSamples durations fill slots in order. After that,
            /// the nth duration replaces a random slot with probability maxSamples/n. For example,
            /// the 200th duration has a random.Next(200) value below 100 half the time.
            /// </summary>
            public void AddLatency(double durationMs, int maxSamples, Random random)
            {
                int count = Interlocked.Increment(ref _totalSeen);

                if (count <= maxSamples)
                {
                    _latencies[count - 1] = durationMs;
                    Interlocked.Increment(ref _latencyCount);
                }
                else
                {
                    int j = random.Next(count);
                    if (j < maxSamples)
                    {
                        _latencies[j] = durationMs;
                    }
                }
            }

            /// <summary>
            /// Copies only the filled slots, so values left behind after a Reset are not returned.
            /// </summary>
            public double[] GetLatencies()
            {
                int count = Math.Min(_latencyCount, MaxLatencySamplesPerBucket);
                var result = new double[count];
                Array.Copy(_latencies, result, count);
                return result;
            }

            /// <summary>
            /// Each call counts as one GenAI call, whatever its token counts.
            /// </summary>
            public void AddGenAiUsage(double costUsd, long inputTokens, long outputTokens)
            {
                _genAiCostUsd += costUsd;
                Interlocked.Add(ref _genAiInputTokens, inputTokens);
                Interlocked.Add(ref _genAiOutputTokens, outputTokens);
                Interlocked.Increment(ref _genAiCalls);
            }

            /// <summary>
            /// The latency array is not cleared. Setting _latencyCount and _totalSeen to zero makes
            /// the old samples unreadable, and new samples overwrite them from slot 0.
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
                _genAiCalls = 0;
            }
        }
    }
}
