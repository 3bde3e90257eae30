/*
 * Accumulates key segments and joins them with hyphens, e.g. parts "orders" and "prod" give
 * "orders-prod". Each TryParse call adds at most one segment, so repeated calls append further
 * segments and Clear resets the builder for reuse. Parts hands out a new array, so editing it does
 * not change the builder.
 */
using System;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class FacilityKeyBuilder
    {
        private readonly List<string> _parts = new();

        public string[] Parts => _parts.ToArray();

        public void Clear()
        {
            _parts.Clear();
        }

        public void AddPart(string part)
        {
            _parts.Add(part);
        }

        public bool TryParse(IDictionary<string, object> attributes, string[] keys)
            => TryParse(attributes, keys, s => s);

        public bool TryParse(IDictionary<string, object> attributes, string[] keys, Func<string, string> selector)
        {
            if (attributes is null)
                return false;

            // Keys are tried in order as fallbacks. A key is skipped if its value is missing or
            // null, or if the selector maps it to blank; the first usable key wins.
            foreach (var key in keys)
            {
                if (attributes.TryGetValue(key, out var value) && value is not null)
                {
                    var part = selector.Invoke(value.ToString());
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        AddPart(part);
                        return true;
                    }
                }
            }
            return false;
        }

        public override string ToString()
        {
            return string.Join("-", _parts);
        }
    }
}
