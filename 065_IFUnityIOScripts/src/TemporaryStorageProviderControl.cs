/*
 * Hands out in-memory repositories that all share one MemoryCache. GetStore lazily makes a single
 * MemoryDataStore per item type. GetRepository and GetBuffer wrap new objects around this provider
 * on each call. OnDestroy disposes the cache when the component goes away.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IF.Storage.Abstractions;
using IF.Storage.Memory;
using IF.Unity.Engine.Scripts;
using Microsoft.Extensions.Caching.Memory;

namespace IF.Unity.IO.Scripts
{
    /// <summary>
    /// The session's temporary storage: in-memory repositories, one shared store per item type, that
    /// live as long as this component.
    /// </summary>
    public class TemporaryStorageProviderControl : StrictMonoBehaviour, IMemoryRepositoryProvider
    {
        private readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());
        /// <summary>
        /// Keyed by item type, and each value is the MemoryDataStore&lt;T&gt; for its key, so the
        /// cast on return holds.
        /// </summary>
        private readonly Dictionary<Type, object> _stores = new Dictionary<Type, object>();

        public MemoryDataStore<T> GetStore<T>()
        {
            // The lock makes concurrent first calls for one type agree on a single store instead
            // of each creating its own.
            lock (_stores)
            {
                if (!_stores.TryGetValue(typeof(T), out var store))
                    _stores[typeof(T)] = store = new MemoryDataStore<T>(_cache);
                return (MemoryDataStore<T>)store;
            }
        }

        public IMemoryRepository<T> GetRepository<T>() => new MemoryRepository<T>(this);

        /// <summary>A writer that adds items to the type's store.</summary>
        public IRepositoryAddBuffer<T> GetBuffer<T>() => new AddBuffer<T>(GetRepository<T>());

        protected override void OnDestroy()
        {
            _cache.Dispose();
            base.OnDestroy();
        }

        private sealed class AddBuffer<T> : IRepositoryAddBuffer<T>
        {
            private readonly IMemoryRepository<T> _repository;
            public AddBuffer(IMemoryRepository<T> repository) => _repository = repository;
            /// <summary>
            /// Each add goes straight to the repository with the caller's token; the buffer holds
            /// nothing itself.
            /// </summary>
            public Task AddAsync(T obj, CancellationToken cancellationToken = default) => _repository.AddAsync(obj, cancellationToken);
        }
    }
}
