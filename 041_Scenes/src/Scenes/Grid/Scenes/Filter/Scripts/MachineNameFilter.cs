/*
 * Matches spans and logs by host name, ignoring case. Equal keeps items from the named host; every
 * other operator keeps items from all other hosts.
 */
using System;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Diagnostics.Scripts;
using Span = IF.APM.Dto.Adx.Data.Span;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    using Log = IF.APM.Dto.Adx.Data.Log;
    public class MachineNameFilter : IFilter<Span>, IFilter<Log>, IEquatable<MachineNameFilter>
    {
        public string Value { get; set; }
        public FilterValueOperators Operator { get; set; }

        public string Label => Value;

        public bool IsMatch(Span item)
        {
            var value = item.GetHostName();
            // Example: Value "web-01" with Equal matches host "WEB-01", and NotEqual rejects it.
            return Operator == FilterValueOperators.Equal
                ? string.Equals(value, Value, StringComparison.OrdinalIgnoreCase)
                : !string.Equals(value, Value, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsMatch(Log item)
        {
            var value = item.GetHostName();
            return Operator == FilterValueOperators.Equal
                ? string.Equals(value, Value, StringComparison.OrdinalIgnoreCase)
                : !string.Equals(value, Value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Equality uses case-sensitive comparison, unlike matching. Filters for "web-01" and
        /// "WEB-01" are distinct list entries even though they match the same items.
        /// </summary>
        public bool Equals(MachineNameFilter other)
        {
            return other != null &&
                   Value == other.Value &&
                   Operator == other.Operator;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MachineNameFilter);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Value, Operator);
        }
    }
}
