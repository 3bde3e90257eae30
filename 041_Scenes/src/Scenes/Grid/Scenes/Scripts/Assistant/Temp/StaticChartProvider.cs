using System;
using System.Collections.Generic;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Temp
{
    /// <summary>
    /// The pre-configured APM charts (request and error rates, latency p95) over the span metrics: the charts of the
    /// API's default dashboard, whose range data it answers; the ids are fixed so a chart keeps its id between runs.
    /// </summary>
    public class StaticChartProvider
    {
        private const string Calls = "traces_span_metrics_calls_total";
        private const string Buckets = "traces_span_metrics_duration_milliseconds_bucket";

        public IReadOnlyList<RangeChart> GetAllCharts() => new[]
        {
            Chart("6f1c2a8e-3b1d-4c55-9a0e-1d2f3a4b5c01", "Requests per minute", "area", 0,
                $"sum(increase({Calls}[1m]))", "requests"),
            Chart("6f1c2a8e-3b1d-4c55-9a0e-1d2f3a4b5c02", "Errors per minute", "area", 0,
                $"sum(increase({Calls}{{status_code=\"STATUS_CODE_ERROR\"}}[1m]))", "errors"),
            Chart("6f1c2a8e-3b1d-4c55-9a0e-1d2f3a4b5c03", "Latency p95 (ms)", "sparkline", 0,
                $"histogram_quantile(0.95, sum by (le) (rate({Buckets}[1m])))", "ms"),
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
