/*
 * Joins filters with logical AND: an item passes only if every added filter passes it, so an empty
 * applicator accepts all items. Where appends to the same instance and returns it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
public class FilterApplicator<T> : IFilter<T>
{
    private readonly List<IFilter<T>> _filters = new List<IFilter<T>>();

    public string Label => "Composite";


    public bool IsMatch(T item)
    {
        return _filters.All(f => f.IsMatch(item));
    }

    public FilterApplicator<T> Where(IEnumerable<IFilter<T>> filters)
    {
        _filters.AddRange(filters);
        return this; // Allows chaining
    }
}
}
