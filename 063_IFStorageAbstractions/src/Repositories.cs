using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace IF.Storage.Abstractions
{
    /// <summary>Adds, queries, groups and deletes stored objects of one type.</summary>
    public interface IShortTermRepository<T> : IDisposable
    {
        Task AddAsync(T obj, CancellationToken cancellationToken = default);

        Task AddAsync(IEnumerable<T> objects, CancellationToken cancellationToken = default);

        IAsyncEnumerable<T> FindAsync(Expression<Func<T, bool>> filter, Sort<T>[] sorts = null, CancellationToken cancellationToken = default);

        IAsyncEnumerable<T> FindAsync(Expression<Func<T, bool>> filter, Sort<T>[] sorts, int take, CancellationToken cancellationToken = default);

        IAsyncEnumerable<TField> DistinctAsync<TField>(Expression<Func<T, TField>> field, Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default);

        Task<long> CountAsync(Expression<Func<T, bool>> filter, TimeSpan? timeout = null, CancellationToken cancellationToken = default);

        IAsyncEnumerable<GroupCount<TKey>> CountByAsync<TKey>(Expression<Func<T, bool>> filter, Expression<Func<T, TKey>> key, TimeSpan? timeout = null, CancellationToken cancellationToken = default);

        /// <summary>Per key: count, minimum, maximum, mean and the requested percentiles (0–100) of the value.</summary>
        IAsyncEnumerable<GroupStatistics<TKey>> StatisticsByAsync<TKey>(Expression<Func<T, bool>> filter, Expression<Func<T, TKey>> key, Expression<Func<T, double>> value, double[] percentiles, TimeSpan? timeout = null, CancellationToken cancellationToken = default);

        Task DeleteAsync(Expression<Func<T, bool>> filter, CancellationToken cancellationToken = default);
    }

    /// <summary>A repository over a persistent store, which may need setting up before first use.</summary>
    public interface ILongTermRepository<T> : IShortTermRepository<T>
    {
        bool ShouldInitialize { get; }

        Task InitializeAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>A repository whose store can keep indexes over sort fields.</summary>
    public interface IIndexedRepository<T>
    {
        Task AddIndexAsync(Sort<T>[] sorts, CancellationToken cancellationToken = default);

        Task DeleteIndexAsync(Sort<T>[] sorts, CancellationToken cancellationToken = default);
    }

    /// <summary>Takes objects to be written to a repository.</summary>
    public interface IRepositoryAddBuffer<T>
    {
        Task AddAsync(T obj, CancellationToken cancellationToken = default);
    }
}
