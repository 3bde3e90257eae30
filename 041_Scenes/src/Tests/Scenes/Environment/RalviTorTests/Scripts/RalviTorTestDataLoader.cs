using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using Scenes.Grid.Scenes.RalviTor;
using Scenes.Grid.Scenes.Trace.Scripts;
using UnityEngine;

namespace Tests.Scenes.Environment.RalviTorTests.Scripts
{
    /// <summary>
    /// Temporary test harness for loading trace data into RalviTor for debugging.
    /// NOTE: LiteDB has been removed.
    /// LoadTestDataAsync and GetAvailableCorrelationIdsAsync are disabled until migrated
    /// to the AbstractStorageInterface system with ArtifactPayload.
    /// </summary>
    public class RalviTorTestDataLoader : StrictMonoBehaviour
    {
        [Header("Target")]
        public DiagnosticsRalviTorControl RalviTorControl;

        [Header("Test Data Paths")]
        [Tooltip("Path to trace test database relative to Assets folder")]
        public string TraceDbRelativePath = "Tests/Scenes/Environment/RalviTorTests/Resources/temp-data.db";

        [Header("Test Configuration")]
        [Tooltip("Auto-load first trace on start")]
        public bool AutoLoadFirstTrace = true;

        [Tooltip("Optional TraceBlock to populate with test data")]
        public TraceBlockControl TraceBlock;

        [Tooltip("Correlation ID to load (leave empty to load first available)")]
        public string SpecificCorrelationId;

        private TemporaryStorageProviderControl _storageProvider;

        #region Public Methods

        /// <summary>
        /// Resolved against the Assets folder at runtime; in a built player Application.dataPath
        /// points elsewhere.
        /// </summary>
        private string TraceDbPath => Path.Combine(Application.dataPath, TraceDbRelativePath);

        protected override void Awake()
        {
            base.Awake();
            _storageProvider = this.GetSingleInstanceComponent<TemporaryStorageProviderControl>(false, true);
        }

        /// <summary>
        /// Async void, so any exception thrown after the await is not observed by a caller and
        /// surfaces only through Unity's logging.
        /// </summary>
        protected override async void Start()
        {
            base.Start();

            if (AutoLoadFirstTrace)
            {
                await LoadTestDataAsync();
            }
        }

        /// <summary>
        /// Load trace data from test database and inject into RalviTor
        /// </summary>
        public async Task LoadTestDataAsync()
        {
            // Looks up the control only when none was assigned in the inspector; an assigned
            // reference always takes precedence.
            if (RalviTorControl == null)
            {
                RalviTorControl = this.GetSingleInstanceComponent<DiagnosticsRalviTorControl>(true, true);
            }

            // The lookup can still come back empty, in which case loading stops after logging an
            // error.
            if (RalviTorControl == null)
            {
                Debug.LogError("DiagnosticsRalviTorControl not found");
                return;
            }

            // LiteDB has been removed - loading is disabled until JSON format is implemented
            Debug.LogWarning("RalviTorTestDataLoader: LiteDB has been removed. Test data loading is disabled until migrated to JSON format.");

            // Keeps the method awaitable while no actual loading work is done.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Get list of available correlation IDs in test database
        /// </summary>
        public Task<List<Guid>> GetAvailableCorrelationIdsAsync()
        {
            // Always returns an empty list, so callers must handle having no correlation IDs to
            // choose from.
            Debug.LogWarning("RalviTorTestDataLoader: LiteDB has been removed. GetAvailableCorrelationIdsAsync is disabled.");

            return Task.FromResult(new List<Guid>());
        }

        /// <summary>
        /// Load specific trace by correlation ID
        /// </summary>
        public async Task LoadTraceAsync(Guid correlationId)
        {
            // The ID is stored in the field rather than passed on, so it persists and is what a
            // later load would read.
            SpecificCorrelationId = correlationId.ToString();
            await LoadTestDataAsync();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Picks the trace ID whose group scores highest, where score is span count plus ten per
        /// distinct service. Example: 8 spans over 3 services scores 38, beating 20 spans in 1
        /// service at 30. First throws on an empty list, so callers must pass at least one span.
        /// </summary>
        private void FindBestTrace(List<Span> allTraces, out Span contextTrace, out List<Span> spans)
        {
            // Group by trace ID and score
            var scoredTraces = allTraces
                .GroupBy(t => t.TraceId)
                .OrderByDescending(g => g.Count() + g.Select(s => GetServiceName(s)).Distinct().Count() * 10)
                .First();

            spans = scoredTraces.ToList();
            // The context span is simply the first span of the winning group in its original
            // order, not necessarily a root span.
            contextTrace = spans[0];

            Debug.Log($"Selected trace: {contextTrace.TraceId} ({spans.Count} spans, {spans.Select(s => GetServiceName(s)).Distinct().Count()} services)");
        }

        /// <summary>
        /// Falls back from the span's own service name to the host.name resource attribute, then to
        /// "Unknown", so spans without either still group under one shared name when counting
        /// services.
        /// </summary>
        private string GetServiceName(Span span)
        {
            // Try to extract service name from span
            if (!string.IsNullOrEmpty(span.ServiceName))
            {
                return span.ServiceName;
            }

            if (span.ResourceAttributes != null &&
                span.ResourceAttributes.TryGetValue("host.name", out var hostName))
            {
                return hostName?.ToString() ?? "Unknown";
            }

            return "Unknown";
        }

        #endregion

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
