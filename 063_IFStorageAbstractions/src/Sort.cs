using System;
using System.Linq.Expressions;

namespace IF.Storage.Abstractions
{
    public enum SortDirections
    {
        Ascending,
        Descending,
    }

    /// <summary>One sort key of a query; later sorts in an array only break ties of earlier ones.</summary>
    public class Sort<T>
    {
        public Sort(Expression<Func<T, object>> field, SortDirections direction = SortDirections.Ascending)
        {
            Field = field;
            Direction = direction;
        }

        public Expression<Func<T, object>> Field { get; }

        public SortDirections Direction { get; }
    }
}
