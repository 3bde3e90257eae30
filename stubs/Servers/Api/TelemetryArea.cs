// APM API stand-in, telemetry area: what the API answers about a grid's telemetry, computed from the spans and logs
// it has seen. Like the program, it takes them from the bus: a queue of its own on the broker's telemetry exchange
// (ServerData/bus.json), bound to the OTLP trace and log export messages of every grid ("<message type>.<grid:N>").
// Health, diagnosis, service map and detail, analyses, traces, spans, logs, filters, the dashboards of
// ServerData/telemetry.json and their charts (range data; a PNG rendering) are all derived from those records.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using Google.Protobuf;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using OpenTelemetry.Proto.Common.V1;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Servers.Api;

public sealed record SpanRecord(Guid Grid, string TraceId, string SpanId, string ParentSpanId, string Name, string Service, int Kind,
    DateTime Start, DateTime End, bool Error, string StatusMessage, Dictionary<string, string> Tags, Dictionary<string, string> Resource,
    List<SpanEventRecord> Events)
{
    public double DurationMs => (End - Start).TotalMilliseconds;

    /// <summary>What a client span calls when no instrumented service answers it: peer.service, else server.address, else db.system.</summary>
    public string Peer => Kind == 3 ? Tags.GetValueOrDefault("peer.service") ?? Tags.GetValueOrDefault("server.address") ?? Tags.GetValueOrDefault("db.system") : null;
}

public sealed record SpanEventRecord(string Name, DateTime Time, Dictionary<string, string> Attributes);

public sealed record LogRecordEntry(Guid Grid, string TraceId, string SpanId, DateTime Time, int Severity, string SeverityText, string Body, string Service);

/// <summary>The spans and logs received, newest last: those of the last <see cref="Keep"/>, the longest window the API answers.</summary>
public sealed class TelemetryStore
{
    public static readonly TimeSpan Keep = TimeSpan.FromHours(1);
    public const string TraceMessage = "OpenTelemetry.Proto.Collector.Trace.V1.ExportTraceServiceRequest";
    public const string LogMessage = "OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsServiceRequest";
    private readonly ConcurrentQueue<SpanRecord> _spans = new();
    private readonly ConcurrentQueue<LogRecordEntry> _logs = new();

    public IEnumerable<SpanRecord> Spans(Guid? grid) => _spans.Where(s => grid == null || s.Grid == grid);
    public IEnumerable<LogRecordEntry> Logs(Guid grid) => _logs.Where(l => l.Grid == grid);

    /// <summary>Files one bus message by its routing key (message type, then the grid).</summary>
    public void Add(string routingKey, byte[] body)
    {
        if (!Guid.TryParseExact(routingKey[(routingKey.LastIndexOf('.') + 1)..], "N", out var grid)) return;
        if (routingKey.StartsWith(TraceMessage + "."))
            foreach (var rs in ExportTraceServiceRequest.Parser.ParseFrom(body).ResourceSpans)
            {
                var resource = Map(rs.Resource?.Attributes);
                foreach (var span in rs.ScopeSpans.SelectMany(s => s.Spans))
                    Enqueue(_spans, s => s.Start, new SpanRecord(grid, Hex(span.TraceId), Hex(span.SpanId), Hex(span.ParentSpanId), span.Name,
                        resource.GetValueOrDefault("service.name", "unknown"), (int)span.Kind, Time(span.StartTimeUnixNano), Time(span.EndTimeUnixNano),
                        span.Status?.Code == OpenTelemetry.Proto.Trace.V1.Status.Types.StatusCode.Error, span.Status?.Message, Map(span.Attributes), resource,
                        span.Events.Select(e => new SpanEventRecord(e.Name, Time(e.TimeUnixNano), Map(e.Attributes))).ToList()));
            }
        else if (routingKey.StartsWith(LogMessage + "."))
            foreach (var rl in ExportLogsServiceRequest.Parser.ParseFrom(body).ResourceLogs)
            {
                var service = Map(rl.Resource?.Attributes).GetValueOrDefault("service.name", "unknown");
                foreach (var log in rl.ScopeLogs.SelectMany(s => s.LogRecords))
                    Enqueue(_logs, l => l.Time, new LogRecordEntry(grid, Hex(log.TraceId), Hex(log.SpanId), Time(log.TimeUnixNano), (int)log.SeverityNumber,
                        log.SeverityText, Text(log.Body), service));
            }
    }

    private static void Enqueue<T>(ConcurrentQueue<T> queue, Func<T, DateTime> at, T item)
    {
        queue.Enqueue(item);
        var oldest = DateTime.UtcNow - Keep;
        while (queue.TryPeek(out var first) && at(first) < oldest) queue.TryDequeue(out _);
    }

    private static string Hex(ByteString bytes) => bytes == null || bytes.IsEmpty ? "" : Convert.ToHexStringLower(bytes.Span);
    private static DateTime Time(ulong nanos) => DateTime.UnixEpoch.AddTicks((long)(nanos / 100));

    private static Dictionary<string, string> Map(IEnumerable<KeyValue> attributes)
        => (attributes ?? Enumerable.Empty<KeyValue>()).GroupBy(a => a.Key).ToDictionary(g => g.Key, g => Text(g.Last().Value));

    private static string Text(AnyValue value) => value?.ValueCase switch
    {
        AnyValue.ValueOneofCase.StringValue => value.StringValue,
        AnyValue.ValueOneofCase.BoolValue => value.BoolValue ? "true" : "false",
        AnyValue.ValueOneofCase.IntValue => value.IntValue.ToString(),
        AnyValue.ValueOneofCase.DoubleValue => value.DoubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
        AnyValue.ValueOneofCase.ArrayValue => string.Join(",", value.ArrayValue.Values.Select(Text)),
        AnyValue.ValueOneofCase.BytesValue => Convert.ToHexStringLower(value.BytesValue.Span),
        _ => null
    };

    /// <summary>Takes the telemetry from the broker until <paramref name="stop"/>; reconnects after a failure. Completes <paramref name="bound"/> once the queue is bound.</summary>
    public async Task ConsumeAsync(Bus.BusProxyOptions broker, string exchange, TaskCompletionSource bound, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var factory = new ConnectionFactory { HostName = broker.BrokerHost, Port = broker.BrokerPort, UserName = broker.BrokerUser, Password = broker.BrokerPassword };
                await using var connection = await factory.CreateConnectionAsync(stop);
                await using var channel = await connection.CreateChannelAsync(cancellationToken: stop);
                var closed = new TaskCompletionSource();
                connection.ConnectionShutdownAsync += (_, _) => { closed.TrySetResult(); return Task.CompletedTask; };
                await channel.ExchangeDeclareAsync(exchange, "topic", durable: true, autoDelete: false, cancellationToken: stop);
                var queue = (await channel.QueueDeclareAsync(cancellationToken: stop)).QueueName;
                foreach (var type in new[] { TraceMessage, LogMessage }) await channel.QueueBindAsync(queue, exchange, type + ".*", cancellationToken: stop);
                var consumer = new AsyncEventingBasicConsumer(channel);
                consumer.ReceivedAsync += (_, e) =>
                {
                    try { Add(e.RoutingKey, e.Body.ToArray()); }
                    catch (InvalidProtocolBufferException) { }
                    return Task.CompletedTask;
                };
                await channel.BasicConsumeAsync(queue, autoAck: true, consumer, stop);
                bound.TrySetResult();
                await closed.Task.WaitAsync(stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception) { }
            try { await Task.Delay(TimeSpan.FromSeconds(2), stop); } catch (OperationCanceledException) { return; }
        }
    }
}

public sealed class TelemetryArea : IApiArea
{
    private static readonly TimeSpan DefaultRange = TimeSpan.FromHours(1);
    private const double ApdexTargetMs = 500;

    public void Map(RouteGroupBuilder api, StandInData data)
    {
        var store = new TelemetryStore();
        var lifetime = ((IEndpointRouteBuilder)api).ServiceProvider.GetRequiredService<IHostApplicationLifetime>();
        var bound = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = store.ConsumeAsync(new Bus.BusProxyOptions(), data.Read<BusData>("bus")?.Exchange ?? "apm.telemetry", bound, lifetime.ApplicationStopping);
        bound.Task.Wait(TimeSpan.FromSeconds(3));   // a broker on this machine binds at once; without one the API starts anyway
        var dashboards = data.Read<List<DashboardData>>("dashboards") ?? new();
        var grids = new GridStore(data);
        var exchange = data.Read<BusData>("bus")?.Exchange ?? "apm.telemetry";
        _ = Bus.LayoutServer.RunAsync(new Bus.BusProxyOptions(), exchange, store, grids.Grids.Where(x => x.LayoutSource == "server").Select(x => x.SecondaryId).ToList(),
            grid => RulingsArea.InForce.TryGetValue(data, out var renames) ? renames(grid) : new(), lifetime.ApplicationStopping);
        _ = Bus.ReplayServer.RunAsync(new Bus.BusProxyOptions(), exchange, store, lifetime.ApplicationStopping);

        var g = api.MapGroup("/grids/{grid:guid}/telemetry").AddEndpointFilter(async (context, next) =>
        {
            var grid = grids.Find(Guid.Parse(context.HttpContext.Request.RouteValues["grid"]!.ToString()!));
            if (grid == null) return ApiServer.Problem(404, "No such grid.");
            return grids.MayAccess(ApiCaller.Of(context.HttpContext).Subject, grid) ? await next(context) : ApiServer.Problem(403, "This grid is not shared with you.");
        });

        IResult Json(object value) => Results.Json(value, StandInData.Json);
        List<SpanRecord> InRange(Guid grid, string start, string end) => Window(store.Spans(grid), start, end).ToList();

        g.MapGet("/health", (Guid grid, string rangeStart, string rangeEnd) =>
        {
            var spans = InRange(grid, rangeStart, rangeEnd);
            var services = Services(spans);
            return Json(new
            {
                OverallStatus = services.Any(s => s.Status == "critical") ? "critical" : services.Any(s => s.Status != "healthy") ? "degraded" : "healthy",
                TotalServices = services.Count,
                UnhealthyServices = services.Count(s => s.Status != "healthy"),
                TotalSpans = spans.Count,
                TotalErrors = spans.Count(s => s.Error),
                ErrorRate = Rate(spans),
                Apdex = spans.Count == 0 ? 1 : Math.Round((spans.Count(s => !s.Error && s.DurationMs <= ApdexTargetMs)
                    + spans.Count(s => !s.Error && s.DurationMs > ApdexTargetMs && s.DurationMs <= 4 * ApdexTargetMs) / 2.0) / spans.Count, 3),
                Services = services,
                TopErrors = Errors(spans).Take(5).Select(e => $"{e.Service}: {e.Operation}, {e.Errors} failed {e.Message}".TrimEnd())
            });
        });
        g.MapGet("/diagnosis", (Guid grid, string rangeStart, string rangeEnd) =>
        {
            var issues = Errors(InRange(grid, rangeStart, rangeEnd)).ToList();
            return Json(new { IssueCount = issues.Count, Issues = issues });
        });
        g.MapGet("/service-map", (Guid grid, string rangeStart, string rangeEnd) =>
        {
            var spans = InRange(grid, rangeStart, rangeEnd);
            var services = Services(spans);
            return Json(new { TotalServices = services.Count, Services = services, Dependencies = services.SelectMany(s => s.Dependencies).Except(services.Select(s => s.Name)).Distinct() });
        });
        g.MapGet("/services/{name}", (Guid grid, string name, string rangeStart, string rangeEnd) =>
        {
            var spans = InRange(grid, rangeStart, rangeEnd);
            var summary = Services(spans).FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (summary == null) return ApiServer.Problem(404, $"No telemetry from a service named '{name}' in this range.");
            var own = spans.Where(s => s.Service == summary.Name).ToList();
            return Json(new
            {
                summary.Name, summary.Status, summary.Spans, summary.Errors, summary.ErrorRate,
                P50Ms = Percentile(own, 0.50), P95Ms = Percentile(own, 0.95), P99Ms = Percentile(own, 0.99),
                Instances = own.Select(s => s.Resource.GetValueOrDefault("service.instance.id")).Where(i => i != null).Distinct(),
                TopErrors = Errors(own).Take(5),
                TopEndpoints = Endpoints(own).Take(5),
                summary.Dependencies, summary.Consumers
            });
        });
        g.MapGet("/pressure-points", (Guid grid, string rangeStart, string rangeEnd) =>
        {
            var spans = InRange(grid, rangeStart, rangeEnd);
            var minutes = Math.Max(1, Span(rangeStart, rangeEnd).TotalMinutes);
            return Json(new
            {
                PressurePoints = spans.GroupBy(s => s.Service).Select(s => new
                {
                    Service = s.Key, RequestsPerMinute = Math.Round(s.Count() / minutes, 2), P95Ms = Percentile(s, 0.95), ErrorRate = Rate(s),
                    Callers = spans.Where(p => s.Any(c => c.ParentSpanId == p.SpanId) && p.Service != s.Key).Select(p => p.Service).Distinct().Count()
                }).OrderByDescending(p => p.P95Ms * (1 + p.ErrorRate)).ToList()
            });
        });
        g.MapGet("/trends", (Guid grid, string rangeStart, string rangeEnd) =>
        {
            var (start, end) = Bounds(rangeStart, rangeEnd);
            var middle = start + (end - start) / 2;
            var spans = InRange(grid, rangeStart, rangeEnd);
            return Json(new
            {
                Trends = spans.GroupBy(s => s.Service).Select(s =>
                {
                    var before = s.Where(x => x.Start < middle).ToList();
                    var after = s.Where(x => x.Start >= middle).ToList();
                    return new
                    {
                        Service = s.Key, EarlierSpans = before.Count, LaterSpans = after.Count, EarlierErrorRate = Rate(before), LaterErrorRate = Rate(after),
                        EarlierP95Ms = Percentile(before, 0.95), LaterP95Ms = Percentile(after, 0.95),
                        Direction = Rate(after) > Rate(before) || Percentile(after, 0.95) > 1.2 * Percentile(before, 0.95) ? "worsening"
                            : Rate(after) < Rate(before) ? "improving" : "steady"
                    };
                }).ToList()
            });
        });
        g.MapGet("/alerts", (Guid grid, string rangeStart, string rangeEnd) =>
        {
            var alerts = Services(InRange(grid, rangeStart, rangeEnd)).Where(s => s.ErrorRate > 0.05 || s.P95Ms > 1000).Select(s => new
            {
                s.Name, Severity = s.Status == "critical" ? "critical" : "warning",
                Reason = s.ErrorRate > 0.05 ? $"error rate {s.ErrorRate:P0}" : $"p95 latency {s.P95Ms:0} ms"
            }).ToList();
            return Json(new { AlertCount = alerts.Count, Alerts = alerts });
        });
        g.MapGet("/incidents", (Guid grid, string rangeStart, string rangeEnd) => Json(new
        {
            Events = InRange(grid, rangeStart, rangeEnd).Where(s => s.Error).Select(s => new { At = s.End, s.Service, What = "failed: " + s.Name, Detail = Message(s), s.TraceId })
                .Concat(Window(store.Logs(grid), rangeStart, rangeEnd).Where(l => l.Severity >= 17).Select(l => new { At = l.Time, l.Service, What = "error log", Detail = l.Body, l.TraceId }))
                .OrderBy(e => e.At).TakeLast(50).ToList()
        }));
        g.MapGet("/deployments", (Guid grid, string rangeStart, string rangeEnd) => Json(new
        {
            Changes = InRange(grid, rangeStart, rangeEnd).Where(s => s.Resource.ContainsKey("service.version")).GroupBy(s => s.Service)
                .Select(s => new
                {
                    Service = s.Key,
                    Versions = s.GroupBy(x => x.Resource["service.version"]).Select(v => new { Version = v.Key, FirstSeen = v.Min(x => x.Start), LastSeen = v.Max(x => x.End), ErrorRate = Rate(v) })
                        .OrderBy(v => v.FirstSeen).ToList()
                }).Where(s => s.Versions.Count > 1).ToList()
        }));
        g.MapGet("/comparison", (Guid grid, string baselineStart, string baselineEnd, string currentStart, string currentEnd) =>
        {
            var (cs, ce) = (Parse(currentStart) ?? DateTime.UtcNow.AddMinutes(-15), Parse(currentEnd) ?? DateTime.UtcNow);
            var (bs, be) = (Parse(baselineStart) ?? cs - (ce - cs), Parse(baselineEnd) ?? cs);
            var spans = store.Spans(grid).ToList();
            var current = Services(spans.Where(s => s.Start >= cs && s.Start < ce).ToList());
            var baseline = Services(spans.Where(s => s.Start >= bs && s.Start < be).ToList());
            return Json(new
            {
                Baseline = new { Start = bs, End = be }, Current = new { Start = cs, End = ce },
                Services = current.Select(c => c.Name).Union(baseline.Select(b => b.Name)).Select(n => new
                {
                    Service = n, Baseline = baseline.FirstOrDefault(b => b.Name == n), Current = current.FirstOrDefault(c => c.Name == n)
                })
            });
        });
        g.MapGet("/slowest-endpoints", (Guid grid, string rangeStart, string rangeEnd, string service, int? top) =>
            Json(new { Endpoints = Endpoints(InRange(grid, rangeStart, rangeEnd).Where(s => service == null || s.Service == service)).Take(top ?? 10) }));
        g.MapPost("/logs/search", (Guid grid, string rangeStart, string rangeEnd, int? pageSize, FilterBody filter) => Json(new
        {
            Items = Window(store.Logs(grid), rangeStart, rangeEnd).Where(l => Matches(filter, new() { ["service.name"] = l.Service, ["severity"] = l.SeverityText })
                && (filter?.Search == null || (l.Body ?? "").Contains(filter.Search, StringComparison.OrdinalIgnoreCase))).Reverse().Take(pageSize ?? 100).ToList()
        }));
        g.MapPost("/traces/search", (Guid grid, string rangeStart, string rangeEnd, int? pageSize, FilterBody filter) => Json(new
        {
            Items = InRange(grid, rangeStart, rangeEnd).GroupBy(s => s.TraceId).Select(Summary)
                .Where(t => Matches(filter, new() { ["service.name"] = t.Service, ["status"] = t.Errors > 0 ? "error" : "ok", ["operation"] = t.Operation }))
                .OrderByDescending(t => t.Start).Take(pageSize ?? 50).ToList()
        }));
        SpanRecord Span1(Guid grid, string id) => store.Spans(grid).LastOrDefault(s => s.SpanId == id);
        g.MapGet("/spans/{id}/logs", (Guid grid, string id) => Json(new { Items = store.Logs(grid).Where(l => l.SpanId == id).ToList() }));
        g.MapGet("/spans/{id}/trace", (Guid grid, string id) => Span1(grid, id) is { } span
            ? Json(new { Trace = Summary(store.Spans(grid).Where(s => s.TraceId == span.TraceId)), Spans = store.Spans(grid).Where(s => s.TraceId == span.TraceId).Select(Brief) })
            : ApiServer.Problem(404, "No span with that id."));
        g.MapGet("/spans/{id}/tags", (Guid grid, string id) => Span1(grid, id) is { } span
            ? Json(new { span.SpanId, span.Name, span.Service, Tags = span.Tags, ResourceTags = span.Resource }) : ApiServer.Problem(404, "No span with that id."));
        g.MapGet("/spans/{id}/events", (Guid grid, string id) => Span1(grid, id) is { } span
            ? Json(new { span.SpanId, span.Events }) : ApiServer.Problem(404, "No span with that id."));
        g.MapGet("/traces/{id}/spans", (Guid grid, string id) => Json(new { Items = store.Spans(grid).Where(s => s.TraceId == id).OrderBy(s => s.Start).Select(Brief).ToList() }));
        g.MapGet("/traces/{id}/errors", (Guid grid, string id) => Json(new
        {
            Items = store.Spans(grid).Where(s => s.TraceId == id && (s.Error || s.Events.Any(e => e.Name == "exception"))).Select(s => new
            {
                s.SpanId, s.Name, s.Service, Message = Message(s),
                StackTrace = s.Events.FirstOrDefault(e => e.Name == "exception")?.Attributes.GetValueOrDefault("exception.stacktrace")
            }).ToList()
        }));
        g.MapGet("/traces/{id}/logs", (Guid grid, string id) => Json(new { Items = store.Logs(grid).Where(l => l.TraceId == id).OrderBy(l => l.Time).ToList() }));
        g.MapGet("/traces/filters", (Guid grid, string rangeStart, string rangeEnd) =>
        {
            var spans = InRange(grid, rangeStart, rangeEnd);
            // Under the keys the program filters spans on: the host (resource host.name), then each span tag.
            return Json(new { Facets = new[] { Facet("host.name", spans.Select(s => s.Resource.GetValueOrDefault("host.name"))) }
                .Concat(spans.SelectMany(s => s.Tags.Keys).Distinct().OrderBy(k => k, StringComparer.Ordinal).Select(k => Facet(k, spans.Select(s => s.Tags.GetValueOrDefault(k))))) });
        });
        g.MapGet("/logs/filters", (Guid grid, string rangeStart, string rangeEnd) =>
        {
            var logs = Window(store.Logs(grid), rangeStart, rangeEnd).ToList();
            return Json(new { Facets = new[] { Facet("service.name", logs.Select(l => l.Service)), Facet("severity", logs.Select(l => l.SeverityText ?? l.Severity.ToString())) } });
        });
        g.MapGet("/dashboards/{id:guid}", (Guid id) => dashboards.FirstOrDefault(d => d.SecondaryId == id) is { } d
            ? Json(new { d.Name, Items = d.Items.Select(i => new { i.ChartSecondaryId, i.Title }) }) : ApiServer.Problem(404, "No such dashboard."));

        ChartData Chart(Guid id) => dashboards.SelectMany(d => d.Items).FirstOrDefault(c => c.ChartSecondaryId == id);
        g.MapGet("/charts/{id:guid}/data", (Guid grid, Guid id, string rangeStart, string rangeEnd) =>
        {
            if (Chart(id) is not { } chart) return ApiServer.Problem(404, "No such chart.");
            var (start, end) = Bounds(rangeStart, rangeEnd);
            return Json(new { chart.Title, chart.Metric, Points = Series(store.Spans(grid).ToList(), chart.Metric, start, end).Select(p => new { At = p.At, p.Value }) });
        });
        g.MapGet("/charts/{id:guid}/render", (Guid grid, Guid id, int? width, int? height, string startUtc, string endUtc, string theme, int? lastNMinutes) =>
        {
            if (Chart(id) is not { } chart) return ApiServer.Problem(404, "No such chart.");
            var end = Parse(endUtc) ?? DateTime.UtcNow;
            var start = Parse(startUtc) ?? end.AddMinutes(-(lastNMinutes ?? 60));
            var points = Series(store.Spans(grid).ToList(), chart.Metric, start, end).Select(p => p.Value).ToList();
            return Results.File(Png.Bars(Math.Clamp(width ?? 640, 16, 4000), Math.Clamp(height ?? 360, 16, 3000), points, theme != "light"), "image/png");
        });
    }

    // --- what the answers are computed with ---

    private static IEnumerable<SpanRecord> Window(IEnumerable<SpanRecord> spans, string start, string end)
    {
        var (s, e) = Bounds(start, end);
        return spans.Where(x => x.Start >= s && x.Start <= e);
    }

    private static IEnumerable<LogRecordEntry> Window(IEnumerable<LogRecordEntry> logs, string start, string end)
    {
        var (s, e) = Bounds(start, end);
        return logs.Where(x => x.Time >= s && x.Time <= e);
    }

    private static (DateTime Start, DateTime End) Bounds(string start, string end)
    {
        var e = Parse(end) ?? DateTime.UtcNow.AddMinutes(1);
        return (Parse(start) ?? e - DefaultRange, e);
    }

    private static TimeSpan Span(string start, string end) { var (s, e) = Bounds(start, end); return e - s; }

    private static DateTime? Parse(string value) => DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at.UtcDateTime : null;

    private static double Rate(IEnumerable<SpanRecord> spans) { var list = spans as IList<SpanRecord> ?? spans.ToList(); return list.Count == 0 ? 0 : Math.Round(list.Count(s => s.Error) / (double)list.Count, 4); }

    private static double Percentile(IEnumerable<SpanRecord> spans, double p)
    {
        var sorted = spans.Select(s => s.DurationMs).OrderBy(d => d).ToList();
        return sorted.Count == 0 ? 0 : Math.Round(sorted[Math.Min(sorted.Count - 1, (int)Math.Ceiling(p * sorted.Count) - 1)], 1);
    }

    private static string Message(SpanRecord span) => span.Events.FirstOrDefault(e => e.Name == "exception")?.Attributes.GetValueOrDefault("exception.message") ?? span.StatusMessage;

    /// <summary>Per service: spans, errors, rate, p95, status, and its calls both ways (child spans in other services, uninstrumented peers).</summary>
    private static List<ServiceSummary> Services(List<SpanRecord> spans)
    {
        var byId = spans.GroupBy(s => s.SpanId).ToDictionary(g => g.Key, g => g.Last());
        var calls = spans.Where(s => byId.TryGetValue(s.ParentSpanId, out var p) && p.Service != s.Service).Select(s => (From: byId[s.ParentSpanId].Service, To: s.Service))
            .Concat(spans.Where(s => s.Peer != null && !spans.Any(c => c.ParentSpanId == s.SpanId && c.Service != s.Service)).Select(s => (From: s.Service, To: s.Peer)))
            .Distinct().ToList();
        return spans.GroupBy(s => s.Service).Select(s =>
        {
            var rate = Rate(s);
            return new ServiceSummary(s.Key, rate >= 0.5 ? "critical" : rate > 0 ? "degraded" : "healthy", s.Count(), s.Count(x => x.Error), rate, Percentile(s, 0.95),
                calls.Where(c => c.From == s.Key).Select(c => c.To).ToList(), calls.Where(c => c.To == s.Key).Select(c => c.From).ToList());
        }).OrderBy(s => s.Name, StringComparer.Ordinal).ToList();
    }

    private sealed record ServiceSummary(string Name, string Status, long Spans, long Errors, double ErrorRate, double P95Ms, List<string> Dependencies, List<string> Consumers);

    private sealed record Issue(string Service, string Operation, long Errors, double ErrorRate, string Message);

    private static IEnumerable<Issue> Errors(IEnumerable<SpanRecord> spans) => spans.GroupBy(s => (s.Service, s.Name)).Where(g => g.Any(s => s.Error))
        .Select(g => new Issue(g.Key.Service, g.Key.Name, g.Count(s => s.Error), Rate(g), g.Where(s => s.Error).Select(Message).LastOrDefault(m => m != null)))
        .OrderByDescending(i => i.Errors);

    private static IEnumerable<object> Endpoints(IEnumerable<SpanRecord> spans) => spans.Where(s => s.Kind != 3).GroupBy(s => (s.Service, s.Name))
        .Select(g => new { g.Key.Service, Operation = g.Key.Name, Calls = g.Count(), P95Ms = Percentile(g, 0.95), ErrorRate = Rate(g) })
        .OrderByDescending(e => e.P95Ms);

    private sealed record TraceSummary(string TraceId, string Operation, string Service, DateTime Start, double DurationMs, int SpanCount, int Errors);

    private static TraceSummary Summary(IEnumerable<SpanRecord> trace)
    {
        var spans = trace.ToList();
        var root = spans.FirstOrDefault(s => s.ParentSpanId == "" || spans.All(p => p.SpanId != s.ParentSpanId)) ?? spans[0];
        return new TraceSummary(root.TraceId, root.Name, root.Service, spans.Min(s => s.Start), (spans.Max(s => s.End) - spans.Min(s => s.Start)).TotalMilliseconds,
            spans.Count, spans.Count(s => s.Error));
    }

    private static object Brief(SpanRecord s) => new { s.SpanId, s.ParentSpanId, s.Name, s.Service, s.Kind, s.Start, s.DurationMs, s.Error, s.StatusMessage };

    private static object Facet(string key, IEnumerable<string> values)
        => new { Key = key, Values = values.Where(v => v != null).GroupBy(v => v).Select(v => new { Value = v.Key, Count = v.Count() }).OrderByDescending(v => v.Count).ToList() };

    private static bool Matches(FilterBody filter, Dictionary<string, string> item)
        => filter?.Facets == null || filter.Facets.All(f => f.Values == null || f.Values.Count == 0 || (item.TryGetValue(f.Key ?? "", out var v) && f.Values.Contains(v)));

    /// <summary>One point a minute: "requests" (spans), "errors" (failed spans) or "p95" (latency, ms).</summary>
    private static List<(DateTime At, double Value)> Series(List<SpanRecord> spans, string metric, DateTime start, DateTime end)
    {
        var points = new List<(DateTime, double)>();
        for (var at = new DateTime(start.Ticks - start.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc); at < end; at = at.AddMinutes(1))
        {
            var minute = spans.Where(s => s.Start >= at && s.Start < at.AddMinutes(1)).ToList();
            points.Add((at, metric switch { "errors" => minute.Count(s => s.Error), "p95" => Percentile(minute, 0.95), _ => minute.Count }));
        }
        return points;
    }

    public sealed class FilterBody
    {
        public List<FacetBody> Facets { get; set; }
        public string Search { get; set; }
    }

    public sealed class FacetBody
    {
        public string Key { get; set; }
        public List<string> Values { get; set; }
    }

    public sealed class DashboardData
    {
        public Guid SecondaryId { get; set; }
        public string Name { get; set; }
        public List<ChartData> Items { get; set; } = new();
    }

    public sealed class ChartData
    {
        public Guid ChartSecondaryId { get; set; }
        public string Title { get; set; }
        public string Metric { get; set; }
    }
}

/// <summary>A bar chart as an RGB PNG (one bar per value, scaled to the largest).</summary>
public static class Png
{
    private static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static byte[] Bars(int width, int height, IReadOnlyList<double> values, bool dark)
    {
        var max = values.Count == 0 ? 0 : values.Max();
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < width; x++)
            {
                var i = values.Count == 0 ? -1 : x * values.Count / width;
                var bar = i >= 0 && max > 0 && height - y <= values[i] / max * (height - 4);
                byte[] rgb = bar ? new byte[] { 80, 170, 255 } : dark ? new byte[] { 24, 26, 32 } : new byte[] { 245, 245, 245 };
                raw.Write(rgb);
            }
        }
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2;   // 8-bit RGB
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var head = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        png.Write(head);
        png.Write(data);
        var crc = 0xFFFFFFFFu;
        foreach (var b in head.Skip(4).Concat(data)) crc = Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
        var tail = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(tail, crc ^ 0xFFFFFFFFu);
        png.Write(tail);
    }
}
