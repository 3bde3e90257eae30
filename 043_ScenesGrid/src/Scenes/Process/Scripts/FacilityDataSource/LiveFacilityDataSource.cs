using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using Scenes.Grid.Scripts.Table;
using UnityEngine;
using ServiceSpan = IF.APM.Dto.Adx.Data.Span;

namespace Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource;

/// <summary>
/// Builds the assistant's facility snapshots from the running process scene.
///
/// The snapshots read the scene's stats buffers and graph edges; this type adapts them to the surface interface the assistant
/// owns. The manager is resolved through an injected delegate so the assistant never names the scene directly.
/// </summary>
public class LiveFacilityDataSource: IFacilityDataSource
{
    /// <summary>
    /// Resolves the scene's diagnostics manager. Supplied by the scene at registration time.
    /// </summary>
    private readonly Func<ServiceDiagnosticsManagerControl> _resolve;

    /// <summary>
    /// The manager, resolved on first use and kept.
    /// </summary>
    private ServiceDiagnosticsManagerControl _cached;

    /// <summary>
    /// Initializes a new instance of the <see cref="LiveFacilityDataSource"/> class.
    /// </summary>
    /// <param name="resolve">Resolves the scene's diagnostics manager.</param>
    public LiveFacilityDataSource(Func<ServiceDiagnosticsManagerControl> resolve)
    {
        // A null resolver is refused here so the lazy Manager getter never calls a null delegate.
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
    }

    /// <summary>
    /// Gets the scene's diagnostics manager, resolving it on first use.
    /// </summary>
    private ServiceDiagnosticsManagerControl Manager
    {
        get
        {
            // A null result is not cached, so each later access retries the resolver until the
            // scene supplies a manager; once non-null it is kept, even if the scene object is
            // later destroyed.
            if (_cached == null)
            {
                _cached = _resolve();
            }

            return _cached;
        }
    }

    /// <inheritdoc />
    public bool IsAvailable => Manager != null;

    /// <inheritdoc />
    public IReadOnlyList<FacilitySnapshot> GetServiceFacilities(int maxResults = 100)
    {
        // Each public query returns an empty list instead of throwing when the manager is absent,
        // so callers can skip an IsAvailable check.
        if (Manager == null)
        {
            return Array.Empty<FacilitySnapshot>();
        }

        try
        {
            // Facilities with the fewest idle seconds come first, so Take keeps the most recently
            // active ones; a maxResults of zero or less yields an empty list.
            return Manager.FacilitiesSnapshot()
                         .Where(go => go != null)
                         .Select(go => (go, facility: go.GetComponent<GenericFacilityControl>()))
                         .Where(x => x.facility != null && x.facility.IsInstrumented)
                         .OrderBy(x => x.facility.IdleSeconds)
                         .Take(maxResults)
                         .Select(x => ToSnapshot(x.go, x.facility, FacilityKind.Service))
                         .ToList();
        }
        catch (Exception)
        {
            // Any failure while walking the scene yields an empty list rather than a partial one.
            return Array.Empty<FacilitySnapshot>();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<FacilitySnapshot> GetDependencyFacilities(int maxResults = 100)
    {
        if (Manager == null)
        {
            return Array.Empty<FacilitySnapshot>();
        }

        try
        {
            // The same ordering and bound as services, but keeping only facilities that are not
            // instrumented.
            return Manager.FacilitiesSnapshot()
                         .Where(go => go != null)
                         .Select(go => (go, facility: go.GetComponent<GenericFacilityControl>()))
                         .Where(x => x.facility != null && !x.facility.IsInstrumented)
                         .OrderBy(x => x.facility.IdleSeconds)
                         .Take(maxResults)
                         .Select(x => ToSnapshot(x.go, x.facility, FacilityKind.Dependency))
                         .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<FacilitySnapshot>();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<FacilitySnapshot> GetServiceByName(string serviceName)
    {
        if (Manager == null || string.IsNullOrEmpty(serviceName))
        {
            return Array.Empty<FacilitySnapshot>();
        }

        try
        {
            // Every facility whose first tag matches, ignoring case, is returned, services and
            // dependencies alike, and with no bound or ordering.
            return Manager.FacilitiesSnapshot()
                         .Where(go => go != null)
                         .Select(go => (go, facility: go.GetComponent<GenericFacilityControl>()))
                         .Where(x => x.facility != null && 
                                     x.facility.Tags != null && 
                                     x.facility.Tags.Length > 0 &&
                                     string.Equals(x.facility.Tags[0], serviceName, StringComparison.OrdinalIgnoreCase))
                         .Select(x => ToSnapshot(x.go, x.facility, x.facility.IsInstrumented ? FacilityKind.Service : FacilityKind.Dependency))
                         .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<FacilitySnapshot>();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<FacilitySnapshot> GetCallersOf(string dependencyFacilityKey)
    {
        if (Manager == null || string.IsNullOrEmpty(dependencyFacilityKey))
        {
            return Array.Empty<FacilitySnapshot>();
        }

        // Keep every instrumented facility that has an out-edge keyed by the dependency's facility key.
        try
        {
            return Manager.FacilitiesSnapshot()
                         .Where(go => go != null)
                         .Select(go => (go, facility: go.GetComponent<GenericFacilityControl>()))
                         .Where(x => x.facility != null && x.facility.IsInstrumented)
                         .Where(x =>
                         {
                             // The edge manager sits on the facility's game object, so a facility
                             // without one is treated as calling nothing.
                             DirectedGraphEdgeManagerControl edgeManager = x.go.GetComponent<DirectedGraphEdgeManagerControl>();
                             return edgeManager != null && edgeManager.EdgeExists(dependencyFacilityKey);
                         })
                         .OrderBy(x => x.facility.IdleSeconds)
                         .Select(x => ToSnapshot(x.go, x.facility, FacilityKind.Service))
                         .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<FacilitySnapshot>();
        }
    }

    /// <summary>
    /// Reflects one facility into the assistant's plain snapshot.
    /// </summary>
    /// <param name="go">The facility's game object (carries the edge manager).</param>
    /// <param name="facility">The facility's stats buffer and operation counter.</param>
    /// <param name="kind">Whether the facility produces telemetry itself.</param>
    /// <returns>A detached snapshot.</returns>
    private static FacilitySnapshot ToSnapshot(GameObject go, GenericFacilityControl facility, FacilityKind kind)
    {
        string[] tags = facility.Tags ?? Array.Empty<string>();
        // Metrics are read over a window of 60, so every rate and percentile in the snapshot
        // covers the same span.
        ServiceStatisticsBuffer.Snapshot metrics = facility.Statistics.GetSnapshot(60);
        FacilityStatus status = FacilityStatus.Resolve(facility);
        DirectedGraphEdgeManagerControl edges = go.GetComponent<DirectedGraphEdgeManagerControl>();

        // Missing tags give empty strings rather than nulls; Type is filled only for dependencies,
        // since for a service tags[1] is its instance.
        return new FacilitySnapshot
        {
            // tags[0] is the resolved Name, tags[1] the service type (or the per-agent instance for a service)
            Name = tags.Length > 0 ? tags[0] : string.Empty,
            Instance = tags.Length > 1 ? tags[1] : string.Empty,
            Type = kind == FacilityKind.Dependency && tags.Length > 1 ? tags[1] : string.Empty,
            Kind = kind,
            Status = status.Label,
            StatusSeverity = status.Severity,
            OperationCount = facility.OperationCount,
            Connections = edges != null ? edges.EdgeCount : 0,
            IdleSeconds = facility.IdleSeconds,

            TotalSpans = metrics.TotalSpans,
            TotalErrors = metrics.TotalErrors,
            SpansPerSecond = metrics.SpansPerSecond,
            ErrorRate = metrics.ErrorRate,
            P50Ms = metrics.P50,
            P95Ms = metrics.P95,
            P99Ms = metrics.P99,

            HasGenAi = facility.HasGenAiActivity,
            GenAiCostUsd = metrics.GenAiCostUsd,
            GenAiCostPerSecond = metrics.GenAiCostPerSecond,
            GenAiInputTokens = metrics.GenAiInputTokens,
            GenAiOutputTokens = metrics.GenAiOutputTokens,

            RecentErrors = facility.RecentErrorSpans.Take(5).Select(e => new ErrorSnapshot
            {
                Operation = e.SpanName,
                DurationMs = e.DurationMs,
                Time = e.EndTime.ToString("O")
            }).ToList()
        };
    }
}
