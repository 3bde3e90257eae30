/*
 * Turns the live facility GameObjects held by a ServiceDiagnosticsManagerControl into
 * FacilitySnapshot records for IFacilityDataSource callers. Each query takes a fresh
 * FacilitiesSnapshot and skips null or destroyed entries and those without a
 * GenericFacilityControl. It then filters by instrumentation, tag or outgoing edge, and maps what
 * is left through ToSnapshot. Instrumented facilities are reported as services and uninstrumented
 * ones as dependencies. With no manager, or if anything throws during the query or the mapping, a
 * query returns an empty list rather than a partial one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scenes.Grid.Scenes.Process.Scripts.Graph;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource
{
    public class LiveFacilityDataSource : IFacilityDataSource
    {
        private readonly ServiceDiagnosticsManagerControl _manager;

        public LiveFacilityDataSource(ServiceDiagnosticsManagerControl manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// True only when a manager was supplied; every query returns an empty list otherwise.
        /// </summary>
        public bool IsAvailable => _manager != null;

        /// <summary>
        /// Lists instrumented facilities with the smallest IdleSeconds first, capped at maxResults;
        /// a maxResults of zero or less yields an empty list.
        /// </summary>
        public IReadOnlyList<FacilitySnapshot> GetServiceFacilities(int maxResults = 100)
        {
            if (_manager == null) return Array.Empty<FacilitySnapshot>();

            try
            {
                // ToList forces the deferred LINQ chain to run here, inside the try, so exceptions
                // from GetComponent, the sort or ToSnapshot are caught here instead of reaching
                // whoever later enumerates the result.
                return _manager.FacilitiesSnapshot()
                    .Where(go => go != null)
                    .Select(go => (go, f: go.GetComponent<GenericFacilityControl>()))
                    .Where(x => x.f != null && x.f.IsInstrumented)
                    .OrderBy(x => x.f.IdleSeconds)
                    .Take(maxResults)
                    .Select(x => ToSnapshot(x.go, x.f, FacilityKind.Service))
                    .ToList();
            }
            catch (Exception)
            {
                return Array.Empty<FacilitySnapshot>();
            }
        }

        /// <summary>
        /// Mirror of GetServiceFacilities for uninstrumented facilities; because they are passed as
        /// dependencies, ToSnapshot also fills their Type from the second tag.
        /// </summary>
        public IReadOnlyList<FacilitySnapshot> GetDependencyFacilities(int maxResults = 100)
        {
            if (_manager == null) return Array.Empty<FacilitySnapshot>();

            try
            {
                return _manager.FacilitiesSnapshot()
                    .Where(go => go != null)
                    .Select(go => (go, f: go.GetComponent<GenericFacilityControl>()))
                    .Where(x => x.f != null && !x.f.IsInstrumented)
                    .OrderBy(x => x.f.IdleSeconds)
                    .Take(maxResults)
                    .Select(x => ToSnapshot(x.go, x.f, FacilityKind.Dependency))
                    .ToList();
            }
            catch (Exception)
            {
                return Array.Empty<FacilitySnapshot>();
            }
        }

        /// <summary>
        /// Matches the first tag against serviceName, ignoring case. Unlike the list queries it
        /// neither sorts nor caps, and each match keeps its own kind, so one name can return both
        /// service and dependency rows.
        /// </summary>
        public IReadOnlyList<FacilitySnapshot> GetServiceByName(string serviceName)
        {
            if (_manager == null || string.IsNullOrEmpty(serviceName))
                return Array.Empty<FacilitySnapshot>();

            try
            {
                return _manager.FacilitiesSnapshot()
                    .Where(go => go != null)
                    .Select(go => (go, f: go.GetComponent<GenericFacilityControl>()))
                    .Where(x => x.f != null && x.f.Tags != null && x.f.Tags.Length > 0
                                && string.Equals(x.f.Tags[0], serviceName, StringComparison.OrdinalIgnoreCase))
                    .Select(x => ToSnapshot(x.go, x.f, x.f.IsInstrumented ? FacilityKind.Service : FacilityKind.Dependency))
                    .ToList();
            }
            catch (Exception)
            {
                return Array.Empty<FacilitySnapshot>();
            }
        }

        /// <summary>
        /// Finds instrumented facilities whose own DirectedGraphEdgeManagerControl reports an edge
        /// for dependencyFacilityKey, smallest IdleSeconds first, with no result cap; facilities
        /// without an edge manager are skipped.
        /// </summary>
        public IReadOnlyList<FacilitySnapshot> GetCallersOf(string dependencyFacilityKey)
        {
            if (_manager == null || string.IsNullOrEmpty(dependencyFacilityKey))
                return Array.Empty<FacilitySnapshot>();

            try
            {
                return _manager.FacilitiesSnapshot()
                    .Where(go => go != null)
                    .Select(go => (go, f: go.GetComponent<GenericFacilityControl>()))
                    .Where(x => x.f != null && x.f.IsInstrumented)
                    .Where(x =>
                    {
                        var edgeMgr = x.go.GetComponent<DirectedGraphEdgeManagerControl>();
                        return edgeMgr != null && edgeMgr.EdgeExists(dependencyFacilityKey);
                    })
                    .OrderBy(x => x.f.IdleSeconds)
                    .Select(x => ToSnapshot(x.go, x.f, FacilityKind.Service))
                    .ToList();
            }
            catch (Exception)
            {
                return Array.Empty<FacilitySnapshot>();
            }
        }

        /// <summary>
        /// Flattens a facility, its statistics and its edge count into one record; missing tags
        /// become empty strings, so a facility tagged only with a name gets an empty Instance and
        /// Type.
        /// </summary>
        private static FacilitySnapshot ToSnapshot(GameObject go, GenericFacilityControl facility, FacilityKind kind)
        {
            var tags = facility.Tags ?? Array.Empty<string>();
            var stats = facility.Statistics.GetSnapshot(60);
            var status = global::Scenes.Grid.Scripts.Table.FacilityStatus.Resolve(facility);
            var edgeMgr = go.GetComponent<DirectedGraphEdgeManagerControl>();

            // Tag layout: index 0 is the name and index 1 the instance, and for dependencies the
            // same second tag is also reported as Type. RecentErrors keeps at most the first five
            // entries of RecentErrorSpans, with end times in the round-trip "O" format.
            return new FacilitySnapshot
            {
                Name = tags.Length > 0 ? tags[0] : string.Empty,
                Instance = tags.Length > 1 ? tags[1] : string.Empty,
                Type = kind == FacilityKind.Dependency && tags.Length > 1 ? tags[1] : string.Empty,
                Kind = kind,

                Status = status.Label,
                StatusSeverity = status.Severity,

                OperationCount = facility.OperationCount,
                Connections = edgeMgr != null ? edgeMgr.EdgeCount : 0,
                IdleSeconds = facility.IdleSeconds,

                TotalSpans = stats.TotalSpans,
                TotalErrors = stats.TotalErrors,
                SpansPerSecond = stats.SpansPerSecond,
                ErrorRate = stats.ErrorRate,

                P50Ms = stats.P50,
                P95Ms = stats.P95,
                P99Ms = stats.P99,

                HasGenAi = facility.HasGenAiActivity,
                GenAiCostUsd = stats.GenAiCostUsd,
                GenAiCostPerSecond = stats.GenAiCostPerSecond,
                GenAiInputTokens = stats.GenAiInputTokens,
                GenAiOutputTokens = stats.GenAiOutputTokens,

                RecentErrors = facility.RecentErrorSpans
                    .Take(5)
                    .Select(e => new ErrorSnapshot
                    {
                        Operation = e.SpanName,
                        DurationMs = e.DurationMs,
                        Time = e.EndTime.ToString("O")
                    })
                    .ToList()
            };
        }
    }
}
