// APM API stand-in, grids area: the grid picker, one grid, the spaces, and entering an instance (grid or space; its
// energy as the assistant's chats left it).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Servers.Api;

public sealed class GridsArea : IApiArea
{
    public void Map(RouteGroupBuilder api, StandInData data)
    {
        var store = new GridStore(data);
        api.MapGet("/grids/picker", (HttpContext http) => Results.Json(new
        {
            items = store.GridsFor(ApiCaller.Of(http).Subject)
                .Select(g => store.Describe(g))
                .OrderBy(g => g.EnvironmentName, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
        }, StandInData.Json));

        api.MapGet("/grids/{id:guid}", (HttpContext http, Guid id) =>
            store.Find(id) is not { } grid ? ApiServer.Problem(404, "No such grid.")
            : !store.MayAccess(ApiCaller.Of(http).Subject, grid) ? ApiServer.Problem(403, "This grid is not shared with you.")
            : Results.Json(store.Describe(grid), StandInData.Json));

        api.MapGet("/spaces", () => Results.Json(new
        {
            items = store.Spaces.Select(s => new { s.SecondaryId, s.Name, s.LayoutId })
        }, StandInData.Json));

        api.MapPost("/instances/enter", (HttpContext http, EnterInstanceBody body) =>
        {
            if (body?.TargetSecondaryId is not { } target) return ApiServer.Problem(400, "targetSecondaryId is required.");
            if (store.Find(target) is { } grid)
                return store.MayAccess(ApiCaller.Of(http).Subject, grid)
                    ? Results.Json(Instance(grid.InstanceId ?? grid.SecondaryId, grid.Name, grid.Scope, grid.Assistant, AssistantArea.Live(grid.InstanceId ?? grid.SecondaryId, grid.Energy), data.Read<BusData>("bus")), StandInData.Json)
                    : ApiServer.Problem(403, "This grid is not shared with you.");
            if (store.Spaces.FirstOrDefault(s => s.SecondaryId == target) is { } space)
                return Results.Json(Instance(space.InstanceId ?? space.SecondaryId, space.Name, "Global", space.Assistant, AssistantArea.Live(space.InstanceId ?? space.SecondaryId, space.Energy)), StandInData.Json);
            return ApiServer.Problem(404, "No grid or space has that id.");
        });
    }

    private static object Instance(Guid id, string name, string scope, AssistantTiers tiers, EnergyData energy, BusData bus = null) => new
    {
        instance = new { id, name, scope },
        bus,
        assistant = tiers == null ? null : new
        {
            tiers = new
            {
                heavy = Tier(tiers.Heavy), medium = Tier(tiers.Medium), light = Tier(tiers.Light)
            }
        },
        energy
    };

    private static object Tier(string deployment) => deployment == null ? null : new { deploymentName = deployment };

    public sealed class EnterInstanceBody
    {
        public Guid? TargetSecondaryId { get; set; }
    }
}

/// <summary>The grids, environments, spaces and access lists of ServerData/apm.json.</summary>
public sealed class GridStore
{
    private readonly StandInData _data;

    public GridStore(StandInData data) => _data = data;

    public List<GridData> Grids => _data.Read<List<GridData>>("grids") ?? new();
    public List<EnvironmentData> Environments => _data.Read<List<EnvironmentData>>("environments") ?? new();
    public List<SpaceData> Spaces => _data.Read<List<SpaceData>>("spaces") ?? new();

    /// <summary>Per token subject, the grid ids it may enter ("*" = all).</summary>
    public Dictionary<string, List<string>> Access => _data.Read<Dictionary<string, List<string>>>("access") ?? new();

    public GridData Find(Guid id) => Grids.FirstOrDefault(g => g.SecondaryId == id);

    public bool MayAccess(string subject, GridData grid)
        => Access.TryGetValue(subject, out var ids) && (ids.Contains("*") || ids.Contains(grid.SecondaryId.ToString("D")));

    public IEnumerable<GridData> GridsFor(string subject) => Grids.Where(g => MayAccess(subject, g));

    public GridView Describe(GridData g) => new(g.SecondaryId, g.Name, g.EnvironmentSecondaryId,
        Environments.FirstOrDefault(e => e.SecondaryId == g.EnvironmentSecondaryId)?.Name, g.Description, g.ShowBanner,
        g.Scope, g.NodeCount, g.LayoutSource);
}

public sealed record GridView(Guid SecondaryId, string Name, Guid EnvironmentSecondaryId, string EnvironmentName,
    string Description, bool ShowBanner, string Scope, int? NodeCount, string LayoutSource);

public sealed class GridData
{
    public Guid SecondaryId { get; set; }
    public Guid EnvironmentSecondaryId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool ShowBanner { get; set; }
    public string Scope { get; set; }
    public int? NodeCount { get; set; }
    public string LayoutSource { get; set; }
    public Guid? InstanceId { get; set; }
    public AssistantTiers Assistant { get; set; }
    public EnergyData Energy { get; set; }
}

public sealed class EnvironmentData
{
    public Guid SecondaryId { get; set; }
    public string Name { get; set; }
}

public sealed class SpaceData
{
    public Guid SecondaryId { get; set; }
    public string Name { get; set; }
    public string LayoutId { get; set; }
    public Guid? InstanceId { get; set; }
    public AssistantTiers Assistant { get; set; }
    public EnergyData Energy { get; set; }
}

public sealed class AssistantTiers
{
    public string Heavy { get; set; }
    public string Medium { get; set; }
    public string Light { get; set; }
}

/// <summary>The telemetry bus a grid's instance is reached on: the bus proxy stand-in and the exchange (ServerData/bus.json).</summary>
public sealed class BusData
{
    public string ProxyUrl { get; set; }
    public string Exchange { get; set; }
}

public sealed class EnergyData
{
    public string State { get; set; }
    public int? Level { get; set; }
}
