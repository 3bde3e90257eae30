/*
 * Keeps objects of type T in a store obtained from a provider and exposes asynchronous add, find,
 * distinct, delete, count, grouping and statistics operations over it. Each query and delete
 * passes its filter through the overridable PrepareFilter hook, then compiles it to a delegate
 * before handing it to the store. Sorts pass through PrepareSort, and adds pass through
 * PrepareAddAsync before the store sees them. Queries yield results through async enumerables that
 * do their work synchronously. A disposed flag makes the data operations throw, while the index
 * and initialization methods only return completed tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IF.Storage.Abstractions;

namespace IF.Storage.Memory
{
    public class MemoryRepository<T> :
        ILongTermRepository<T>,
        IShortTermRepository<T>,
        IMemoryRepository<T>,
        IIndexedRepository<T>
    {
        /// <summary>
        /// Backing store for every read and write; it is taken from the provider once in the
        /// constructor and never replaced.
        /// </summary>
        private readonly MemoryDataStore<T> _store;
        /// <summary>
        /// Set only by Dispose and never reset, so once disposed the data operations keep throwing.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Reads the store's items directly, without the disposed check that the other data
        /// operations apply.
        /// </summary>
        public IReadOnlyCollection<T> Items => this._store.Items;

        public MemoryRepository(IMemoryRepositoryProvider provider)
        {
            this._store = provider.GetStore<T>();
        }
        
        /// <summary>
        /// Nothing here assigns it, so it stays false unless a derived class sets it.
        /// </summary>
        public bool ShouldInitialize { get; protected set; }
        
        /// <summary>
        /// Called at the start of each data operation; in iterator methods it runs only when
        /// enumeration begins.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(MemoryRepository<T>), "The repository has been disposed.");
            }
        }
        
        public virtual Task InitializeAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public virtual async Task AddAsync(T obj, CancellationToken cancellationToken = default(CancellationToken))
        {
            ThrowIfDisposed();
            // The preparation hook finishes before the object reaches the store, so a derived
            // class can adjust or reject it first.
            await PrepareAddAsync(obj, cancellationToken);
            this._store.Add(obj);
        }

        /// <summary>
        /// Performs additional preparation before adding an object.
        /// </summary>
        protected virtual Task PrepareAddAsync(T obj, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
        
        public virtual async Task AddAsync(IEnumerable<T> objects, CancellationToken cancellationToken = default(CancellationToken))
        {
            ThrowIfDisposed();
            // Materializing once means the caller's sequence is enumerated a single time, and the
            // hook and the store receive the same items.
            var objectsArray = objects.ToArray();
            await PrepareAddAsync(objectsArray, cancellationToken);
            this._store.AddRange(objectsArray);
        }

        /// <summary>
        /// Performs additional preparation before adding objects.
        /// </summary>
        protected virtual Task PrepareAddAsync(IEnumerable<T> objects, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public virtual async IAsyncEnumerable<TField> DistinctAsync<TField>(Expression<Func<T, TField>> field, Expression<Func<T, bool>> filter, [EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
        {
            // Because this is an async iterator, the disposed check and the compilation run on
            // first enumeration, not when the method is called.
            ThrowIfDisposed();
            var compiledFilter = PrepareFilter(filter).Compile();
            var compiledField = field.Compile();
            foreach (var item in this._store.Distinct<TField>(compiledField, compiledFilter))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return item;
            }

            // Gives the async iterator an await, but the task is already complete, so the whole
            // enumeration runs synchronously.
            await Task.CompletedTask;
        }

        public virtual IAsyncEnumerable<T> FindAsync(Expression<Func<T, bool>> filter, Sort<T>[] sorts = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return FindCoreAsync(filter, sorts, take: null, cancellationToken);
        }

        public virtual IAsyncEnumerable<T> FindAsync(Expression<Func<T, bool>> filter, Sort<T>[] sorts, int take, CancellationToken cancellationToken = default(CancellationToken))
        {
            // This overload is not an iterator, so a bad take throws at the call itself: take 0
            // throws here, while take 5 yields at most five items.
            if (take <= 0)
                throw new ArgumentOutOfRangeException(nameof(take), take, "Take at least one object.");
            
            return FindCoreAsync(filter, sorts, take, cancellationToken);
        }

        private async IAsyncEnumerable<T> FindCoreAsync(Expression<Func<T, bool>> filter, Sort<T>[] sorts, int? take, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            var compiledFilter = PrepareFilter(filter).Compile();
            var query = this._store.Find(compiledFilter);

            // Null or empty sorts leave the items in the order the store returns them.
            if (sorts != null && sorts.Length > 0)
            {
                query = ApplySorting(query.AsQueryable(), PrepareSort(sorts));
            }
            
            if (take != null)
            {
                // Take runs after sorting, so it keeps the first N sorted results rather than the
                // first N in store order.
                query = query.Take(take.Value);
            }

            foreach (var item in query)
            {
                // Cancellation is checked once per item, between yields, so a cancelled token
                // stops the stream at the next item.
                cancellationToken.ThrowIfCancellationRequested();
                yield return item;
            }

            await Task.CompletedTask;
        }

        private static IEnumerable<T> ApplySorting(IQueryable<T> query, Sort<T>[] sorts)
        {
            // Stays null until the first sort is seen, which is how the loop chooses between
            // OrderBy and ThenBy.
            IOrderedQueryable<T> orderedQuery = null;
            foreach (var sort in sorts)
            {
                switch (sort.Direction)
                {
                    case SortDirections.Ascending:
                        // For sorts [Name ascending, Age descending] the loop builds
                        // OrderBy(Name).ThenByDescending(Age), so earlier entries take priority.
                        orderedQuery = orderedQuery == null ? query.OrderBy(sort.Field) : orderedQuery.ThenBy(sort.Field);
                        break;
                    case SortDirections.Descending:
                        orderedQuery = orderedQuery == null ? query.OrderByDescending(sort.Field) : orderedQuery.ThenByDescending(sort.Field);
                        break;
                    default:
                        // Any direction other than the two handled ones aborts the whole sort with
                        // an exception.
                        throw new ArgumentOutOfRangeException(nameof(sort.Direction));
                }
            }

            // Falls back to the unsorted query only when the array is empty, which the caller
            // already excludes.
            return orderedQuery ?? query;
        }

        /// <summary>
        /// Runs before each filter is compiled, so an override changes the items seen by find,
        /// distinct, delete, count and the grouped operations alike.
        /// </summary>
        protected virtual Expression<Func<T, bool>> PrepareFilter(Expression<Func<T, bool>> filter)
        {
            return filter;
        }

        /// <summary>
        /// Applied only to non-empty sort arrays, just before ordering in FindCoreAsync.
        /// </summary>
        protected virtual Sort<T>[] PrepareSort(Sort<T>[] sorts)
        {
            return sorts;
        }

        public virtual Task DeleteAsync(Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default(CancellationToken))
        {
            ThrowIfDisposed();
            var prepared = PrepareFilter(filter);
            var compiled = prepared.Compile();
            // The removal happens synchronously, so the returned task is already finished when the
            // caller gets it.
            this._store.RemoveAll(compiled);
            return Task.CompletedTask;
        }

        public virtual Task<long> CountAsync(Expression<Func<T, bool>> filter, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            ThrowIfDisposed();
            var compiled = PrepareFilter(filter).Compile();
            return Task.FromResult(this._store.Count(compiled));
        }

        public virtual async IAsyncEnumerable<GroupCount<TKey>> CountByAsync<TKey>(Expression<Func<T, bool>> filter, Expression<Func<T, TKey>> key, TimeSpan? timeout = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
        {
            ThrowIfDisposed();
            var prepared = PrepareFilter(filter);
            var compiledKey = key.Compile();
            // ToList groups every matching item before the first result is yielded. Groups come
            // out in the order their keys first appear, and each count is the group size as a
            // long.
            var grouped = this._store.Find(prepared.Compile())
                .GroupBy(compiledKey)
                .ToList();
            foreach (var item in grouped)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new GroupCount<TKey>(item.Key, item.LongCount());
            }
            await Task.CompletedTask;
        }

        public virtual IAsyncEnumerable<GroupStatistics<TKey>> StatisticsByAsync<TKey>(Expression<Func<T, bool>> filter, Expression<Func<T, TKey>> key, Expression<Func<T, double>> value, double[] percentiles, TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Validated eagerly because this wrapper is not an iterator, so invalid percentiles
            // throw at the call rather than during enumeration.
            GroupStatistics.ValidatePercentiles(percentiles);

            return StatisticsByCoreAsync(filter, key, value, percentiles, cancellationToken);
        }

        private async IAsyncEnumerable<GroupStatistics<TKey>> StatisticsByCoreAsync<TKey>(Expression<Func<T, bool>> filter, Expression<Func<T, TKey>> key, Expression<Func<T, double>> value, double[] percentiles, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            var prepared = PrepareFilter(filter);
            var compiledKey = key.Compile();
            var compiledValue = value.Compile();
            // Pairs are built lazily, with the key and value delegates applied once per matching
            // item as Compute enumerates them.
            IEnumerable<KeyValuePair<TKey, double>> extracted = 
                this._store.Find(prepared.Compile())
                    .Select(x => new KeyValuePair<TKey, double>(compiledKey(x), compiledValue(x)));

            foreach (var item in GroupStatistics.Compute(extracted, percentiles))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return item;
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns a completed task without touching the store or checking the disposed flag.
        /// </summary>
        public Task AddIndexAsync(Sort<T>[] sorts, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public Task DeleteIndexAsync(Sort<T>[] sorts, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // A second call returns immediately; disposal only sets the flag and leaves the store
            // as it is.
            if (this._disposed)
                return;
            this._disposed = true;
        }
    }
}
