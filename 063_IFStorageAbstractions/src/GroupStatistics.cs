/*
 * Result shapes for grouped counts and grouped statistics, plus an in-memory computation of the
 * latter: values are grouped by key, each group is sorted, and minimum, maximum, mean and
 * nearest-rank percentiles are read from the sorted array. Compute checks no ranges itself, so
 * percentiles go through ValidatePercentiles first; a value above 100 would index past the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.Storage.Abstractions
{
    public class GroupCount<TKey>
    {
        public GroupCount(TKey key, long count)
        {
            Key = key;
            Count = count;
        }

        public TKey Key { get; }

        public long Count { get; }
    }

    public class GroupStatistics<TKey>
    {
        public GroupStatistics(TKey key, long count, double min, double max, double average, IReadOnlyDictionary<double, double> percentiles)
        {
            Key = key;
            Count = count;
            Min = min;
            Max = max;
            Average = average;
            Percentiles = percentiles;
        }

        public TKey Key { get; }

        public long Count { get; }

        public double Min { get; }

        public double Max { get; }

        public double Average { get; }

        /// <summary>Each requested percentile (0–100) and its value by nearest rank.</summary>
        public IReadOnlyDictionary<double, double> Percentiles { get; }
    }

    public static class GroupStatistics
    {
        /// <summary>Percentiles are given from 0 to 100; null asks for none.</summary>
        public static void ValidatePercentiles(double[] percentiles)
        {
            if (percentiles == null)
                return;
            foreach (var p in percentiles)
            {
                // NaN fails every comparison, so without its own test it would pass both range
                // checks.
                if (double.IsNaN(p) || p < 0 || p > 100)
                    throw new ArgumentOutOfRangeException(nameof(percentiles), p, "A percentile is from 0 to 100.");
            }
        }

        public static IEnumerable<GroupStatistics<TKey>> Compute<TKey>(IEnumerable<KeyValuePair<TKey, double>> values, double[] percentiles)
        {
            // Compute is an iterator and runs only when enumerated; GroupBy makes no empty groups,
            // so sorted[0] and sorted[^1] always exist, and empty input yields nothing.
            foreach (var group in values.GroupBy(v => v.Key))
            {
                var sorted = group.Select(v => v.Value).OrderBy(v => v).ToArray();
                var ranks = new Dictionary<double, double>();
                foreach (var p in percentiles ?? Array.Empty<double>())
                {
                    // Nearest rank: the smallest value with at least p% of the values at or below it.
                    var rank = (int)Math.Ceiling(p / 100 * sorted.Length);
                    // For values 10, 20, 30, 40: p = 50 gives rank ceil(2.0) = 2, so 20; p = 0
                    // gives rank 0, raised to 1, so 10; p = 100 gives 40. A repeated percentile
                    // overwrites its own entry.
                    ranks[p] = sorted[Math.Max(rank, 1) - 1];
                }

                yield return new GroupStatistics<TKey>(group.Key, sorted.Length, sorted[0], sorted[^1], sorted.Average(), ranks);
            }
        }
    }
}
