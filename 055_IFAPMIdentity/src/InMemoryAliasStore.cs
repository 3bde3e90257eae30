using System;
using System.Collections.Generic;

namespace IF.APM.Identity;

/// <summary>
/// Holds aliases for the life of the process — a composition for hosts that learn from their own
/// stream, and tests. A restart forgets what the grid had learned, and the mapping is reconfirmed
/// from new evidence rather than trusted from cache.
/// </summary>
public sealed class InMemoryAliasStore : IAliasStore
{
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by grid and address; the list holds one alias per service there.
    /// </summary>
    private readonly Dictionary<(string Grid, string Address), List<AddressAlias>> _aliases = new();

    /// <inheritdoc />
    public IReadOnlyList<AddressAlias> Find(string gridId, string address)
    {
        var key = (Text.Require(gridId, nameof(gridId)), Text.Require(address, nameof(address)));
        lock (_gate)
        {
            // A copy is returned so callers can enumerate it without holding the lock while Save
            // changes the list.
            return _aliases.TryGetValue(key, out var found) ? found.ToArray() : Array.Empty<AddressAlias>();
        }
    }

    /// <inheritdoc />
    public void Save(string gridId, AddressAlias alias)
    {
        var grid = Text.Require(gridId, nameof(gridId));
        if (alias == null)
        {
            throw new ArgumentNullException(nameof(alias));
        }

        lock (_gate)
        {
            var key = (grid, alias.Address);
            if (!_aliases.TryGetValue(key, out var existing))
            {
                existing = new List<AddressAlias>();
                _aliases.Add(key, existing);
            }

            // Replace, not append: this keeps one alias per service per address, which Confirm
            // relies on.
            existing.RemoveAll(e => e.Service.Equals(alias.Service));
            existing.Add(alias);
        }
    }
}
