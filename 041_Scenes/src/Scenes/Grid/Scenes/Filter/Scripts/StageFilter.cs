/*
 * Matches spans by operation stage. Equal keeps spans at that stage; any other operator keeps
 * spans at every other stage.
 */
using System;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using Span = IF.APM.Dto.Adx.Data.Span;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
public class StageFilter : IFilter<Span>, IEquatable<StageFilter>
{
    public OperationStage Value { get; set; }
    public FilterValueOperators Operator { get; set; }

    /// <summary>
    /// The label is the enum member's name.
    /// </summary>
    public string Label => Value.ToString();

    public bool IsMatch(Span item)
    {
        return Operator == FilterValueOperators.Equal
            ? item.Stage == Value
            : item.Stage != Value;
    }

    public bool Equals(StageFilter other)
    {
        return other != null &&
               Value == other.Value &&
               Operator == other.Operator;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as StageFilter);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Value, Operator);
    }
}
}
