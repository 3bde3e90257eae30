/*
 * Matches logs by comparing their numeric severity with a threshold. SeverityText serves only as
 * the label.
 */
using System;
using IF.APM.Dto.Adx.Data;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    using Log = IF.APM.Dto.Adx.Data.Log;
public class LogLevelFilter : IFilter<Log>, IEquatable<LogLevelFilter>
{
    public int SeverityNumber { get; set; }
    public string SeverityText { get; set; }
    public FilterValueOperators Operator { get; set; }


    /// <summary>
    /// Falls back to the number when no text is set, e.g. "17".
    /// </summary>
    public string Label => SeverityText ?? SeverityNumber.ToString();

    public bool IsMatch(Log item)
    {
        // Example: GreaterThanOrEqual with SeverityNumber 17 matches logs of severity 17 and
        // above. An unrecognised operator matches every log.
        return Operator switch
        {
            FilterValueOperators.Equal => item.SeverityNumber == SeverityNumber,
            FilterValueOperators.NotEqual => item.SeverityNumber != SeverityNumber,
            FilterValueOperators.GreaterThanOrEqual => item.SeverityNumber >= SeverityNumber,
            FilterValueOperators.LessThanOrEqual => item.SeverityNumber <= SeverityNumber,
            FilterValueOperators.GreaterThan => item.SeverityNumber > SeverityNumber,
            FilterValueOperators.LessThan => item.SeverityNumber < SeverityNumber,
            _ => true
        };
    }

    /// <summary>
    /// SeverityText is left out of equality and the hash. Two filters that differ only in text are
    /// therefore equal, and setting one replaces the other in the manager's list.
    /// </summary>
    public bool Equals(LogLevelFilter other)
    {
        return other is not null
               && SeverityNumber == other.SeverityNumber
               && Operator == other.Operator;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as LogLevelFilter);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(SeverityNumber, Operator);
    }
}
}
