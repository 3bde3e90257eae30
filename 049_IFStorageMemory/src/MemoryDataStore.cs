/*
 * Stores T items in an IMemoryCache under generated keys and tracks those keys in a concurrent
 * dictionary, because the cache itself cannot be enumerated. Add writes each item under a new key.
 * Every query walks the tracked keys and reads each one back from the cache, skipping keys whose
 * entry is gone or whose value is null. When entry options are passed, an eviction callback
 * untracks the key. Without options, a key stays tracked until RemoveAll or Clear drops it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Memory;

namespace IF.Storage.Memory
{
    public sealed class MemoryDataStore<T>
    {
        public IReadOnlyCollection<T> Items
        {
            get
            {
                var items = new List<T>();
                foreach (var key in _keys.Keys)
                {
                    // A stored null is treated like a missing entry, so it is never returned.
                    if (_cache.TryGetValue(key, out T val) && val != null)
                    {
                        items.Add(val);
                    }
                }

                return items;
            }
        }

        public MemoryDataStore(IMemoryCache cache)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _typePrefix = typeof(T).FullName + ":";
        }

        public void Add(T item, MemoryCacheEntryOptions options = null)
        {
            var key = GenerateKey();
            _keys.TryAdd(key, default);
            if (options != null)
            {
                // The callback is registered on the caller's options object, so it runs for
                // entries set with those options and removes the evicted key from tracking.
                options.RegisterPostEvictionCallback((evictedKey, value, reason, state) =>
                {
                    if(evictedKey is string k)
                        _keys.TryRemove(k, out _);
                });
                _cache.Set(key, item, options);
            }
            else
            {
                _cache.Set(key, item);
            }
        }

        public void AddRange(IEnumerable<T> items, MemoryCacheEntryOptions options = null)
        {
            foreach (var item in items)
                Add(item, options);
        }

        public int RemoveAll(Func<T, bool> predicate)
        {
            // Matches are gathered in a first pass and removed in a second, so the return value is
            // the number that matched, for example 3 matches give 3.
            var keys = new List<string>();
            foreach (var key in _keys.Keys)
            {
                if (_cache.TryGetValue(key, out T val) && val != null && predicate(val))
                {
                    keys.Add(key);
                }
            }

            foreach (var key in keys)
            {
                _cache.Remove(key);
                _keys.TryRemove(key, out _);
            }

            return keys.Count;
        }

        public long Count(Func<T, bool> predicate)
        {
            long count = 0;
            foreach (var key in _keys.Keys)
            {
                if (_cache.TryGetValue(key, out T val) && val != null && predicate(val))
                {
                    count++;
                }
            }

            return count;
        }

        public IEnumerable<T> Find(Func<T, bool> predicate)
        {
            var list = new List<T>();
            foreach (var key in _keys.Keys)
            {
                if (_cache.TryGetValue(key, out T val) && val != null && predicate(val))
                {
                    list.Add(val);
                }
            }

            return list;
        }

        /// <summary>
        /// The HashSet drops repeated field values by their default equality, and its order is
        /// unspecified.
        /// </summary>
        public IEnumerable<TField> Distinct<TField>(Func<T, TField> fieldSelector, Func<T, bool> predicate)
        {
            var set = new HashSet<TField>();

            foreach (var key in _keys.Keys)
            {
                if (_cache.TryGetValue(key, out T val) && val != null && predicate(val))
                {
                    set.Add(fieldSelector(val));
                }
            }

            return set;
        }

        public void Clear()
        {
            foreach (var key in _keys.Keys)
                _cache.Remove(key);
            _keys.Clear();
        }

        private string GenerateKey()
            => string.Format("{0}{1}", _typePrefix, Guid.NewGuid());

        private readonly IMemoryCache _cache;
        private readonly string _typePrefix;
        /// <summary>
        /// Used as a concurrent set of keys, and the byte values are ignored.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _keys = new ConcurrentDictionary<string, byte>();
    }
}
