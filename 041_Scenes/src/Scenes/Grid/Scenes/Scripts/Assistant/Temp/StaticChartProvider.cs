using System;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Temp
{
    /// <summary>
    /// The pre-configured APM charts (Apdex, latency percentiles, request and error rates, distributions) over the
    /// span metrics; the ids are fixed so a chart keeps its id between runs.
    /// </summary>
    public class StaticChartProvider
    {
        private const string Calls = "traces_span_metrics_calls_total";
        private const string Buckets = "traces_span_metrics_duration_milliseconds_bucket";

        public IReadOnlyList<RangeChart> GetAllCharts() => new[]
        {
            Chart("a1f0c001-0000-4000-8000-000000000001", "Apdex (500 ms)", "gauge", 2,
                $"(sum(rate({Buckets}{{le=\"500\"}}[5m])) + sum(rate({Buckets}{{le=\"2000\"}}[5m]))) / 2 / sum(rate({Calls}[5m]))", "Apdex"),
            Chart("a1f0c001-0000-4000-8000-000000000002", "Latency p50", "sparkline", 0,
                $"histogram_quantile(0.5, sum by (le) (rate({Buckets}[5m])))", "ms"),
            Chart("a1f0c001-0000-4000-8000-000000000003", "Latency p95", "sparkline", 0,
                $"histogram_quantile(0.95, sum by (le) (rate({Buckets}[5m])))", "ms"),
            Chart("a1f0c001-0000-4000-8000-000000000004", "Latency p99", "area", 0,
                $"histogram_quantile(0.99, sum by (le) (rate({Buckets}[5m])))", "ms"),
            Chart("a1f0c001-0000-4000-8000-000000000005", "Request rate by service", "area", 1,
                $"sum by (service_name) (rate({Calls}[1m]))", "req/s"),
            Chart("a1f0c001-0000-4000-8000-000000000006", "Error rate", "scalar", 2,
                $"sum(rate({Calls}{{status_code=\"STATUS_CODE_ERROR\"}}[5m])) / sum(rate({Calls}[5m])) * 100", "%"),
            Chart("a1f0c001-0000-4000-8000-000000000007", "Errors by service", "donut", 0,
                $"sum by (service_name) (increase({Calls}{{status_code=\"STATUS_CODE_ERROR\"}}[1h]))", "errors"),
            Chart("a1f0c001-0000-4000-8000-000000000008", "Duration distribution", "flat-bar", 0,
                $"sum by (le) (increase({Buckets}[1h]))", "spans"),
            Chart("a1f0c001-0000-4000-8000-000000000009", "Slowest operations (p95)", "table", 0,
                $"topk(10, histogram_quantile(0.95, sum by (le, span_name) (rate({Buckets}[5m]))))", "ms"),
        };

        private static RangeChart Chart(string id, string title, string type, int decimals, string query, string yAxis) => new RangeChart
        {
            Id = Guid.Parse(id),
            Title = title,
            Type = type,
            YAxisDecimals = decimals,
            Query = query,
            XAxisTitle = "Time",
            YAxisTitle = yAxis,
            DefaultLabel = title,
        };
    }
}
