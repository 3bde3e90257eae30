/*
 * Matches spans whose duration compares to a threshold given in seconds or milliseconds. It also
 * builds a short display label and defines value equality, so the filter manager can find and
 * remove an equal filter.
 */
using System;
using IF.APM.Dto.Adx.Data;
using Span = IF.APM.Dto.Adx.Data.Span;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
public class DurationFilter : IFilter<Span>, IEquatable<DurationFilter>
{
    public long Value { get; set; }
    public TimeFilterUnits Unit { get; set; }
    public FilterValueOperators Operator { get; set; }

    public string Label
    {
        get
        {
            // NotEqual and any operator not listed here all display as "!=".
            string op = Operator switch
            {
                FilterValueOperators.GreaterThanOrEqual => ">=",
                FilterValueOperators.LessThanOrEqual => "<=",
                FilterValueOperators.GreaterThan => ">",
                FilterValueOperators.LessThan => "<",
                FilterValueOperators.Equal => "=",
                _ => "!="
            };

            // Any unit other than Second is shown and treated as milliseconds.
            string unit = Unit == TimeFilterUnits.Second ? "s" : "ms";
            return $"{op} {Value}{unit}";
        }
    }

    public bool IsMatch(Span item)
    {
        long actual = item.DurationMs;
        // Example: Value 2 with Unit Second gives an expected 2000 ms, so with GreaterThan a 2500
        // ms span matches and the label reads "> 2s".
        long expected = Unit == TimeFilterUnits.Second ? Value * 1000L : Value;

        // An unrecognised operator lets every span through.
        return Operator switch
        {
            FilterValueOperators.Equal => actual == expected,
            FilterValueOperators.NotEqual => actual != expected,
            FilterValueOperators.GreaterThan => actual > expected,
            FilterValueOperators.GreaterThanOrEqual => actual >= expected,
            FilterValueOperators.LessThan => actual < expected,
            FilterValueOperators.LessThanOrEqual => actual <= expected,
            _ => true
        };
    }

    /// <summary>
    /// Compares all three properties, which is what the filter manager's list lookup uses to
    /// replace or remove an entry.
    /// </summary>
    public bool Equals(DurationFilter other)
    {
        return other != null &&
               Value == other.Value &&
               Unit == other.Unit &&
               Operator == other.Operator;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as DurationFilter);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Value, Unit, Operator);
    }
}
}
