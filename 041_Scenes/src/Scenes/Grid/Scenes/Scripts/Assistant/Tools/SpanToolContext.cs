using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using IF.APM.App.Http.Api.Client;
using IF.Assistant.Abstractions;
using IF.Assistant.Abstractions.Activity;
using IF.Unity.IO.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
    /// <summary>
    /// Parameters for retrieving detailed span information.
    /// </summary>
    [Description("Parameters for retrieving detailed span information including attributes, events, and stack traces.")]
    public class SpanDetailsParameters
    {
        /// <summary>
        /// Required is declared here but not checked in this class; SpanId stays null until it is
        /// set.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [Description("The OpenTelemetry span ID string (e.g. 'a1b2c3d4e5f60718'). Obtain this from GetTraceSpans results or from the SpanId field of a trace/log entry.")]
        public string SpanId { get; set; } = null!;
    }

    /// <summary>
    /// Parameters for retrieving trace stack traces.
    /// </summary>
    [Description("Parameters for retrieving stack traces and error information for all spans in a distributed trace.")]
    public class TraceStackTraceParameters
    {
        /// <summary>
        /// Required is declared here but not checked in this class; TraceId stays null until it is
        /// set.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [Description("The OpenTelemetry trace ID string (e.g. 'a1b2c3d4e5f60718a1b2c3d4e5f60718'). Obtain this from GetTraces results or from the TraceId field of a span.")]
        public string TraceId { get; set; } = null!;
    }

    /// <summary>
    /// Context holder for span-specific tool dependencies.
    /// Pairs ApmToolContext with an optional storage provider.
    /// </summary>
    public class SpanToolContext
    {
        /// <summary>
        /// May be null; users of StorageProvider must handle its absence.
        /// </summary>
        private readonly TemporaryStorageProviderControl? _storageProvider;
        private readonly ApmToolContext _apmContext;

        public SpanToolContext(
            TemporaryStorageProviderControl? storageProvider,
            ApmToolContext apmContext)
        {
            _storageProvider = storageProvider;
            // Only the APM context is required; a null storage provider is accepted.
            _apmContext = apmContext ?? throw new ArgumentNullException(nameof(apmContext));
        }

        /// <summary>
        /// Optional storage provider; may be null.
        /// </summary>
        public TemporaryStorageProviderControl? StorageProvider => _storageProvider;

        /// <summary>
        /// Access to the underlying APM client and related dependencies.
        /// </summary>
        public ApmToolContext ApmContext => _apmContext;
    }
}
