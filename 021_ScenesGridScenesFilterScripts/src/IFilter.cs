namespace Scenes.Grid.Scenes.Filter.Scripts
{
    /// <summary>One filter on the trace or log feed: its label, and whether an item passes it.</summary>
    public interface IFilter<T>
    {
        string Label { get; }
        bool IsMatch(T item);
    }

    public enum FilterValueOperators { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual }

    public enum TimeFilterUnits { Millisecond, Second }
}
