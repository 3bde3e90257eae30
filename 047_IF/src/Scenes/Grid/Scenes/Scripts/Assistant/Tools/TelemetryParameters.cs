using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    /// Parameters requiring a time range to be specified.
    /// </summary>
    public class TimeRangeParameters
    {
        /// <summary>
        /// Gets or sets the start of the time range (inclusive) as a UTC <see cref="DateTimeOffset"/>.
        /// </summary>
        [Required]
        [Description(
            "Start of the time range (inclusive). ISO 8601 format, e.g. '2025-03-19T00:00:00Z'. Must be earlier than RangeEnd.")]
        public DateTimeOffset RangeStart { get; set; }

        /// <summary>
        /// Gets or sets the end of the time range (inclusive) as a UTC <see cref="DateTimeOffset"/>.
        /// </summary>
        [Required]
        [Description(
            "End of the time range (inclusive). ISO 8601 format, e.g. '2025-03-20T00:00:00Z'. Must be later than RangeStart.")]
        public DateTimeOffset RangeEnd { get; set; }
    }

    // These flow into the JSON schema the model sees, so a name that does not mean something
    // sends it hunting.
    /// <summary>
    /// Parameters for querying time-series chart data.
    /// </summary>
    public class ChartDataParameters : TimeRangeParameters
    {
        /// <summary>
        /// Gets or sets the secondary GUID that uniquely identifies the chart to query.
        /// </summary>
        [Required]
        [Description(
            "The GUID of the chart to query. GetDashboard reports a ChartSecondaryId and title for every tile on a dashboard.")]
        public Guid ChartId { get; set; }
    }

    /// <summary>
    /// Parameters that identify a specific span by its OpenTelemetry span ID.
    /// </summary>
    public class SpanIdParameters
    {
        /// <summary>
        /// Gets or sets the OpenTelemetry span ID string.
        /// </summary>
        [Required]
        [Description(
            "The OpenTelemetry span ID string that uniquely identifies the trace entry or log entry. " +
            "This is a hex string (e.g. 'a1b2c3d4e5f60718'), NOT a GUID.")]
        public string SpanId { get; set; }
    }

    /// <summary>
    /// Parameters that identify a distributed trace by its OpenTelemetry trace ID.
    /// </summary>
    public class TraceIdParameters
    {
        /// <summary>
        /// Gets or sets the OpenTelemetry trace ID string.
        /// </summary>
        [Required]
        [Description(
            "The OpenTelemetry trace ID string that correlates all spans in a distributed trace. " +
            "This is a 32-character hex string (e.g. 'a1b2c3d4e5f60718a1b2c3d4e5f60718'), NOT a GUID.")]
        public string TraceId { get; set; }
    }

    /// <summary>
    /// Parameters that identify a dashboard by its secondary GUID.
    /// </summary>
    public class DashboardIdParameters
    {
        /// <summary>
        /// Gets or sets the secondary GUID that uniquely identifies the dashboard.
        /// </summary>
        [Required]
        [Description("The GUID that uniquely identifies the dashboard to retrieve.")]
        public Guid DashboardSecondaryId { get; set; }
    }

    /// <summary>
    /// Parameters that identify a service by name.
    /// </summary>
    public class ServiceNameParameters
    {
        /// <summary>
        /// Gets or sets the name of the service to query signals for.
        /// </summary>
        [Required]
        [Description(
            "The service name to query (e.g. 'payment-service', 'order-api'). Must match the service name " +
            "as it appears in traces.")]
        public string ServiceName { get; set; }
    }
}
