using System.Collections.Generic;
using IF.Storage.Abstractions;

namespace IF.Storage.Memory
{
    /// <summary>A repository held in memory, whose current contents can be read at once.</summary>
    public interface IMemoryRepository<T> : IShortTermRepository<T>
    {
        IReadOnlyCollection<T> Items { get; }
    }

    /// <summary>Hands out one shared store per type, so repositories of a type see the same items.</summary>
    public interface IMemoryRepositoryProvider
    {
        MemoryDataStore<T> GetStore<T>();
    }
}
