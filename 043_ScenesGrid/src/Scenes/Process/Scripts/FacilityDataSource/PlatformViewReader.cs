using System;
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Diagnostics.Scripts;
using Scenes.Grid.Scripts.Table;
using UnityEngine;
using ServiceLog = IF.APM.Dto.Adx.Data.Log;
using ServiceSpan = IF.APM.Dto.Adx.Data.Span;

namespace Scenes.Grid.Scenes.Process.Scripts.FacilityDataSource;

/// <summary>
/// Reads one platform's presentation state from its facility control.
///
/// The assistant reads the result through the surface. A local scene read, no external service.
/// </summary>
public static class PlatformViewReader
{
    /// <summary>
    /// Reads the named facility's recent telemetry-event errors: every error span in its
    /// <see cref="GenericFacilityControl.RecentErrorSpans"/> ring plus every log that reports an error in its
    /// <see cref="GenericFacilityControl.RecentLogs"/> ring.
    /// </summary>
    /// <param name="manager">The diagnostics manager; may be null.</param>
    /// <param name="name">The facility key (its resolved Name) to resolve.</param>
    /// <returns>The platform's presentation state, or null when no manager is available, the name is blank, or no facility carries it.</returns>
    public static PlatformView Read(ServiceDiagnosticsManagerControl manager, string name)
    {
        if (manager == null || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Leading and trailing spaces in the requested name are ignored; the match ignores case.
        string wanted = name.Trim();
        GenericFacilityControl facility = manager.FacilitiesSnapshot()
            .Where(go => go != null)
            .Select(go => go.GetComponent<GenericFacilityControl>())
            .Where(f => f != null && f.Tags != null && f.Tags.Length > 0 && string.Equals(f.Tags[0], wanted, StringComparison.OrdinalIgnoreCase))
            // a service (instrumented) wins when both a service and a dependency carry the same Name
            .OrderByDescending(f => f.IsInstrumented)
            .FirstOrDefault();
        // No facility carries the name, so the result is null rather than an empty view.
        if (facility == null)
        {
            return null;
        }

        // Span errors come first, then log errors, each in ring order; the list is not sorted by
        // time.
        List<PlatformError> errors = new List<PlatformError>();

        // snapshot each ring before iterating and skip null entries
        foreach (ServiceSpan span in facility.RecentErrorSpans.ToArray())
        {
            if (span != null)
            {
                errors.Add(new PlatformError { Source = span.ServiceName, IsLog = false, What = span.SpanName, At = Utc(span.EndTime) });
            }
        }
        foreach (ServiceLog log in facility.RecentLogs.ToArray())
        {
            if (log != null && log.HasError())
            {
                // A log with no body gives a null What rather than an empty string.
                errors.Add(new PlatformError { Source = log.ServiceName, IsLog = true, What = log.Body?.ToString(), At = Utc(log.Timestamp) });
            }
        }

        return new PlatformView
        {
            Name = facility.Tags[0],
            IsInstrumented = facility.IsInstrumented,
            InErrorState = facility.IsInErrorState,
            ErrorWindow = GenericFacilityControl.ErrorWindowLength,
            Errors = errors
        };
    }

    /// <summary>
    /// Normalises a timestamp typed as DateTime. A Kind-Unspecified DateTime is taken as UTC rather than re-read as local.
    /// </summary>
    /// <param name="at">The timestamp.</param>
    /// <returns>The timestamp in UTC.</returns>
    private static DateTimeOffset Utc(DateTime at)
    {
        // Local and UTC kinds are converted; only Unspecified is relabelled as UTC without
        // shifting. For example, an Unspecified 12:00 stays 12:00 +00:00.
        return new DateTimeOffset(at.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : at.ToUniversalTime());
    }

    /// <summary>
    /// Normalises a span timestamp to an offset in UTC.
    /// </summary>
    /// <param name="at">The timestamp.</param>
    /// <returns>The timestamp in UTC.</returns>
    private static DateTimeOffset Utc(DateTimeOffset at)
    {
        return at.ToUniversalTime();
    }
}
