// APM API stand-in, service versions and same-service rulings: the versions each service node ran, open rename
// proposals, and the rename history that confirming, rejecting and undoing write (ServerData/rulings.json; the
// decisions live as long as the server).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Servers.Api;

public sealed class RulingsArea : IApiArea
{
    private readonly object _gate = new();
    private readonly Dictionary<string, object> _decided = new();

    /// <summary>Per server's data, a grid's renames in force (recorded, not separated again): what its layout server folds in.</summary>
    public static readonly System.Runtime.CompilerServices.ConditionalWeakTable<StandInData, Func<Guid, List<(string From, string To)>>> InForce = new();

    public void Map(RouteGroupBuilder api, StandInData data)
    {
        var now = DateTimeOffset.UtcNow;
        var versions = (data.Read<List<VersionData>>("serviceVersions") ?? new()).Select(v => v.Copy()).ToList();
        var proposals = (data.Read<List<ProposalData>>("renameProposals") ?? new()).Select(p => p.Copy()).ToList();
        var history = (data.Read<List<HistoryData>>("renameHistory") ?? new()).Select(h => h.Copy()).ToList();
        InForce.AddOrUpdate(data, grid =>
        {
            lock (_gate) return history.Where(h => h.Grid == grid && h.HistoryKind == "recorded" && h.CanSeparateAgain).Select(h => (h.FromNodeId, h.ToNodeId)).ToList();
        });

        api.MapGet("/grids/{grid:guid}/service-versions", (HttpRequest request, Guid grid, string rangeStart, string rangeEnd,
            string nodeId, string version, string sort, string cursor, int? pageSize) =>
        {
            var start = DateTimeOffset.TryParse(rangeStart, out var s) ? s : DateTimeOffset.MinValue;
            var end = DateTimeOffset.TryParse(rangeEnd, out var e) ? e : DateTimeOffset.MaxValue;
            var rows = versions.Where(v => v.Grid == grid && (nodeId == null || v.NodeId == nodeId) && (version == null || v.Version == version))
                .Select(v => (v, first: now.AddDays(-v.FirstSeenDaysAgo), last: now.AddDays(-v.LastSeenDaysAgo)))
                .Where(x => x.last >= start && x.first <= end)
                .Select(x => new
                {
                    x.v.NodeId, x.v.Version, x.v.Current,
                    // A version first seen before the range is reported at the range start, and says so.
                    FirstSeenAt = x.first < start ? start : x.first, LastSeenAt = x.last, FirstSeenAtRangeStart = x.first < start
                });
            rows = sort switch
            {
                "-firstSeenAt" => rows.OrderByDescending(r => r.FirstSeenAt),
                "firstSeenAt" => rows.OrderBy(r => r.FirstSeenAt),
                _ => rows.OrderBy(r => r.NodeId, StringComparer.Ordinal).ThenByDescending(r => r.FirstSeenAt)
            };
            return Page(request, rows.ToList(), cursor, pageSize);
        });

        api.MapGet("/grids/{grid:guid}/rulings/proposals", (HttpRequest request, Guid grid, string nodeId, string kind, string status,
            string cursor, int? pageSize) =>
        {
            var wanted = status?.Split(',', StringSplitOptions.RemoveEmptyEntries);
            lock (_gate)
                return Page(request, proposals
                    .Where(p => p.Grid == grid && (nodeId == null || p.FromNodeId == nodeId || p.ToNodeId == nodeId)
                                && (kind == null || kind == "rename") && (wanted == null || wanted.Contains(p.Status)))
                    .OrderByDescending(p => p.ProposedAt(now))
                    .Select(p => new
                    {
                        p.ProposalSecondaryId, p.FromNodeId, p.ToNodeId, p.Basis, ProposedAt = p.ProposedAt(now),
                        ProposedBy = new { DisplayName = p.ProposedBy }, p.PrincipalKind
                    }).ToList(), cursor, pageSize);
        });

        api.MapGet("/grids/{grid:guid}/rulings/renames", (HttpRequest request, Guid grid, string nodeId, string cursor, int? pageSize) =>
        {
            lock (_gate)
                return Page(request, history
                    .Where(h => h.Grid == grid && (nodeId == null || h.FromNodeId == nodeId || h.ToNodeId == nodeId))
                    .OrderByDescending(h => h.At(now))
                    .Select(h => new
                    {
                        h.RulingSecondaryId, h.CanSeparateAgain, h.FromNodeId, h.ToNodeId, By = new { DisplayName = h.By },
                        At = h.At(now), h.HistoryKind
                    }).ToList(), cursor, pageSize);
        });

        api.MapPost("/grids/{grid:guid}/rulings/proposals/{id:guid}/confirm", (HttpContext http, Guid grid, Guid id)
            => Decide(http, () => DecideProposal(proposals, history, grid, id, "confirmed", "recorded", ApiCaller.Of(http).Name)));
        api.MapPost("/grids/{grid:guid}/rulings/proposals/{id:guid}/reject", (HttpContext http, Guid grid, Guid id)
            => Decide(http, () => DecideProposal(proposals, history, grid, id, "rejected", "keptApart", ApiCaller.Of(http).Name)));
        api.MapPost("/grids/{grid:guid}/rulings/{id:guid}/undo", (HttpContext http, Guid grid, Guid id) => Decide(http, () =>
        {
            var ruling = history.FirstOrDefault(h => h.Grid == grid && h.RulingSecondaryId == id);
            if (ruling == null) return Refusal(404, "RULING_NOT_FOUND", "No such ruling.");
            if (!ruling.CanSeparateAgain) return Refusal(409, "RENAME_CONFLICT", "This rename can no longer be separated again.");
            ruling.CanSeparateAgain = false;
            var entry = new HistoryData
            {
                Grid = grid, RulingSecondaryId = Guid.NewGuid(), FromNodeId = ruling.FromNodeId, ToNodeId = ruling.ToNodeId,
                By = ApiCaller.Of(http).Name, AtTime = DateTimeOffset.UtcNow, HistoryKind = "separatedAgain"
            };
            history.Add(entry);
            return new { entry.RulingSecondaryId, Outcome = "separatedAgain" };
        }));
    }

    private static object DecideProposal(List<ProposalData> proposals, List<HistoryData> history, Guid grid, Guid id,
        string status, string historyKind, string by)
    {
        var proposal = proposals.FirstOrDefault(p => p.Grid == grid && p.ProposalSecondaryId == id);
        if (proposal == null) return Refusal(404, "PROPOSAL_NOT_FOUND", "No such proposal.");
        if (proposal.Status != "open") return Refusal(409, "PROPOSAL_NOT_OPEN", "This proposal is already decided.");
        proposal.Status = status;
        var entry = new HistoryData
        {
            Grid = grid, RulingSecondaryId = Guid.NewGuid(), FromNodeId = proposal.FromNodeId, ToNodeId = proposal.ToNodeId, By = by,
            AtTime = DateTimeOffset.UtcNow, HistoryKind = historyKind, CanSeparateAgain = historyKind == "recorded"
        };
        history.Add(entry);
        return new { entry.RulingSecondaryId, Outcome = status };
    }

    /// <summary>Runs a decision once per idempotency key: a repeated key gets the first answer again.</summary>
    private IResult Decide(HttpContext http, Func<object> decide)
    {
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        lock (_gate)
        {
            if (key.Length == 0 || !_decided.TryGetValue(key, out var answer))
            {
                answer = decide();
                if (key.Length > 0) _decided[key] = answer;
            }
            return answer as IResult ?? Results.Json(answer, StandInData.Json);
        }
    }

    private static IResult Refusal(int status, string code, string detail)
        => Results.Problem(statusCode: status, title: status == 404 ? "Not found" : "Conflict", detail: detail,
            extensions: new Dictionary<string, object> { ["code"] = code });

    /// <summary>Offset paging: the next link is this route with the next offset as its cursor.</summary>
    private static IResult Page<T>(HttpRequest request, List<T> rows, string cursor, int? pageSize)
    {
        var from = int.TryParse(cursor, out var c) ? c : 0;
        var size = Math.Clamp(pageSize ?? 50, 1, 500);
        var next = from + size < rows.Count
            ? request.Path + QueryString.Create(request.Query.Where(q => q.Key != "cursor")
                .SelectMany(q => q.Value.Select(v => new KeyValuePair<string, string>(q.Key, v)))
                .Append(new KeyValuePair<string, string>("cursor", (from + size).ToString()))).ToString()
            : null;
        return Results.Json(new { Items = rows.Skip(from).Take(size), NextLink = next }, StandInData.Json);
    }

    public sealed class VersionData
    {
        public Guid Grid { get; set; }
        public string NodeId { get; set; }
        public string Version { get; set; }
        public bool Current { get; set; }
        public double FirstSeenDaysAgo { get; set; }
        public double LastSeenDaysAgo { get; set; }
        public VersionData Copy() => (VersionData)MemberwiseClone();
    }

    public sealed class ProposalData
    {
        public Guid Grid { get; set; }
        public Guid ProposalSecondaryId { get; set; }
        public string FromNodeId { get; set; }
        public string ToNodeId { get; set; }
        public string Basis { get; set; }
        public double ProposedHoursAgo { get; set; }
        public string ProposedBy { get; set; }
        public string PrincipalKind { get; set; }
        public string Status { get; set; } = "open";
        public DateTimeOffset ProposedAt(DateTimeOffset now) => now.AddHours(-ProposedHoursAgo);
        public ProposalData Copy() => (ProposalData)MemberwiseClone();
    }

    public sealed class HistoryData
    {
        public Guid Grid { get; set; }
        public Guid RulingSecondaryId { get; set; }
        public bool CanSeparateAgain { get; set; }
        public string FromNodeId { get; set; }
        public string ToNodeId { get; set; }
        public string By { get; set; }
        public double HoursAgo { get; set; }
        public DateTimeOffset? AtTime { get; set; }
        public string HistoryKind { get; set; }
        public DateTimeOffset At(DateTimeOffset now) => AtTime ?? now.AddHours(-HoursAgo);
        public HistoryData Copy() => (HistoryData)MemberwiseClone();
    }
}
