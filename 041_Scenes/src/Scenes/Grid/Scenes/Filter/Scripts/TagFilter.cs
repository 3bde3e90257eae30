/*
 * Matches spans by one attribute key and value, comparing the value as a string and ignoring case.
 */
using System;
using IF.APM.Dto.Adx.Data;
using Span = IF.APM.Dto.Adx.Data.Span;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
public class TagFilter : IFilter<Span>, IEquatable<TagFilter>
{
    public string Key { get; set; }
    public string Value { get; set; }
    public FilterValueOperators Operator { get; set; }

    public string Label => $"{Key}={Value}";

    public bool IsMatch(Span item)
    {
        // A span with no attributes or without the key matches only under NotEqual; every other
        // operator rejects it.
        if (item.Attributes is null  || !item.Attributes.TryGetValue(Key, out object v))
        {
            return Operator switch
            {
                FilterValueOperators.NotEqual => true
                , _ => false
            };
        }

        // The stored value is turned into text first, so an attribute holding the number 500
        // matches Value "500". A null attribute value matches only a null Value.
        bool isMatch = string.Equals(v?.ToString(), Value, StringComparison.OrdinalIgnoreCase);

        // Any operator other than Equal inverts the comparison. With the key present, GreaterThan
        // therefore behaves like NotEqual.
        return Operator switch
        {
            FilterValueOperators.Equal => isMatch
            , _ => !isMatch
        };
    }

    public bool Equals(TagFilter other)
    {
        return other != null &&
               Key == other.Key &&
               Value == other.Value &&
               Operator == other.Operator;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as TagFilter);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Key, Value, Operator);
    }
}
}
