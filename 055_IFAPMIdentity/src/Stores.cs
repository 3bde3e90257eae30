using System;
using System.Collections.Generic;

namespace IF.APM.Identity;

/// <summary>Where learned address aliases live, keyed by the grid's canonical string.</summary>
public interface IAliasStore
{
    IReadOnlyList<AddressAlias> Find(string gridId, string address);

    /// <summary>Saves the alias, replacing the same service's earlier alias at the address.</summary>
    void Save(string gridId, AddressAlias alias);
}

/// <summary>An alias store whose grids are typed.</summary>
public interface IGridAliasStore
{
    IReadOnlyList<AddressAlias> Find(GridId grid, string address);

    void Save(GridId grid, AddressAlias alias);
}

/// <summary>How long a confirmed address stays live; never longer than <see cref="Maximum"/>.</summary>
public interface IAliasWindowPolicy
{
    TimeSpan Maximum { get; }

    TimeSpan WindowFor(string gridId, AddressAlias alias);
}

/// <summary>The service renames confirmed for a grid.</summary>
public interface IServiceRenameStore
{
    IEnumerable<ServiceRename> For(GridId grid);
}

/// <summary>A ruling that a service now reports under another name.</summary>
public sealed class ServiceRename
{
    public ServiceRename(GridId grid, ServiceIdentity from, ServiceIdentity to, bool isActive = true)
    {
        Grid = grid;
        From = (from ?? throw new ArgumentNullException(nameof(from))).ForService();
        To = (to ?? throw new ArgumentNullException(nameof(to))).ForService();
        IsActive = isActive;
    }

    public GridId Grid { get; }
    public ServiceIdentity From { get; }
    public ServiceIdentity To { get; }
    public bool IsActive { get; }

    public override string ToString() => $"{From} -> {To}";
}

/// <summary>Typed-grid aliases held in memory, over an <see cref="InMemoryAliasStore"/>.</summary>
public sealed class InMemoryGridAliasStore : IGridAliasStore
{
    private readonly InMemoryAliasStore _inner = new();

    public IReadOnlyList<AddressAlias> Find(GridId grid, string address) => _inner.Find(grid.ToString(), address);

    public void Save(GridId grid, AddressAlias alias) => _inner.Save(grid.ToString(), alias);
}

/// <summary>Confirmed renames held in memory for the life of the process.</summary>
public sealed class InMemoryServiceRenameStore : IServiceRenameStore
{
    private readonly object _gate = new();
    private readonly List<ServiceRename> _renames = new();

    public void Add(ServiceRename rename)
    {
        if (rename == null) throw new ArgumentNullException(nameof(rename));
        lock (_gate) _renames.Add(rename);
    }

    public IEnumerable<ServiceRename> For(GridId grid)
    {
        lock (_gate) return _renames.FindAll(r => r.Grid == grid);
    }
}
