/*
 * Exercises an in-memory repository and the per-type data store beneath it, both backed by a
 * MemoryCache. A private provider hands out one store per row type, so every repository built on
 * the same provider reads and writes the same entries. The repository tests start from five fixed
 * rows and check ordered, limited finds, counts, distinct values, grouped counts, statistics,
 * deletion and refusal after disposal. The store test checks that entries added with an absolute
 * expiry drop out once they lapse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IF.Storage.Abstractions;
using IF.Storage.Memory;
using Microsoft.Extensions.Caching.Memory;
using Xunit;

namespace Program.Tests
{
    public class MemoryStorageTests
    {
        public class Row
        {
            public string Name { get; set; }
            public int Age { get; set; }
        }

        /// <summary>
        /// Creates each store lazily on the first request for a type and returns that same instance
        /// afterwards; all stores share the one Cache.
        /// </summary>
        private sealed class Provider : IMemoryRepositoryProvider
        {
            public readonly MemoryCache Cache = new MemoryCache(new MemoryCacheOptions());
            private readonly Dictionary<Type, object> _stores = new Dictionary<Type, object>();

            public MemoryDataStore<T> GetStore<T>()
            {
                if (!_stores.TryGetValue(typeof(T), out var store))
                    _stores[typeof(T)] = store = new MemoryDataStore<T>(Cache);
                return (MemoryDataStore<T>)store;
            }
        }

        /// <summary>
        /// Rows b1, a2, b3, a4, c9 (name then age), added once singly and once as a batch, so both
        /// add paths are used.
        /// </summary>
        private static async Task<MemoryRepository<Row>> Filled()
        {
            var repository = new MemoryRepository<Row>(new Provider());
            await repository.AddAsync(new Row { Name = "b", Age = 1 });
            await repository.AddAsync(new[] { new Row { Name = "a", Age = 2 }, new Row { Name = "b", Age = 3 }, new Row { Name = "a", Age = 4 }, new Row { Name = "c", Age = 9 } });
            return repository;
        }

        [Fact]
        public async Task Repository_FindsWithSortsThenTake()
        {
            var repository = await Filled();

            // Age < 9 leaves b1, a2, b3, a4; sorting by name, then age descending, gives a4, a2,
            // b3, b1, and the limit of 3 drops b1.
            var sorted = await repository.FindAsync(r => r.Age < 9,
                new[] { new Sort<Row>(r => r.Name), new Sort<Row>(r => r.Age, SortDirections.Descending) }, 3).ToListAsync();

            Assert.Equal(new[] { "a4", "a2", "b3" }, sorted.Select(r => r.Name + r.Age));
            Assert.Equal(5, repository.Items.Count);
            // A limit of 0 is rejected as soon as FindAsync is called, before any enumeration,
            // which is why Assert.Throws is used rather than ThrowsAsync.
            Assert.Throws<ArgumentOutOfRangeException>(() => repository.FindAsync(r => true, null, 0));
        }

        [Fact]
        public async Task Repository_CountsGroupsAndStatistics_DeletesAndRefusesAfterDispose()
        {
            var repository = await Filled();

            Assert.Equal(4, await repository.CountAsync(r => r.Age > 1));
            Assert.Equal(new[] { "a", "b", "c" }, (await repository.DistinctAsync(r => r.Name, r => true).ToListAsync()).OrderBy(n => n));
            var counts = await repository.CountByAsync(r => true, r => r.Name).ToListAsync();
            Assert.Equal("a2 b2 c1", string.Join(" ", counts.OrderBy(c => c.Key).Select(c => c.Key + c.Count)));

            // Group a holds ages 2 and 4, so the mean is 3, while the 50th percentile is expected
            // to be 2, an actual sample rather than an interpolated 3.
            var stats = (await repository.StatisticsByAsync(r => r.Name != "c", r => r.Name, r => r.Age, new[] { 50.0, 100 }).ToListAsync()).Single(s => s.Key == "a");
            Assert.Equal((2L, 2.0, 4.0, 3.0, 2.0, 4.0), (stats.Count, stats.Min, stats.Max, stats.Average, stats.Percentiles[50], stats.Percentiles[100]));
            // A percentile above 100 is refused when the call is made, not when the results are
            // enumerated.
            Assert.Throws<ArgumentOutOfRangeException>(() => repository.StatisticsByAsync(r => true, r => r.Name, r => r.Age, new[] { 101.0 }));

            await repository.DeleteAsync(r => r.Name == "a");
            Assert.Equal(3, repository.Items.Count);
            repository.Dispose();
            await Assert.ThrowsAsync<ObjectDisposedException>(() => repository.AddAsync(new Row()));
        }

        [Fact]
        public async Task DataStore_TracksKeys_AndForgetsEvictedEntries()
        {
            var provider = new Provider();
            var store = provider.GetStore<Row>();
            store.Add(new Row { Name = "kept" });
            // The two brief rows expire 50 ms after insertion while kept has no expiry; after 150
            // ms both Items and a new repository on the same provider see only kept.
            store.AddRange(new[] { new Row { Name = "brief", Age = 1 }, new Row { Name = "brief", Age = 2 } },
                new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMilliseconds(50) });
            Assert.Equal(3, store.Count(r => true));
            Assert.Equal(new[] { "brief", "kept" }, store.Distinct(r => r.Name, r => true).OrderBy(n => n));

            await Task.Delay(150);
            Assert.Equal("kept", store.Items.Single().Name);
            Assert.Single(new MemoryRepository<Row>(provider).Items);

            store.Add(new Row { Name = "x" });
            // RemoveAll returns how many entries it removed.
            Assert.Equal(1, store.RemoveAll(r => r.Name == "x"));
            store.Clear();
            Assert.Empty(store.Find(r => true));
        }
    }
}
