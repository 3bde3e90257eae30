// Stand-in for the Shoebox service (the synthetic system built from a Mermaid diagram): checks a diagram's topology,
// makes a shoebox, "runs" it (one span per service reached, an error for each node or call marked "broken on #N"
// on run N), and shares a link that carries the diagram. Replies as 033's ShoeboxToolContext reads them; a refusal
// is {error}. On 127.0.0.1.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servers.Shoebox;

public sealed class ShoeboxServer : StandInHost
{
    /// <summary>
    /// Only the first link on each line is read, from a source id through a dashed or dotted arrow
    /// to a target id. A Mermaid chain such as A --&gt; B --&gt; C therefore gives only A to B.
    /// Thick ==&gt; links, &amp; groups and the A -- text --&gt; B form give no call at all, though
    /// Mermaid draws all of them.
    /// </summary>
    private static readonly Regex Edge = new(@"^\s*([A-Za-z0-9_]+)(?:\s*[\[\(\{][^\]\)\}]*[\]\)\}])?\s*-[-.]*>(?:\|([^|]*)\|)?\s*([A-Za-z0-9_]+)", RegexOptions.Compiled);
    private readonly ConcurrentDictionary<string, string> _shoeboxes = new();

    public static async Task<ShoeboxServer> StartAsync(int port = 0)
    {
        var server = new ShoeboxServer();
        await server.StartAsync(port, server.Map);
        return server;
    }

    private void Map(WebApplication app)
    {
        app.MapPost("/topology/parse", async (HttpContext http) =>
        {
            var diagram = await Diagram(http);
            var edges = Edges(diagram);
            if (edges.Count == 0) return Error("No calls (A --> B) were found in the diagram.");
            var services = edges.SelectMany(e => new[] { e.From, e.To }).Distinct().ToList();
            var entry = services.FirstOrDefault(s => edges.All(e => e.To != s));
            var cycles = edges.Where(e => Reaches(edges, e.To, e.From)).Select(e => e.From + " -> " + e.To).ToList();
            var notes = entry == null ? new List<string> { "Every service is called by another, so there is no entry point." } : new List<string>();
            return Results.Json(new { entryPoint = entry, services, cycles, notes });
        });
        app.MapPost("/shoebox", async (HttpContext http) =>
        {
            var id = Guid.NewGuid().ToString("N");
            _shoeboxes[id] = await Diagram(http);
            return Results.Json(new { shoeboxId = id });
        });
        app.MapPost("/run", async (HttpContext http, string shoeboxId) =>
        {
            var body = await JsonNode.ParseAsync(http.Request.Body);
            if (shoeboxId == null || !_shoeboxes.ContainsKey(shoeboxId)) return Error("No such shoebox.");
            var diagram = body?["diagram"]?.ToString() ?? _shoeboxes[shoeboxId];
            var run = (int?)body?["runIndex"] ?? 1;
            var lines = diagram.Split('\n');
            var errors = lines.Count(l => l.Contains("broken on #" + run, StringComparison.OrdinalIgnoreCase));
            var spans = Edges(diagram).Count + 1;
            return Results.Json(new { runIndex = run, spans, errors, durationMs = spans * 12 + errors * 40 });
        });
        app.MapPost("/share", async (HttpContext http) =>
        {
            var diagram = await Diagram(http);
            var url = Address + "/edit#" + Convert.ToBase64String(Encoding.UTF8.GetBytes(diagram)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var tooLong = url.Length > 2000;
            return Results.Json(new { url, tooLongForSomeClients = tooLong, hint = tooLong ? "Share the diagram text instead." : null });
        });
    }

    private static IResult Error(string text) => Results.Json(new { error = text });

    private static async Task<string> Diagram(HttpContext http)
        => (await JsonNode.ParseAsync(http.Request.Body))?["diagram"]?.ToString() ?? "";

    private static List<(string From, string To)> Edges(string diagram)
        => diagram.Split('\n').Select(l => Edge.Match(l)).Where(m => m.Success).Select(m => (m.Groups[1].Value, m.Groups[3].Value)).ToList();

    private static bool Reaches(List<(string From, string To)> edges, string from, string to)
    {
        var seen = new HashSet<string>();
        var todo = new Stack<string>(new[] { from });
        while (todo.Count > 0)
        {
            var node = todo.Pop();
            if (node == to) return true;
            if (seen.Add(node)) foreach (var e in edges.Where(e => e.From == node)) todo.Push(e.To);
        }
        return false;
    }
}
